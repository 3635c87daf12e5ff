namespace MuLauncher.Core;

/// <summary>
/// What a check found: see <see cref="LauncherSession.CheckAsync"/>, which sets each value.
/// </summary>
public enum LauncherStatus
{
    NotInstalled,
    UpdateAvailable,
    UpToDate,
    Offline,
    Unavailable,
}
