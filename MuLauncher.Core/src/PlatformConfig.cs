namespace MuLauncher.Core;

/// <summary>
/// Per-platform release endpoint, game executable and its arguments.
/// </summary>
public sealed record PlatformConfig
{
    public required Uri ReleaseUrl { get; init; }
    public required string Executable { get; init; }
    public IReadOnlyList<string> Arguments { get; init; } = [];
    /// Relative paths or globs that are never deleted, even if missing from the manifest.
    public IReadOnlyList<string> PreservePaths { get; init; } = [];
}
