namespace MuLauncher.Core;

public static class FileOps
{
    /// <summary>True only when a file can be created in the folder and removed again.</summary>
    public static bool IsWritable(string folder)
    {
        var probe = Path.Combine(folder, ".mulauncher-write-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
