namespace MuLauncher.Core;

/// <summary>Works out what an update must do. Reads the disk, changes nothing.</summary>
public static class UpdatePlanner
{
    /// <summary>
    /// Files in the state that the target no longer lists are deleted, so a file
    /// the user added never is. A preserved path is downloaded only when it is
    /// missing, and is never hashed or deleted. A recorded path that escapes the
    /// install folder is not treated as our file.
    /// </summary>
    public static async Task<UpdatePlan> PlanAsync(
        string installRoot, Manifest target, InstallState? state, UpdateOptions options,
        CancellationToken ct = default)
    {
        // Throws before any disk access if the manifest is malformed, so a bad manifest never
        // yields a partial plan.
        target.Validate();

        // Case is ignored here and in every path set below, so paths differing only in case count
        // as one file.
        var preserve = new HashSet<string>(options.PreservePaths, StringComparer.OrdinalIgnoreCase);

        var installed = new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase);
        // With no state every size-matching file falls through to hashing. A duplicate recorded
        // path keeps its last entry.
        foreach (var f in state?.Files ?? [])
            installed[f.Path] = f;

        var downloads = new List<ManifestFile>();
        foreach (var file in target.Files)
        {
            ct.ThrowIfCancellationRequested();

            // Resolve keeps the manifest path inside the install folder; a path that escapes it
            // throws here instead of being planned.
            var path = PathRules.Resolve(installRoot, file.Path);
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                downloads.Add(file);
                continue;
            }

            // An existing preserved file is left as the user has it.
            if (preserve.Contains(file.Path))
                continue;

            // A size mismatch is decided without reading the file, which keeps this branch cheap.
            if (info.Length != file.Size)
            {
                downloads.Add(file);
                continue;
            }

            // Cache trust: the state still vouches for this file, same
            // content, same size, same write time we recorded. A file
            // modified in place gets a new write time and is hashed.
            if (!options.FullVerify
                && installed.TryGetValue(file.Path, out var recorded)
                && recorded.Sha256 == file.Sha256
                && recorded.Size == info.Length
                && recorded.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks)
                continue;

            // Reached on FullVerify, on no state entry, or when any recorded field differs.
            if (await Hashing.Sha256FileAsync(path, ct) != file.Sha256)
                downloads.Add(file);
        }

        // Recorded files the target no longer lists; a preserved path is never deleted.
        var targetPaths = new HashSet<string>(target.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Ordinal ordering gives the same delete list for the same state on every run.
        var deletes = installed.Keys
            .Where(path => !targetPaths.Contains(path) && !preserve.Contains(path) && ExistsSafely(installRoot, path))
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();

        // Downloads keep manifest order; the version lets ApplyAsync reject a plan made for
        // another manifest.
        return new UpdatePlan(target.Version, downloads, deletes);
    }

    // A tampered state can name a file that is not in the install at all:
    // that is nothing to delete, not an error to surface from a planning call.
    private static bool ExistsSafely(string installRoot, string path)
    {
        try { return File.Exists(PathRules.Resolve(installRoot, path)); }
        catch (InvalidDataException) { return false; }
    }
}
