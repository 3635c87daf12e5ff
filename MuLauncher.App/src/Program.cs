using System;
using Avalonia;

namespace MuLauncher.App;

internal static class Program
{
    /// <summary>
    /// Single-threaded apartment for the UI thread, which Windows clipboard and dialog APIs need.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Kept public so the Avalonia designer can find it at design time.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
