/*
 * Drives MainWindowViewModel under Avalonia's headless test runner, doing what the window would
 * do. ViewModel() first saves a settings file pointing at the TestRelease install folder. It then
 * builds the view model from the test config, the embedded branding and that settings path. Tests
 * run its start-up and commands, then check the button text, status line, install path and saved
 * settings. The folder dialog is replaced by assigning PickFolder.
 */
using Avalonia.Headless.XUnit;
using MuLauncher.App;
using MuLauncher.Core;

namespace MuLauncher.Tests;

/// <summary>The window's jobs, through MainWindowViewModel as MainWindow drives it.</summary>
public sealed class MainWindowViewModelTests : IDisposable
{
    private readonly TestRelease _release = new();

    public void Dispose() => _release.Dispose();

    private string SettingsPath => Path.Combine(_release.Root, "settings.json");

    private MainWindowViewModel ViewModel()
    {
        // Settings are saved before construction, so the view model starts with the install path
        // already set.
        new LauncherSettings().WithInstallPath(_release.Install).Save(SettingsPath);
        return new MainWindowViewModel(LauncherConfig.Parse(_release.ConfigJson()), BrandingAssets.Embedded(),
            LauncherConfig.CurrentPlatform, SettingsPath);
    }

    [AvaloniaFact]
    public async Task TheFirstCheckOffersInstallAndAfterInstallPlay()
    {
        await _release.PublishAsync("1", ("game", "v1"));
        using var vm = ViewModel();

        await vm.StartAsync();
        Assert.Equal("Install", vm.PrimaryText);
        Assert.Equal("Test Realm is not installed yet.", vm.Status);

        // The same PrimaryCommand installs here and, once installed, is labelled Play.
        await vm.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal("Play", vm.PrimaryText);
        Assert.Equal("Ready to play.", vm.Status);
        Assert.Equal("v1", _release.Installed("game"));
    }

    [AvaloniaFact]
    public async Task ChangeFolderToAForeignFolderInstallsIntoAGameFolderInsideAndRemembersIt()
    {
        await _release.PublishAsync("1", ("game", "v1"));
        var picked = Path.Combine(_release.Root, "Games");
        TestRelease.Write(Path.Combine(picked, "other-game.txt"), "not ours");
        using var vm = ViewModel();
        // Returns a fixed path instead of opening a dialog.
        vm.PickFolder = () => Task.FromResult<string?>(picked);

        await vm.ChangeFolderCommand.ExecuteAsync(null);
        await vm.PrimaryCommand.ExecuteAsync(null);

        // The picked folder holds a foreign file, so the game goes into a subfolder inside it.
        // Both the view model and the saved settings are expected to point there.
        var inside = Path.Combine(picked, "TestRealm");
        Assert.Equal(inside, vm.InstallPath);
        Assert.Equal(inside, LauncherSettings.Load(SettingsPath).InstallPath);
        Assert.True(File.Exists(Path.Combine(inside, "game")));
        Assert.Equal("Play", vm.PrimaryText);
    }

    [AvaloniaFact]
    public async Task ChangeFolderRefusesAFile()
    {
        await _release.PublishAsync("1", ("game", "v1"));
        var file = Path.Combine(_release.Root, "a-file");
        TestRelease.Write(file, "");
        using var vm = ViewModel();
        vm.PickFolder = () => Task.FromResult<string?>(file);

        await vm.ChangeFolderCommand.ExecuteAsync(null);

        // Picking a file is an error that changes neither the current path nor the saved settings.
        Assert.True(vm.IsError);
        Assert.StartsWith("That folder cannot be used", vm.Status);
        Assert.Equal(_release.Install, vm.InstallPath);
        Assert.Equal(_release.Install, LauncherSettings.Load(SettingsPath).InstallPath);
    }

    [AvaloniaFact]
    public void BrandingComesBuiltInOrFromAFolder()
    {
        var builtIn = BrandingAssets.Embedded();
        Assert.Equal("Example Realm", builtIn.LoadConfig().ServerName);
        Assert.NotNull(builtIn.LoadImage("logo.png"));

        var folder = Path.Combine(_release.Root, "branding");
        TestRelease.Write(Path.Combine(folder, "launcher.json"), _release.ConfigJson());
        var fromFolder = BrandingAssets.FromDirectory(folder);
        Assert.Equal("Test Realm", fromFolder.LoadConfig().ServerName);
        // A name leading outside the branding folder yields null.
        Assert.Null(fromFolder.LoadImage("../launcher.json"));
    }
}
