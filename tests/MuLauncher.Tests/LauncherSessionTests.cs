/*
 * Exercises LauncherSession end to end against a release that TestRelease publishes and serves
 * over HTTP, with the install folder under its root. Each test publishes one or more versions,
 * opens a session and calls CheckAsync. It then passes that check result, which carries the plan,
 * to UpdateAsync and asserts on installed files and status. The tests cover a first install, an
 * incremental update with deletes and a preserved file, repair hashing, an unreachable server, a
 * running game, an object that fails its hash, cancellation and a stalled download.
 */
using MuLauncher.Core;

namespace MuLauncher.Tests;

/// <summary>The launcher's jobs, through LauncherSession against a published, served release.</summary>
public sealed class LauncherSessionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own published release and
    /// folders, and Dispose removes them.
    /// </summary>
    private readonly TestRelease _release = new();

    public void Dispose() => _release.Dispose();

    [Fact]
    public async Task InstallIntoAnEmptyFolder()
    {
        await _release.PublishAsync("1", ("game", "#!/bin/sh\n"), ("data/level.dat", "level one"));
        var session = _release.Session();

        var check = await session.CheckAsync();
        Assert.Equal(LauncherStatus.NotInstalled, check.Status);
        Assert.Null(check.InstalledVersion);

        await session.UpdateAsync(check);

        Assert.Equal("level one", _release.Installed("data/level.dat"));
        // The installed executable ends up with its executable mode set, which the shell-script
        // content needs in order to run.
        Assert.True(FileModes.IsExecutable(session.ExecutablePath));
        var again = await session.CheckAsync();
        Assert.Equal(LauncherStatus.UpToDate, again.Status);
        Assert.Equal("1", again.InstalledVersion);
    }

    [Fact]
    public async Task UpdateDownloadsTheChangeDeletesTheDroppedFileAndKeepsThePreservedOne()
    {
        await _release.PublishAsync("1", ("game", "v1"), ("game.ini", "server default"), ("old.dat", "dropped in 2"));
        var session = _release.Session();
        await session.UpdateAsync(await session.CheckAsync());
        // The player edits game.ini after install. The test expects that edit to outlive the next
        // update.
        TestRelease.Write(Path.Combine(_release.Install, "game.ini"), "player's choice");

        await _release.PublishAsync("2", ("game", "v2"), ("game.ini", "new server default"));
        var check = await session.CheckAsync();
        Assert.Equal(LauncherStatus.UpdateAvailable, check.Status);
        // The plan holds only "game": game.ini changed upstream but is left out of Downloads, and
        // old.dat, absent from version 2, is in Deletes.
        Assert.Equal(["game"], check.Plan!.Downloads.Select(f => f.Path));
        Assert.Equal(["old.dat"], check.Plan.Deletes);

        await session.UpdateAsync(check);

        Assert.Equal("v2", _release.Installed("game"));
        Assert.False(File.Exists(Path.Combine(_release.Install, "old.dat")));
        Assert.Equal("player's choice", _release.Installed("game.ini"));
        Assert.Equal(LauncherStatus.UpToDate, (await session.CheckAsync()).Status);
    }

    [Fact]
    public async Task RepairFindsAChangeThatKeptSizeAndWriteTime()
    {
        await _release.PublishAsync("1", ("game", "original"));
        var session = _release.Session();
        await session.UpdateAsync(await session.CheckAsync());
        var written = File.GetLastWriteTimeUtc(session.ExecutablePath);
        // "tampered" and "original" are both 8 bytes, and the write time is then restored. Size
        // and time therefore match, and a plain check still reports UpToDate; only repair: true
        // notices the change.
        File.WriteAllText(session.ExecutablePath, "tampered");
        File.SetLastWriteTimeUtc(session.ExecutablePath, written);

        Assert.Equal(LauncherStatus.UpToDate, (await session.CheckAsync()).Status);
        var repair = await session.CheckAsync(repair: true);
        Assert.Equal(LauncherStatus.UpdateAvailable, repair.Status);

        await session.UpdateAsync(repair);
        Assert.Equal("original", _release.Installed("game"));
    }

    [Fact]
    public async Task UnreachableServerIsOfflineWhenInstalledAndUnavailableWhenNot()
    {
        await _release.PublishAsync("1", ("game", "v1"));
        // A free port has nothing listening on it, so every request fails to connect.
        var nowhere = new Uri($"http://127.0.0.1:{TestRelease.FreePort()}/");

        var unavailable = await _release.Session(nowhere).CheckAsync();
        Assert.Equal(LauncherStatus.Unavailable, unavailable.Status);
        Assert.Equal("The update server could not be reached.", unavailable.Error);
        // A check that came back Unavailable cannot be used to update.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _release.Session(nowhere).UpdateAsync(unavailable));

        var session = _release.Session();
        await session.UpdateAsync(await session.CheckAsync());
        // The same unreachable server gives Offline once an install exists, so the installed game
        // stays playable.
        Assert.Equal(LauncherStatus.Offline, (await _release.Session(nowhere).CheckAsync()).Status);

        // A manifest with an empty version is rejected. With an install present the status is
        // Offline, carrying the invalid-list message.
        File.WriteAllText(Path.Combine(_release.Output, "manifest.json"), """{ "formatVersion": 1, "version": "" }""");
        var invalid = await session.CheckAsync();
        Assert.Equal(LauncherStatus.Offline, invalid.Status);
        Assert.Equal("The update server sent an invalid file list.", invalid.Error);
    }

    [Fact]
    public async Task UpdateIsRefusedWhileTheGameRuns()
    {
        await _release.PublishAsync("1", ("game", "v1"));
        // The injected predicate reports the install's executable as running.
        var session = _release.Session(isGameRunning: path => path == Path.Combine(_release.Install, "game"));

        await Assert.ThrowsAsync<GameRunningException>(async () => await session.UpdateAsync(await session.CheckAsync()));
        // The refusal comes before anything is written: the install folder is not even created.
        Assert.False(Directory.Exists(_release.Install));
    }

    [Fact]
    public async Task UpdateIsRefusedWhileAGameWithADottedNameRuns()
    {
        await _release.PublishAsync("1", ("game.x86_64", "v1"));
        // The executable name is swapped for one containing a dot.
        var config = LauncherConfig.Parse(_release.ConfigJson().Replace("\"game\"", "\"game.x86_64\""));
        var session = new LauncherSession(config, LauncherConfig.CurrentPlatform, _release.Install, new HttpClient());
        // A real process started from the executable's path: a copy of sleep.
        Directory.CreateDirectory(_release.Install);
        File.Copy("/bin/sleep", session.ExecutablePath);
        // sleep 30 keeps a real process alive during the check. Kill runs in finally, so a failing
        // assertion does not leave it running.
        using var game = System.Diagnostics.Process.Start(session.ExecutablePath, "30");
        try
        {
            await Assert.ThrowsAsync<GameRunningException>(async () => await session.UpdateAsync(await session.CheckAsync()));
        }
        finally
        {
            game.Kill();
        }
    }

    [Fact]
    public async Task AnObjectThatDoesNotMatchItsHashLeavesTheInstallUntouched()
    {
        await _release.PublishAsync("1", ("game", "v1"));
        var session = _release.Session();
        await session.UpdateAsync(await session.CheckAsync());
        var v2 = await _release.PublishAsync("2", ("game", "v2"));
        var sha = v2.Manifest.Files[0].Sha256;
        // The version-2 object at objects/<first two chars>/<sha> is overwritten with bytes that
        // do not match its hash.
        File.WriteAllText(Path.Combine(_release.Output, "objects", sha[..2], sha), "xx");

        var error = await Assert.ThrowsAsync<InvalidDataException>(async () => await session.UpdateAsync(await session.CheckAsync()));

        Assert.Contains("'game'", error.Message);
        Assert.Equal("v1", _release.Installed("game"));
        Assert.Equal("1", InstallState.Load(_release.Install)!.Version);
        // After the failure, the old file, the recorded version and an empty staging folder all
        // remain.
        Assert.Empty(Directory.GetFiles(Path.Combine(_release.Install, ".mulauncher", "staging")));
    }

    [Fact]
    public async Task CancelKeepsFinishedDownloadsForTheNextPress()
    {
        var v1 = await _release.PublishAsync("1", ("game", "v1"), ("big.dat", "slow to arrive"));
        var slow = v1.Manifest.Files.Single(f => f.Path == "big.dat").Sha256;
        // The server holds back big.dat's object, so "game" is the first and only file to finish.
        _release.HeldObject = slow;
        var session = _release.Session();
        var check = await session.CheckAsync();
        using var cancel = new CancellationTokenSource();
        // Cancels as soon as one file is done, which can only be "game".
        var progress = new SyncProgress(p => { if (p.FilesDone == 1) cancel.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => session.UpdateAsync(check, progress, cancel.Token));
        // A cancelled update leaves the install unrecorded.
        Assert.False(session.IsInstalled);

        _release.HeldObject = null;
        await session.UpdateAsync(check);
        Assert.Equal("v1", _release.Installed("game"));
        var game = v1.Manifest.Files.Single(f => f.Path == "game").Sha256;
        // Exactly one request for the game object across both presses: the second UpdateAsync
        // reuses the file finished before cancellation.
        Assert.Single(_release.Requests, r => r.EndsWith(game));
    }

    [Fact]
    public async Task AStalledDownloadIsAnIOErrorAndLeavesNoPartialFile()
    {
        var v1 = await _release.PublishAsync("1", ("game", "v1"));
        var file = v1.Manifest.Files[0];
        _release.HeldObject = file.Sha256;
        var staging = Path.Combine(_release.Root, "staging");
        // The third argument is a 300 ms span. With the object held back, the download is expected
        // to end in an IOException rather than hang.
        var downloader = new ObjectDownloader(new HttpClient(), _release.Url, TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAsync<IOException>(() => downloader.DownloadAsync(file, staging, _ => { }, CancellationToken.None));
        // No partial file is left in staging.
        Assert.Empty(Directory.GetFiles(staging));
    }

    /// <summary>Reports on the caller's thread, so the test sees each report as it happens.</summary>
    private sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, which may post reports to a captured synchronization context,
        /// this runs the callback inside Report itself.
        /// </summary>
        public void Report(UpdateProgress value) => report(value);
    }
}
