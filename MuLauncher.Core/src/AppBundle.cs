namespace MuLauncher.Core;

using System.Diagnostics;
using System.Runtime.InteropServices;

public static class FileModes
{
    public static bool IsExecutable(string path)
        => !OperatingSystem.IsWindows() && (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0;

    /// No-op on Windows.
    public static void MakeExecutable(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        var mode = File.GetUnixFileMode(path);
        // add the execute bits that have a matching read bit, and always the owner's
        var exec = mode | ((mode & UnixFileMode.UserRead) != 0 ? UnixFileMode.UserExecute : 0)
                        | ((mode & UnixFileMode.GroupRead) != 0 ? UnixFileMode.GroupExecute : 0)
                        | ((mode & UnixFileMode.OtherRead) != 0 ? UnixFileMode.OtherExecute : 0)
                        | UnixFileMode.UserExecute;
        if (exec != mode)
        {
            File.SetUnixFileMode(path, exec);
        }
    }
}

/// <summary>
/// Finding and starting the game. On macOS a .app bundle is launched by
/// `open`ing the bundle.
/// </summary>
public static class GameProcess
{
    public static bool IsRunning(string executablePath)
    {
        // Only the answer is wanted: release the matches, or every poll leaks their handles.
        var found = FindRunning(executablePath);
        foreach (var p in found)
        {
            p.Dispose();
        }
        return found.Count > 0;
    }

    public static IReadOnlyList<Process> FindRunning(string executablePath)
    {
        string target = RealPath(executablePath);
        var found = new List<Process>();
        // Only Windows drops the extension (".exe") from a process name; elsewhere it is the file name.
        string name = OperatingSystem.IsWindows() ? Path.GetFileNameWithoutExtension(target) : Path.GetFileName(target);
        foreach (var p in Process.GetProcessesByName(name))
        {
            try
            {
                string? path = p.MainModule?.FileName;
                if (path != null && SamePath(RealPath(path), target))
                {
                    found.Add(p);
                    continue;
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
            {
                // not accessible: treated as not ours
            }
            // An unverifiable candidate is not a game: dispose the probe or every
            // poll leaks a file handle until the launcher exits.
            p.Dispose();
        }

        return found;
    }

    /// <remarks>
    /// Process.GetProcessesByName strips any directory, so a same-named file in
    /// another location would be taken for the game — resolve symlinks and compare
    /// full paths before treating a process as the game.
    /// </remarks>
    public static string RealPath(string path)
    {
        string full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            return full;
        }

        // resolve symlinks so that aliases of the same file compare equal
        nint p = realpath(full, nint.Zero);
        if (p == nint.Zero)
        {
            return full;
        }
        try { return Marshal.PtrToStringUTF8(p) ?? full; }
        finally { free(p); }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern nint realpath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint resolvedPath);

    [DllImport("libc")]
    private static extern void free(nint pointer);

    /// macOS: a bundle is started through `open -n`, which hands it to LaunchServices.
    /// Elsewhere the executable is started directly.
    public static Process Start(string executablePath, IReadOnlyList<string> arguments)
    {
        string? bundle = OperatingSystem.IsMacOS() ? AppBundleOf(executablePath) : null;
        var psi = bundle != null ? new ProcessStartInfo("/usr/bin/open") : new ProcessStartInfo(executablePath);
        if (bundle != null)
        {
            psi.ArgumentList.Add("-n");
            psi.ArgumentList.Add(bundle);
        }
        else
        {
            psi.WorkingDirectory = Path.GetDirectoryName(executablePath)!;
        }
        if (bundle != null && arguments.Count > 0)
        {
            psi.ArgumentList.Add("--args");
        }
        foreach (string arg in arguments)
        {
            psi.ArgumentList.Add(arg);
        }
        psi.UseShellExecute = false;
        return Process.Start(psi)!;
    }

    public static string? AppBundleOf(string executablePath)
    {
        // .app + sep + "Contents" + sep + "MacOS" + sep, with the platform's separator
        string marker = ".app" + Path.DirectorySeparatorChar + "Contents" + Path.DirectorySeparatorChar
            + "MacOS" + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(executablePath);
        int cut = full.LastIndexOf(marker, StringComparison.Ordinal);
        return cut >= 0 ? full[..(cut + 4)] : null;
    }

    private static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), b,
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
}
