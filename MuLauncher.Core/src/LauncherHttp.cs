namespace MuLauncher.Core;

/// <summary>The HTTP client every launcher request goes through.</summary>
public static class LauncherHttp
{
    /// <summary>
    /// The timeout ends a request whose server never answers, which the session reports as "did not
    /// answer in time"; a download's body is watched by the stall timeout instead.
    /// </summary>
    public static HttpClient CreateClient() => new() { Timeout = TimeSpan.FromSeconds(30) };
}
