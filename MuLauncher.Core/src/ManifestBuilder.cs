using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MuLauncher.Core;

/// <summary>
/// A built manifest plus the file on disk behind each of its entries.
/// </summary>
public sealed record BuiltManifest(Manifest Manifest, IReadOnlyDictionary<string, string> SourceFiles);

/// <summary>
/// Describes a game folder as a <see cref="Manifest"/>. The launcher only
/// downloads what this file names, and every entry has to resolve to a file
/// inside the source folder, symlinks included.
/// </summary>
public static class ManifestBuilder
{
    /// <summary>
    /// Describe a folder on disk as a release. <paramref name="version"/> is
    /// whatever the server will serve, e.g. a build number.
    ///
    /// Follows symlinks and reports their content. Loops and targets outside
    /// the folder are rejected outright, and every entry must come out as a
    /// relative path the launcher would accept — checked here, not on every
    /// player's machine.
    /// </summary>
    public static async Task<Manifest> BuildAsync(
        string sourceDir,
        string version,
        Func<string, bool>? exclude = null,
        CancellationToken ct = default)
    {
        return (await BuildWithSourcesAsync(sourceDir, version, exclude, ct)).Manifest;
    }

    /// <inheritdoc cref="BuildAsync"/>
    /// <returns>
    /// The manifest plus an absolute path for every entry, so the tool that
    /// writes it doesn't have to recreate the walk (and its link rules) itself.
    /// </returns>
    public static async Task<BuiltManifest> BuildWithSourcesAsync(
        string sourceDir,
        string version,
        Func<string, bool>? exclude = null,
        CancellationToken ct = default)
    {
        // Full, trimmed path so the root matches the link targets and the open-folder list
        // exactly.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceDir));
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Source folder '{sourceDir}' does not exist.");

        var found = new List<(string Relative, string Source)>();
        // The root is seeded into the open folders so a link back to the top is caught as a loop
        // too.
        Walk(root, root, "", new List<string> { root }, exclude, found, ct);

        // Hash in stable order so two builds of the same folder produce the
        // same manifest (apart from CreatedAt).
        var files = new List<ManifestFile>();
        // Ordinal, matching the sort; two paths differing only in case get past here and are
        // rejected by Validate.
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ordinal sort gives the same order on every machine and culture, e.g. "B.dat" before
        // "a.dat".
        foreach (var (relative, source) in found.OrderBy(f => f.Relative, StringComparer.Ordinal))
        {
            // Paths must be valid wherever they'd be downloaded to, not just
            // on the machine that builds the release.
            PathRules.ValidateRelativePath(relative);
            files.Add(new(relative,
                new FileInfo(source).Length,
                await Hashing.Sha256FileAsync(source, ct),
                FileModes.IsExecutable(source)));
            sources[relative] = source;
        }

        var manifest = new Manifest(Manifest.CurrentFormat, version, DateTimeOffset.UtcNow, files);
        // Catches duplicates differing only in case and bad hashes before anything is published.
        manifest.Validate();
        return new(manifest, sources);
    }

    private static void Walk(
        string root,
        string dir,
        string prefix,
        List<string> openDirs,
        Func<string, bool>? exclude,
        List<(string, string)> found,
        CancellationToken ct)
    {
        foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos())
        {
            ct.ThrowIfCancellationRequested();
            var relative = prefix + entry.Name;
            // Sees the path relative to the root with "/" separators, e.g. "data/music"; excluding
            // a folder skips all of it.
            if (exclude is not null && exclude(relative))
                continue;

            // A link is followed and reported as its target's content. A
            // broken link is an error, and so is one that leads outside the
            // source folder.
            var item = entry;
            if (entry.LinkTarget is not null)
            {
                // returnFinalTarget follows chains of links to the end; a chain ending nowhere
                // counts as broken.
                if (entry.ResolveLinkTarget(returnFinalTarget: true) is not { Exists: true } target)
                    throw new InvalidDataException($"'{relative}' is a broken link.");
                // Compares the resolved target, so a link to another link that leaves the folder
                // is caught too.
                if (!IsInside(root, target.FullName))
                    throw new InvalidDataException($"'{relative}' links outside the source folder ({entry.LinkTarget}).");
                item = target;
            }

            // A link's target may be reported as a plain FileSystemInfo, so the attribute check
            // covers folder targets.
            if (item is DirectoryInfo || (item.Attributes & FileAttributes.Directory) != 0)
            {
                var full = Path.TrimEndingDirectorySeparator(item.FullName);

                // Only the folders on the current path down from the root are
                // checked: a link back to one of them would loop forever.
                if (openDirs.Any(d => string.Equals(d, full, StringComparison.Ordinal)))
                    throw new InvalidDataException($"'{relative}' links to a folder that contains it (loop).");

                // Push before descending and pop after, so the list always holds just the current
                // chain; a folder reached twice by separate links is still allowed.
                openDirs.Add(full);
                Walk(root, full, relative + "/", openDirs, exclude, found, ct);
                openDirs.RemoveAt(openDirs.Count - 1);
            }
            else
            {
                // The recorded source is the target, so size, hash and executable bit come from
                // the real content.
                found.Add((relative, item.FullName));
            }
        }
    }

    // True anchor, including the trailing separator: without it `/srv/gamey`
    // reads as being inside `/srv/game`.
    private static bool IsInside(string root, string path) =>
        path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
}
