using System.Text.Json;

namespace MuLauncher.Core;

/// <summary>
/// The only thing the user gets to decide: where the game lives. Everything
/// else comes from the launcher's config.
///
/// Kept in the user's application data rather than next to the game:
/// reinstalling or updating must not forget where it was put. One file per
/// <see cref="LauncherConfig.InstallFolder"/>, so two games side by side don't
/// share a setting.
/// </summary>
public sealed record LauncherSettings
{
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string? InstallPath { get; init; }

    /// <summary>
    /// SpecialFolderOption.Create makes sure the application data folder exists before it is
    /// combined.
    /// </summary>
    public static string FilePath(LauncherConfig config) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "MuLauncher", config.InstallFolder, "settings.json");

    /// <summary>
    /// Missing, empty, or unreadable all mean the same thing: no install has
    /// been chosen yet.
    /// </summary>
    public static LauncherSettings Load(string path)
    {
        if (!File.Exists(path))
            return new();
        // A file containing just null deserializes to null, which also means no install chosen.
        try { return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), Json) ?? new(); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        { return new(); }
    }

    public LauncherSettings WithInstallPath(string installPath) => this with { InstallPath = installPath };

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Never leave half a settings file where the next start reads one:
        // a crash mid-write would quietly lose where the game is installed.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        // The rename replaces the old file in one step, so a reader sees either the old or the new
        // settings.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// The default install location. Deliberately not under My Documents:
    /// that is redirected and backed up, so a game folder there gets synced
    /// to the cloud and fought over between machines for no benefit.
    /// </summary>
    public static string DefaultInstallPath(LauncherConfig config) =>
        InstallFolderIn(DefaultParentFolder(), config);

    /// <summary>
    /// The first folder inside <paramref name="parent"/> the game can be
    /// installed into.
    /// </summary>
    public static string InstallFolderIn(
        string parent, LauncherConfig config) =>
        // The base folder name first, then numbered alternatives.
        new[] { config.InstallFolder, config.InstallFolder + "-Launcher" }
            .Concat(Enumerable.Range(2, 98).Select(i => $"{config.InstallFolder}-Launcher-{i}"))
            .Select(n => Path.Combine(parent, n))
            .FirstOrDefault(CanInstallInto)
        ?? throw new IOException($"No free folder for {config.ServerName} in {parent}.");

    /// <summary>
    /// The folder the default install location is created in.
    /// </summary>
    public static string DefaultParentFolder() =>
        OperatingSystem.IsMacOS()
            // There's no "Local" folder on macOS; use Library/Application Support.
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support")
            : Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>
    /// Usually just the picked folder itself; otherwise a free game folder
    /// inside it.
    /// </summary>
    public static string InstallPathForPickedFolder(string picked, LauncherConfig config)
    {
        // Trimming the separator keeps "C:\Games\" and "C:\Games" the same folder for the checks
        // below.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(picked));
        return CanInstallInto(folder) ? folder : InstallFolderIn(folder, config);
    }

    /// <summary>
    /// Empty, not existing, or already a game folder of ours. Never an
    /// existing file.
    /// </summary>
    public static bool CanInstallInto(string folder)
    {
        // A file with the folder's name can't be made into a folder, so it can never be used.
        if (File.Exists(folder)) return false;
        // A missing folder will be created; one holding our install state is an earlier install
        // that can be updated in place.
        if (!Directory.Exists(folder) || File.Exists(InstallState.FilePath(folder))) return true;
        try
        {
            // Any entry at all, even hidden, counts as not empty, so a foreign folder is never
            // written into.
            return !Directory.EnumerateFileSystemEntries(folder).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false; // Can't tell, and writing into an unknown folder is worse.
        }
    }
}
