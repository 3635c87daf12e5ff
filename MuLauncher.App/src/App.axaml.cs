/*
 * Loads the launcher's branding config, narrows it to the running platform and sets its accent
 * colour as an app resource before the main window and view model are built. The view model gets
 * the config, assets, platform and settings file path. If the load fails with a data, IO, platform
 * or access error, a small error window takes the main window's place instead.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using MuLauncher.Core;

namespace MuLauncher.App;

public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only desktop lifetimes get a window; any other lifetime goes straight to the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var assets = BrandingAssets.ForThisLauncher();
            // Exceptions of types other than the four caught below escape this block uncaught.
            try
            {
                var config = assets.LoadConfig();
                var platform = LauncherConfig.CurrentPlatform;
                config.ForPlatform(platform);

                // Branding comes from the launcher's own config, not a hard-coded brand.
                Resources["Accent"] = new SolidColorBrush(Color.Parse(config.Branding.AccentColor));

                var viewModel = new MainWindowViewModel(config, assets, platform, LauncherSettings.FilePath(config));
                desktop.MainWindow = new MainWindow { DataContext = viewModel };
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or PlatformNotSupportedException or UnauthorizedAccessException)
            {
                // The user sees a plain dialog.
                desktop.MainWindow = StartupError(ex.Message);
            }
        }
        // Runs after both the normal path and the caught-error path.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Built in code from fixed text, needing nothing from the config that failed to load.
    /// </summary>
    private static Window StartupError(string message) => new()
    {
        Title = "Launcher", Width = 520, Height = 200, CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterScreen,
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24), Spacing = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Children =
            {
                new TextBlock { Text = "The launcher cannot start.", FontSize = 18, FontWeight = Avalonia.Media.FontWeight.Bold },
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBlock { Text = "Download the launcher again from the server's website.", Classes = { "muted" } }
            }
        }
    };
}
