namespace MuLauncher.Core;

/// <summary>
/// The one gate every relative path from a manifest, a state file or a config passes through.
/// Paths must be valid wherever they'd be downloaded to, so the Windows file name rules apply on
/// every platform.
/// </summary>
public static class PathRules
{
    private static readonly HashSet<string> ReservedNames = new(
        new[] { "CON", "PRN", "AUX", "NUL" }
            .Concat(Enumerable.Range(1, 9).SelectMany(i => new[] { $"COM{i}", $"LPT{i}" })),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Throws InvalidDataException unless the path is relative, '/'-separated and portable.</summary>
    public static void ValidateRelativePath(string? path)
    {
        if (string.IsNullOrEmpty(path))
            throw new InvalidDataException("A path is empty.");
        // A backslash is a separator on Windows only, so it would mean different files on different
        // machines.
        if (path.Contains('\\'))
            throw new InvalidDataException($"'{path}' contains a backslash; use '/'.");
        if (Path.IsPathRooted(path))
            throw new InvalidDataException($"'{path}' is not a relative path.");

        foreach (var segment in path.Split('/'))
        {
            if (segment is "" or "." or "..")
                throw new InvalidDataException($"'{path}' has an empty, '.' or '..' segment.");
            if (segment.Any(c => c < 32 || "<>:\"|?*".Contains(c)))
                throw new InvalidDataException($"'{path}' contains a character Windows does not allow in file names.");
            // Windows drops a trailing dot or space, so two names would land on one file.
            if (segment.EndsWith('.') || segment.EndsWith(' '))
                throw new InvalidDataException($"'{path}' has a name ending in '.' or ' '.");
            // "NUL.txt" is the device too, so only the part before the first dot counts.
            if (ReservedNames.Contains(segment.Split('.')[0].TrimEnd()))
                throw new InvalidDataException($"'{path}' uses a reserved device name.");
        }
    }

    /// <summary>The full path of <paramref name="relative"/> under <paramref name="root"/>, which it may not leave.</summary>
    public static string Resolve(string root, string relative)
    {
        ValidateRelativePath(relative);
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException($"'{relative}' leads outside '{fullRoot}'.");
        return full;
    }
}
