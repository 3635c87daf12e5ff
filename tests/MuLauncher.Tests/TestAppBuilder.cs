using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(MuLauncher.Tests.TestAppBuilder))]

namespace MuLauncher.Tests;

/// <summary>The launcher's own App on Avalonia's headless platform, for the window tests' dispatcher.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<MuLauncher.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
