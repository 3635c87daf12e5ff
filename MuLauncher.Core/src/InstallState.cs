using System.Text.Json;
using System.Text.Json.Serialization;

namespace MuLauncher.Core;

/// <summary>
/// Manifest of the files a managed install currently has. Lets the next update
/// remove files the server dropped and know whether a local change is pending.
/// </summary>
public sealed record InstalledFile(string Path, long Size, string Sha256, long LastWriteUtcTicks);

public sealed record InstallState(string Version, IReadOnlyList<InstalledFile> Files)
{
    public static string FilePath(string installRoot) => System.IO.Path.Combine(installRoot, ".mulauncher", "state.json");

    public static InstallState? Load(string installRoot)
    {
        string path = FilePath(installRoot);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(path), Manifest.Json);
            return state?.Files != null ? state : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(string installRoot)
    {
        string path = FilePath(installRoot);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Manifest.Json));
        File.Move(tmp, path, overwrite: true);
    }
}
