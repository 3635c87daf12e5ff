namespace MuLauncher.Core;

/// <summary>What a publish wrote, and what it found already there.</summary>
public sealed record PublishResult(
    Manifest Manifest,
    int NewObjects,
    long NewBytes,
    int ReusedObjects,
    long TotalBytes,
    bool WasCurrent);
