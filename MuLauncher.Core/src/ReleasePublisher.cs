/*
 * Publishes a source folder as a content-addressed release and keeps that release store
 * consistent. Publish hashes the folder into a manifest and copies each distinct content once to
 * objects/<first two hash chars>/<hash>. Only after the objects are in place does it write
 * manifests/<version>.json and the live manifest.json, so the manifests it writes name objects
 * already on disk. Rollback points manifest.json at a stored version once all its objects exist.
 * Prune deletes older version manifests, then deletes objects that neither the remaining manifests
 * nor the live one reference.
 */
using System.Text.RegularExpressions;

namespace MuLauncher.Core;

public static partial class ReleasePublisher
{
    public static async Task<PublishResult> PublishAsync(string sourceDir, string outputDir, string version,
        PublishOptions? options = null, Action<string>? log = null, CancellationToken ct = default)
    {
        options ??= new PublishOptions();
        // A null version is matched as "" and fails. The pattern needs a letter or digit first,
        // then up to 63 of letters, digits, '.', '_' or '-'. So "1.2.0" passes but "../x" fails,
        // and the version stays usable as a file name under manifests.
        if (!VersionPattern().IsMatch(version ?? ""))
            throw new ArgumentException($"Version '{version}' must be 1-64 characters: letters, digits, '.', '_' or '-'.", nameof(version));

        var source = Path.GetFullPath(sourceDir);
        var output = Path.GetFullPath(outputDir);
        // Both directions are checked, case-insensitively. Output C:\rel inside source C:\ would
        // be hashed into the next publish, and source inside output could be pruned away.
        if (IsSameOrInside(output, source) || IsSameOrInside(source, output))
            throw new ArgumentException("The output folder must not be inside the source folder or contain it.");

        log?.Invoke($"Hashing {source} ...");
        var built = await ManifestBuilder.BuildWithSourcesAsync(source, version, Glob.Any(options.Exclude), ct);
        var manifest = built.Manifest;

        // Republishing a version with different content would strand installs on the old files.
        var versionFile = Path.Combine(output, "manifests", $"{version}.json");
        // Re-publishing identical content is allowed and rewrites the same manifests; Force skips
        // the comparison entirely.
        if (File.Exists(versionFile) && !options.Force
            && !SameFiles(Manifest.Parse(await File.ReadAllTextAsync(versionFile, ct)), manifest))
            throw new InvalidOperationException($"Version {version} was already published with different files. Use a new version, or --force to replace it.");

        int newObjects = 0, reused = 0;
        long newBytes = 0;
        // Paths sharing content yield one object, so newObjects and reused count distinct hashes,
        // not files.
        foreach (var file in manifest.Files.DistinctBy(f => f.Sha256))
        {
            ct.ThrowIfCancellationRequested();
            // Example: hash "ab12…" lands at objects/ab/ab12…, spreading objects over at most 256
            // subfolders.
            var target = Path.Combine(output, "objects", file.Sha256[..2], file.Sha256);
            if (await ObjectIsPresentAsync(target, file, options.VerifyExisting, ct)) { reused++; continue; }

            newObjects++;
            newBytes += file.Size;
            // A dry run still counts what would be copied, so its result reports the same numbers
            // as a real publish.
            if (options.DryRun) continue;

            // Any file with this hash has the same content, so the first manifest entry's source
            // path is used as the copy source.
            var sourcePath = built.SourceFiles[manifest.Files.First(f => f.Sha256 == file.Sha256).Path];
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Copy to a temp name and rename, so an interrupted publish never leaves a half-written
            // object under its hash; and re-hash the copy, so concurrent edits can't slip through.
            var temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(sourcePath, temp);
                if (await Hashing.Sha256FileAsync(temp, ct) != file.Sha256)
                    throw new IOException($"'{file.Path}' changed while publishing. Publish again from a folder nobody is writing to.");
                // Overwrite replaces an existing object that failed the size or hash check in
                // ObjectIsPresentAsync.
                File.Move(temp, target, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        var currentFile = Path.Combine(output, "manifest.json");
        // An unreadable manifest.json counts as no previous release rather than aborting the
        // publish.
        var previous = File.Exists(currentFile) ? TryParse(await File.ReadAllTextAsync(currentFile, ct)) : null;
        // True only when the live manifest already had this version with identical files, meaning
        // the publish changed nothing that clients see.
        var wasCurrent = previous is not null && previous.Version == version && SameFiles(previous, manifest);

        if (!options.DryRun)
        {
            // The version manifest is written before manifest.json, so the live manifest never
            // names a version that RollbackAsync and PruneAsync cannot find.
            await WriteAtomicAsync(versionFile, manifest.ToJson(), ct);
            await WriteAtomicAsync(currentFile, manifest.ToJson(), ct);
        }

        // The total counts every file, including duplicates, whereas newBytes counts each new hash
        // once.
        return new PublishResult(manifest, newObjects, newBytes, reused,
            manifest.Files.Sum(f => f.Size), wasCurrent);
    }

    /// <summary>Point manifest.json back at an already-published version.</summary>
    public static async Task<Manifest> RollbackAsync(string outputDir, string version, CancellationToken ct = default)
    {
        if (!VersionPattern().IsMatch(version ?? "")) throw new ArgumentException($"Invalid version '{version}'.", nameof(version));

        var output = Path.GetFullPath(outputDir);
        var versionFile = Path.Combine(output, "manifests", $"{version}.json");
        if (!File.Exists(versionFile))
            throw new FileNotFoundException($"Version {version} was never published here.", versionFile);

        var manifest = Manifest.Parse(await File.ReadAllTextAsync(versionFile, ct));
        // Only existence is checked here, not the object's size or hash.
        var missing = manifest.Files.DistinctBy(f => f.Sha256)
            .Where(f => !File.Exists(Path.Combine(output, "objects", f.Sha256[..2], f.Sha256))).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException($"Version {version} cannot be restored: {missing.Count} objects are missing (e.g. '{missing[0].Path}').");

        await WriteAtomicAsync(Path.Combine(output, "manifest.json"), manifest.ToJson(), ct);
        return manifest;
    }

    /// <summary>
    /// Forget all but the newest <paramref name="keep"/> versions, then delete object files that
    /// nothing references any more. The live version's objects are never removed.
    /// </summary>
    public static async Task<PruneResult> PruneAsync(string outputDir, int keep, bool dryRun = false, CancellationToken ct = default)
    {
        if (keep < 1) throw new ArgumentOutOfRangeException(nameof(keep), "Keep at least one version.");

        var output = Path.GetFullPath(outputDir);
        var currentFile = Path.Combine(output, "manifest.json");
        if (!File.Exists(currentFile)) throw new FileNotFoundException("Nothing published here yet (no manifest.json).", currentFile);

        var live = Manifest.Parse(await File.ReadAllTextAsync(currentFile, ct));
        var versions = new List<(string File, Manifest Manifest)>();
        var manifestDir = Path.Combine(output, "manifests");
        foreach (var file in Directory.Exists(manifestDir) ? Directory.GetFiles(manifestDir, "*.json") : Array.Empty<string>())
        {
            try { versions.Add((file, Manifest.Parse(await File.ReadAllTextAsync(file, ct)))); }
            catch (InvalidDataException ex) // refusing to prune is safer than pruning from partial knowledge
            { throw new InvalidDataException($"Cannot read {Path.GetFileName(file)}, so nothing was pruned: {ex.Message}", ex); }
        }

        // Newest by CreatedAt wins; for example, keep=2 with v1, v2 and v3 keeps v3 and v2.
        var kept = versions.OrderByDescending(v => v.Manifest.CreatedAt).Take(keep).ToList();
        // The live version is never dropped, even when it falls outside the newest keep. After a
        // rollback to v1 with keep=2, three manifests therefore survive.
        var dropped = versions.Where(v => !kept.Contains(v) && v.Manifest.Version != live.Version).ToList();

        // The live manifest's hashes are added as well, so its objects survive even if no stored
        // copy of it exists under manifests.
        var keptHashes = new HashSet<string>(versions.Except(dropped).SelectMany(v => v.Manifest.Files)
            .Concat(live.Files).Select(f => f.Sha256), StringComparer.Ordinal);

        int removed = 0;
        long freed = 0;
        var objectsDir = Path.Combine(output, "objects");
        foreach (var path in Directory.Exists(objectsDir) ? Directory.EnumerateFiles(objectsDir, "*", SearchOption.AllDirectories).ToList() : [])
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            var isObject = Hashing.IsSha256Hex(name);
            // Leftover copies from interrupted publishes count as orphans once they are older than
            // a day; younger ones are skipped. Any other non-hex name is left alone.
            var isOrphanTemp = name.Contains(".tmp-") && File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-1);
            if (!isOrphanTemp && (!isObject || keptHashes.Contains(name))) continue;

            removed++;
            // The size is read before deletion, and a dry run reports the same count and bytes.
            freed += new FileInfo(path).Length;
            if (!dryRun) File.Delete(path);
        }

        if (!dryRun)
        {
            // Manifests are removed only after their objects, and shard folders only once they are
            // empty.
            foreach (var (file, _) in dropped) File.Delete(file);
            foreach (var shard in Directory.Exists(objectsDir) ? Directory.GetDirectories(objectsDir) : [])
                if (!Directory.EnumerateFileSystemEntries(shard).Any()) Directory.Delete(shard);
        }

        return new PruneResult(dropped.Select(v => v.Manifest.Version).Order(StringComparer.Ordinal).ToList(), removed, freed);
    }

    private static async Task<bool> ObjectIsPresentAsync(string path, ManifestFile file, bool verify, CancellationToken ct)
    {
        var info = new FileInfo(path);
        // A size mismatch counts as missing without hashing, so only same-size files cost a full
        // read when verify is on.
        if (!info.Exists || info.Length != file.Size) return false;
        return !verify || await Hashing.Sha256FileAsync(path, ct) == file.Sha256;
    }

    /// <summary>
    /// Order matters: the same files listed in another order count as different.
    /// </summary>
    private static bool SameFiles(Manifest a, Manifest b) => a.Files.SequenceEqual(b.Files);

    private static Manifest? TryParse(string json)
    {
        try { return Manifest.Parse(json); }
        catch (InvalidDataException) { return null; }
    }

    private static async Task WriteAtomicAsync(string path, string content, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        await File.WriteAllTextAsync(temp, content, ct);
        // The temp file sits in the same folder, so readers of the path see either the old or the
        // new content, never a partial write.
        File.Move(temp, path, overwrite: true);
    }

    private static bool IsSameOrInside(string path, string folder)
    {
        var root = Path.TrimEndingDirectorySeparator(folder);
        var candidate = Path.TrimEndingDirectorySeparator(path);
        // The separator is appended before matching, so C:\app2 is not treated as inside C:\app.
        return candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")]
    private static partial Regex VersionPattern();
}
