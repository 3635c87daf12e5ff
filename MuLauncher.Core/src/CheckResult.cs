namespace MuLauncher.Core;

/// <summary>
/// What a check found. Manifest and Plan are null when the release server could not be reached;
/// Error then says why.
/// </summary>
public sealed record CheckResult(
    LauncherStatus Status,
    Manifest? Manifest,
    UpdatePlan? Plan,
    string? InstalledVersion,
    string? Error);
