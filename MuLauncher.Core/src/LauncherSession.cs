using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MuLauncher.Core;

/// <summary>
/// Everything the launcher looks at and does, for one config and one
/// platform: check for updates, install them, launch the game.
/// </summary>
public sealed class LauncherSession
{
    /// <summary>
    /// Plain update path: trusts size and date, so a normal start doesn't hash every file.
    /// </summary>
    private readonly Updater _updater;

    /// <summary>
    /// Same session, but every file is hashed against the manifest instead of
    /// trusting size and date. For repairs only: a normal update would rescan
    /// the whole game folder on every launcher start.
    /// </summary>
    private readonly Updater _repairUpdater;
    private readonly UpdateOptions _options;
    /// <summary>
    /// Injected so tests can fake a running game; defaults to GameProcess.IsRunning.
    /// </summary>
    private readonly System.Func<string, bool> _isRunning;

    public LauncherSession(
        LauncherConfig config,
        string platform,
        string installRoot,
        HttpClient http,
        System.Func<string, bool>? isGameRunning = null)
    {
        Config = config;
        Platform = config.ForPlatform(platform);
        // Made absolute once so every later path and the executable check agree on one root.
        InstallRoot = Path.GetFullPath(installRoot);
        ExecutablePath = PathRules.Resolve(InstallRoot, Platform.Executable);

        _options = config.ToUpdateOptions(platform);
        _updater = new Updater(http, Platform.ReleaseUrl, InstallRoot, _options);
        // Same server, root and options as _updater; only FullVerify differs, via a record copy.
        _repairUpdater = new Updater(
            http, Platform.ReleaseUrl, InstallRoot, _options with { FullVerify = true });
        _isRunning = isGameRunning ?? GameProcess.IsRunning;
    }

    public LauncherConfig Config { get; }
    public PlatformConfig Platform { get; }
    public string InstallRoot { get; }
    public string ExecutablePath { get; }
    public bool IsInstalled => File.Exists(ExecutablePath);

    public bool IsGameRunning => _isRunning(ExecutablePath);

    /// <summary>Compare the local state with the release server.</summary>
    public async Task<CheckResult> CheckAsync(bool repair = false, CancellationToken ct = default)
    {
        // Null when no install state is recorded yet; reported as the installed version, not used
        // to decide status.
        var installed = InstallState.Load(InstallRoot)?.Version;
        var updater = repair ? _repairUpdater : _updater;
        Manifest manifest;
        try
        {
            manifest = await updater.FetchManifestAsync(ct);
        }
        catch (Exception e) when (IsNetworkFailure(e, ct))
        {
            // Offline is normal: don't block play if there's a game to play.
            return new(
                IsInstalled ? LauncherStatus.Offline : LauncherStatus.Unavailable,
                null, null, installed, Describe(e));
        }

        // The plan comes from the same updater that fetched the manifest, so a repair check also
        // compares by hash.
        var plan = await updater.CheckAsync(manifest, ct);
        // Up to date wins even if the executable is missing; otherwise an existing executable
        // means update, none means fresh install.
        var status = plan.IsUpToDate ? LauncherStatus.UpToDate
            : IsInstalled ? LauncherStatus.UpdateAvailable
            : LauncherStatus.NotInstalled;
        return new(status, manifest, plan, installed, null);
    }

    /// <summary>Download what <see cref="CheckAsync"/> said is missing.</summary>
    public async Task UpdateAsync(
        CheckResult check,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // An Offline or Unavailable result carries neither, so there is nothing to apply.
        if (check.Manifest is null || check.Plan is null)
            throw new InvalidOperationException("Nothing to install: the release server was not reachable.");
        if (check.Plan.IsUpToDate)
            return;
        // Files of a running game may be locked or in use, so refuse before touching any of them.
        if (IsGameRunning)
            throw new GameRunningException();

        Directory.CreateDirectory(InstallRoot);
        // Always the normal updater: a repair plan was already computed by hash, applying it needs
        // no second full scan.
        await _updater.ApplyAsync(check.Manifest, check.Plan, progress, ct);
    }

    /// <summary>Start the game and return; the launcher closes behind it.</summary>
    public void Launch()
    {
        if (!IsInstalled)
            throw new FileNotFoundException("The game is not installed.", ExecutablePath);
        GameProcess.Start(ExecutablePath, Platform.Arguments);
    }

    // A timeout is a TaskCanceledException too; only treat it as network
    // failure when nobody asked us to stop.
    private static bool IsNetworkFailure(Exception e, CancellationToken ct) =>
        e is HttpRequestException or InvalidDataException
        || (e is TaskCanceledException && !ct.IsCancellationRequested);

    /// <summary>
    /// Any other failure, including an HttpRequestException, reads as unreachable.
    /// </summary>
    private static string Describe(Exception e) => e switch
    {
        TaskCanceledException => "The update server did not answer in time.",
        InvalidDataException => "The update server sent an invalid file list.",
        _ => "The update server could not be reached.",
    };
}
