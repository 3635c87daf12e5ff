namespace MuLauncher.Core;

/// <summary>The versions a prune forgot, and the files it removed.</summary>
public sealed record PruneResult(IReadOnlyList<string> DroppedVersions, int RemovedFiles, long FreedBytes);
