using System.Text.Json;

namespace MuLauncher.Core;

/// <summary>
/// The operator's launcher.json: which server, where its releases are for each platform, and how
/// the launcher looks.
/// </summary>
public sealed record LauncherConfig
{
    // Same conventions as the manifest; a null where the type allows none is an error, not a crash
    // later on.
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { RespectNullableAnnotations = true };

    public required string ServerName { get; init; }

    /// <summary>One plain folder name: it names the settings folder and the default install folder.</summary>
    public required string InstallFolder { get; init; }

    public BrandingConfig Branding { get; init; } = new();
    public IReadOnlyList<LinkConfig> Links { get; init; } = [];

    /// <summary>Keyed by the values of <see cref="CurrentPlatform"/>.</summary>
    public IReadOnlyDictionary<string, PlatformConfig> Platforms { get; init; } =
        new Dictionary<string, PlatformConfig>();

    public static string CurrentPlatform =>
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsLinux() ? "linux"
        : OperatingSystem.IsMacOS() ? "macos"
        : throw new PlatformNotSupportedException("This launcher runs on Windows, Linux and macOS only.");

    /// <summary>Throws InvalidDataException for JSON that is wrong or incomplete.</summary>
    public static LauncherConfig Parse(string json)
    {
        LauncherConfig config;
        try
        {
            config = JsonSerializer.Deserialize<LauncherConfig>(json, Json)
                ?? throw new InvalidDataException("launcher.json is empty.");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("launcher.json is not valid: " + e.Message, e);
        }

        if (string.IsNullOrWhiteSpace(config.ServerName))
            throw new InvalidDataException("launcher.json has no serverName.");
        PathRules.ValidateRelativePath(config.InstallFolder);
        if (config.InstallFolder.Contains('/'))
            throw new InvalidDataException("installFolder must be one folder name.");
        if (config.Links.FirstOrDefault(l => !l.Url.IsAbsoluteUri) is { } link)
            throw new InvalidDataException($"The link '{link.Label}' needs an absolute URL.");
        return config;
    }

    /// <summary>The entry for a platform, checked so that a session can use it as it is.</summary>
    public PlatformConfig ForPlatform(string platform)
    {
        if (!Platforms.TryGetValue(platform, out var entry))
            throw new PlatformNotSupportedException($"{ServerName} has no game for {platform}.");
        if (!entry.ReleaseUrl.IsAbsoluteUri || entry.ReleaseUrl.Scheme is not ("http" or "https"))
            throw new InvalidDataException($"The {platform} releaseUrl must be an absolute http or https URL.");
        PathRules.ValidateRelativePath(entry.Executable);
        return entry;
    }

    public UpdateOptions ToUpdateOptions(string platform) =>
        new() { PreservePaths = ForPlatform(platform).PreservePaths };
}
