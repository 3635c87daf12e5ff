using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MuLauncher.Core;

namespace MuLauncher.App;

/// <summary>
/// The one action the big button currently stands for. Deriving it from the session's CheckResult
/// makes the button label always agree with what the next press actually does.
/// </summary>
public enum PrimaryAction
{
    None,
    Install,
    Update,
    Play,
    Retry
}

/// <summary>
/// All launcher state and policy (check results, status text, install path, enabled commands) lives
/// here, mapped straight onto MainWindow.axaml. The window owns presentation only.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly string _platform;
    private readonly string _settingsPath;
    private readonly HttpClient _http;

    private LauncherSession _session;
    private CheckResult? _check;
    private CancellationTokenSource? _cts;
    private PrimaryAction _action;

    private readonly Stopwatch _clock = new();
    private SpeedMeter _speed = new();
    private readonly DispatcherTimer _progressTimer;
    private UpdateProgress? _latestProgress;

    public MainWindowViewModel(LauncherConfig config, BrandingAssets assets, string platform,
                               string settingsPath, HttpClient? http = null)
    {
        Config = config;
        _http = http ?? LauncherHttp.CreateClient();
        _platform = platform;
        _settingsPath = settingsPath;

        Logo = assets.LoadImage(config.Branding.Logo);
        Background = assets.LoadImage(config.Branding.Background);

        // A saved install path wins; the config default is used only when settings hold none, so
        // the session below always starts with a non-null folder.
        InstallPath = LauncherSettings.Load(settingsPath).InstallPath
                      ?? LauncherSettings.DefaultInstallPath(config);
        _session = new LauncherSession(config, platform, InstallPath, _http);

        // Progress is recorded by a background thread but drawn on the UI thread; the timer is what
        // keeps the bar smooth between (potentially rare) progress events.
        _progressTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
                                             (_, __) => ShowProgress());
    }

    public event EventHandler? GameStarted;

    public LauncherConfig Config { get; }
    public string Title => Config.Branding.Title ?? Config.ServerName;
    public Bitmap? Logo { get; }
    public Bitmap? Background { get; }
    public IReadOnlyList<LinkConfig> Links => Config.Links;
    public string LauncherVersion => "Launcher " + typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3);

    /// <summary>
    /// Asked, on the UI thread, when the user presses "Change folder". Null means "do not offer a picker".
    /// </summary>
    public Func<Task<string?>>? PickFolder { get; set; }
    /// <summary>Opens one of the configured browser links. Set by MainWindow.</summary>
    public Func<Uri, Task>? OpenLink { get; set; }

    // ---------------- observable state ----------------

    [ObservableProperty] private string status = "Checking for updates...";
    [ObservableProperty] private bool isError;
    [ObservableProperty] private string? detail;
    [ObservableProperty] private string? versionText;
    [ObservableProperty] private double progressPercent;
    [ObservableProperty] private bool isProgressVisible;
    [ObservableProperty] private bool isProgressIndeterminate;
    [ObservableProperty] private string primaryText = "Play";

    /// <summary>
    /// These three commands test IsBusy in CanExecute, so each change must re-raise
    /// CanExecuteChanged or the buttons keep a stale enabled state.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(PrimaryCommand), nameof(RepairCommand), nameof(ChangeFolderCommand))]
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// PrimaryCommand also depends on IsPrimaryEnabled, so it is re-queried here as well.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(PrimaryCommand))]
    [ObservableProperty] private bool isPrimaryEnabled;

    [ObservableProperty] private string? installPath;

    // ---------------- start ----------------

    /// <summary>Window loaded: check for updates immediately.</summary>
    public async Task StartAsync() => await CheckAsync();

    private async Task CheckAsync(bool repair = false)
    {
        IsBusy = true;
        IsError = false;
        IsPrimaryEnabled = false;

        Status = repair ? "Verifying every file..." : "Checking for updates...";
        Detail = repair ? "This takes a little while; nothing is downloaded yet." : null;
        IsProgressVisible = true;
        IsProgressIndeterminate = true;

        // Each check makes a fresh token source; Cancel only reaches the operation that started
        // last. The previous one is done with, so it is released.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        try
        {
            // Run off the UI thread: verification hashes every file.
            _check = await Task.Run(() => _session.CheckAsync(repair, _cts.Token));
            // Awaiting resumes on the UI thread, so ShowCheck may set bound properties directly.
            ShowCheck(_check, repaired: repair);
        }
        catch (OperationCanceledException)
        {
            Show(PrimaryAction.Retry, "Cancelled.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowError("Cannot read the game folder: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
            IsProgressVisible = false;
        }
    }

    /// <summary>
    /// Fold a CheckResult into the big button.
    /// </summary>
    private void ShowCheck(CheckResult check, bool repaired = false)
    {
        // Prefers the server's version and falls back to the installed one; with neither, the
        // version line is hidden.
        var versionTag = check.Manifest?.Version ?? check.InstalledVersion;
        VersionText = versionTag is null ? null : "Client " + versionTag;
        // A null plan yields an empty size, giving "Download: " with no number for statuses that
        // still show it.
        var needed = check.Plan == null ? "" : SpeedMeter.Size(check.Plan.DownloadBytes);

        switch (check.Status)
        {
            case LauncherStatus.UpToDate:
                Show(PrimaryAction.Play, repaired ? "All files verified. Ready to play." : "Ready to play.");
                break;
            case LauncherStatus.NotInstalled:
                Show(PrimaryAction.Install, Title + " is not installed yet.", "Download: " + needed);
                break;
            // Case order matters: this guarded case must precede the plain UpdateAvailable case,
            // or a repair would be reported as a version update.
            case LauncherStatus.UpdateAvailable when repaired:
                Show(PrimaryAction.Update, $"{check.Plan!.Downloads.Count} files need repair.", "Download: " + needed);
                break;
            case LauncherStatus.UpdateAvailable:
                Show(PrimaryAction.Update, "Update to " +
                     check.Manifest!.Version + " available.", "Download: " + needed);
                break;
            case LauncherStatus.Offline:
                // Offline still allows Play, with the error kept as detail rather than shown as a
                // failure.
                Show(PrimaryAction.Play, "Offline: you can play the installed version.", check.Error);
                break;
            default:
                ShowError(check.Error ?? "The update server could not be reached.");
                break;
        }
    }

    private void Show(PrimaryAction action, string status, string? detail = null)
    {
        _action = action;
        IsError = false;
        Status = status;
        Detail = detail;
        PrimaryText = action switch
        {
            PrimaryAction.Install => "Install",
            PrimaryAction.Update => "Update",
            PrimaryAction.Retry => "Retry",
            _ => "Play"
        };
        // Every action but None enables the button, so Retry after an error stays pressable.
        IsPrimaryEnabled = action != PrimaryAction.None;
    }

    private void ShowError(string message)
    {
        Show(PrimaryAction.Retry, message);
        // Set after Show, because Show clears IsError.
        IsError = true;
    }

    private bool CanUsePrimary() => IsPrimaryEnabled && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanUsePrimary))]
    private async Task PrimaryAsync()
    {
        switch (_action)
        {
            case PrimaryAction.Install:
            case PrimaryAction.Update:
                await UpdateAsync();
                break;
            case PrimaryAction.Play:
                Play();
                break;
            case PrimaryAction.Retry:
                await CheckAsync();
                break;
        }
    }

    // ---------------- update ----------------

    private async Task UpdateAsync()
    {
        // Only reached from Install or Update, which ShowCheck sets from a completed check, so
        // _check is set here.
        var check = _check!; // Install/Update only exist with a manifest.

        IsBusy = true;
        IsError = false;
        IsPrimaryEnabled = false;
        Status = _action == PrimaryAction.Install ? "Installing " + Title + "..." : "Updating...";
        IsProgressVisible = true;
        IsProgressIndeterminate = false;
        ProgressPercent = 0;
        _latestProgress = null;
        // A new meter per run keeps speed from averaging in the previous download.
        _speed = new SpeedMeter();
        _clock.Restart();
        _progressTimer.Start();

        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // The callback runs on the background thread and only stores the newest value; the timer
        // reads it on the UI thread.
        var progress = new LatestProgress(p => _latestProgress = p);

        try
        {
            await Task.Run(() => _session.UpdateAsync(check, progress, _cts.Token));

            // Stopped and unbusied before the follow-up check, which sets IsBusy itself and would
            // otherwise overlap with this run's state.
            _progressTimer.Stop();
            IsBusy = false;

            // Re-run the check so the button becomes Play (and the speed display stops).
            await CheckAsync();
        }
        catch (GameRunningException ex)
        {
            ShowError(ex.Message);
            // ShowError sets Retry, but Retry would only re-check; keep the button as Update so
            // the next press retries the install once the game is closed.
            _action = PrimaryAction.Update;
            PrimaryText = "Update";
        }
        catch (OperationCanceledException)
        {
            // Keeps the current Install or Update action, so one press resumes.
            Show(_action, "Update cancelled. Downloaded files are kept for next time.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                   or UnauthorizedAccessException)
        {
            ShowError("Update failed: " + ex.Message);
        }
        finally
        {
            _progressTimer.Stop();
            IsProgressVisible = false;
            // In the finally so every exit path, including the success path's nested check and an
            // exception not caught above, ends not busy.
            IsBusy = false;
        }
    }

    private void ShowProgress()
    {
        var p = _latestProgress;
        // Skips the tick before the first report and when the total is zero, avoiding division by
        // zero.
        if (p is null || p.BytesTotal <= 0)
        {
            return;
        }
        _speed.Add(_clock.Elapsed, p.BytesDone);
        // For example 30 MB of 120 MB done gives 25 percent.
        ProgressPercent = 100.0 * p.BytesDone / p.BytesTotal;
        Detail = $"{_speed.Describe(p.BytesDone, p.BytesTotal)} · file {p.FilesDone:N0} of {p.FilesTotal:N0}";
    }

    // ---------------- play ----------------

    private void Play()
    {
        try
        {
            _session.Launch();
            // Raised only after Launch returns without throwing.
            GameStarted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ShowError("The game could not be started: " + ex.Message);
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    // ---------------- repair / change install folder ----------------

    private bool CanChangeInstall() => !IsBusy;

    /// <summary>
    /// Re-hash and re-download anything that does not match the manifest; useful when
    /// something has modified or broken files.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangeInstall))]
    private async Task RepairAsync()
    {
        await CheckAsync(repair: true);
        // A repair that found mismatches leaves the action as Update; it then downloads straight
        // away, while an error or clean result stops here.
        if (_action == PrimaryAction.Update && !IsError)
        {
            await UpdateAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanChangeInstall))]
    private async Task ChangeFolderAsync()
    {
        var picker = PickFolder;
        if (picker is null)
        {
            return;
        }

        var chosen = await picker();
        if (string.IsNullOrWhiteSpace(chosen))
        {
            return;
        }

        try
        {
            // A non-empty foreign folder gets a free game folder inside it instead.
            chosen = LauncherSettings.InstallPathForPickedFolder(chosen, Config);
            Directory.CreateDirectory(chosen);
            // CreateDirectory succeeding does not prove files can be written, so writability is
            // tested separately.
            if (!FileOps.IsWritable(chosen))
            {
                ShowError("That folder is not writable. Pick another one.");
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("That folder cannot be used: " + ex.Message);
            return;
        }

        // The path, session and saved settings change only after the folder passes both checks, so
        // a failed pick leaves the old install in place.
        InstallPath = chosen;
        _session = new LauncherSession(Config, _platform, chosen, _http);
        // Reloads settings before saving so other stored values are kept.
        LauncherSettings.Load(_settingsPath).WithInstallPath(chosen).Save(_settingsPath);
        await CheckAsync();
    }

    [RelayCommand]
    private async Task OpenLinkAsync(LinkConfig link)
    {
        var open = OpenLink;
        if (open is not null)
        {
            await open(link.Url);
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _progressTimer.Stop();
        // Disposes the client even when it was passed in by the caller.
        _http.Dispose();
    }

    /// <summary>Records what the background thread last said; the timer turns the newest one into UI.</summary>
    private sealed class LatestProgress(Action<UpdateProgress> store) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => store(value);
    }
}
