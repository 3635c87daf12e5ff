/*
 * Computes SHA-256 digests as lowercase hex, either of a file streamed asynchronously or of a byte
 * array, and checks that a string has exactly that form.
 */
using System.Security.Cryptography;

namespace MuLauncher.Core;

public static class Hashing
{
    /// Lowercase hex, as sha256sum prints it.
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string Sha256(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Uppercase hex fails this check, which matches the lowercase output of the methods above.
    /// </summary>
    public static bool IsSha256Hex(string? value)
        => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
