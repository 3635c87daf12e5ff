namespace MuLauncher.Core;

/// <summary>Knobs for how an update downloads.</summary>
public sealed record UpdateOptions
{
    /// <summary>Relative paths the update must never delete.</summary>
    public IReadOnlyCollection<string> PreservePaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// When set, every file is checked rather than only those thought changed.
    /// </summary>
    public bool FullVerify { get; init; }
    public int MaxParallelDownloads { get; init; } = DefaultParallelDownloads;
    /// <summary>
    /// Total tries per file, including the first.
    /// </summary>
    public int DownloadAttempts { get; init; } = 3;

    /// <summary>How long a single byte may take to arrive before that attempt is abandoned and retried.</summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Wait between one failed attempt and the next.
    /// </summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(2);

    public const int DefaultParallelDownloads = 32;
}
