using System;
using System.IO;
using Avalonia.Media.Imaging;
using MuLauncher.Core;

namespace MuLauncher.App;

/// <summary>
/// Where a launcher's config and image assets come from: the folder they were
/// built in (an installed mirror, or the repository while developing - the
/// placeholders) or the copies compiled into the single executable. Every
/// relative path is validated by <see cref="PathRules.ValidateRelativePath"/>
/// first, so a hostile <c>launcher.json</c> cannot point the picture box at a
/// file outside its own folder.
/// </summary>
public sealed class BrandingAssets
{
    /// <summary>Folder inside the executable holding the built-in copies.</summary>
    private const string ResourcePrefix = "branding/";

    private readonly Func<string, Stream?> _open;

    private BrandingAssets(Func<string, Stream?> open, string source)
    {
        _open = open;
        Source = source;
    }

    /// <summary>Human-readable origin, for diagnostics.</summary>
    public string Source { get; }

    /// <summary>
    /// Returns null instead of throwing when the file is absent, matching the embedded lookup,
    /// which also yields null for an unknown name.
    /// </summary>
    public static BrandingAssets FromDirectory(string directory)
        => new(relative => PathRules.Resolve(directory, relative) is var path && File.Exists(path) ? File.OpenRead(path) : null,
            directory);

    public static BrandingAssets Embedded()
        => new(
            relative => typeof(BrandingAssets).Assembly.GetManifestResourceStream(ResourcePrefix + relative),
            "built in");

    /// <summary>
    /// The branding this launcher process should use: the folder holding its
    /// own executable when it carries a <c>launcher.json</c> (an installed
    /// mirror - neighbouring mirrors never leak into the preview), otherwise the
    /// built-in copies.
    /// </summary>
    public static BrandingAssets ForThisLauncher()
    {
        var baseDirectory = AppContext.BaseDirectory;
        // Only launcher.json decides the source; a folder with the executable but no config uses
        // the built-in copies for every asset, images included.
        return File.Exists(Path.Combine(baseDirectory, "launcher.json"))
            ? FromDirectory(baseDirectory)
            : Embedded();
    }

    public LauncherConfig LoadConfig()
    {
        // Unlike images, a missing config is fatal: there is nothing to fall back to, so this
        // throws instead of returning null.
        using var stream = Open("launcher.json")
            ?? throw new FileNotFoundException($"launcher.json is missing ({Source}).");
        using var reader = new StreamReader(stream);
        return LauncherConfig.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// The bitmap at a relative path, or null when there is none - a missing or
    /// broken image never keeps the launcher from starting.
    /// </summary>
    public Bitmap? LoadImage(string? relativePath)
    {
        if (relativePath == null)
        {
            return null;
        }
        try
        {
            // The stream is disposed on return, so the Bitmap must have read it fully inside the
            // constructor.
            using var stream = Open(relativePath);
            return stream == null ? null : new Bitmap(stream);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
        {
            // InvalidDataException here also covers a relative path rejected by ValidateRelativePath,
            // so a bad path in the config yields no picture instead of a crash.
            return null; // Unreadable, outside the folder, or not a picture.
        }
    }

    /// <summary>
    /// Both sources go through this gate, so the embedded lookup gets the same path check as the
    /// folder one.
    /// </summary>
    private Stream? Open(string relativePath)
    {
        PathRules.ValidateRelativePath(relativePath);
        return _open(relativePath);
    }
}
