namespace MuLauncher.Core;

/// <summary>How the launcher window looks. Image paths are relative to the branding source.</summary>
public sealed record BrandingConfig
{
    /// <summary>Null means the server name.</summary>
    public string? Title { get; init; }

    /// <summary>The default is App.axaml's accent.</summary>
    public string AccentColor { get; init; } = "#FFC5A059";

    public string? Logo { get; init; }
    public string? Background { get; init; }
}
