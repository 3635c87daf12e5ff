namespace MuLauncher.Core;

/// <summary>
/// Only the names are given here; what sets each value is not part of this file.
/// </summary>
public enum LauncherStatus
{
    NotInstalled,
    UpdateAvailable,
    UpToDate,
    Offline,
    Unavailable,
}
