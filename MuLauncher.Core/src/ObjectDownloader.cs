using System.Security.Cryptography;

namespace MuLauncher.Core;

/// <summary>
/// Fetches one content-addressed object, objects/ab/HASH under the release, into a staging folder.
/// Only a file whose size and SHA-256 match ever stands under its staged name.
/// </summary>
public sealed class ObjectDownloader(HttpClient http, Uri baseUri, TimeSpan stallTimeout)
{
    /// <summary>Returns the staged file's path. Every chunk written is reported through <paramref name="onBytes"/>.</summary>
    public async Task<string> DownloadAsync(
        ManifestFile file, string stagingDir, Action<long> onBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(stagingDir);
        var staged = Path.Combine(stagingDir, file.Sha256);
        // Left by an earlier, cancelled update: downloaded files are kept for next time.
        if (await MatchesAsync(staged, file, ct))
        {
            onBytes(file.Size);
            return staged;
        }

        var temp = staged + ".part";
        // Cancelled by the player's token, or when no byte arrives in time.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            stall.CancelAfter(stallTimeout);
            using var response = await http.GetAsync(
                new Uri(baseUri, $"objects/{file.Sha256[..2]}/{file.Sha256}"),
                HttpCompletionOption.ResponseHeadersRead, stall.Token);
            response.EnsureSuccessStatusCode();
            // Hashed as it arrives, so a large object is not read back from disk to be checked.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var body = await response.Content.ReadAsStreamAsync(stall.Token))
            await using (var output = File.Create(temp))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, stall.Token)) > 0)
                {
                    stall.CancelAfter(stallTimeout);
                    await output.WriteAsync(buffer.AsMemory(0, read), stall.Token);
                    sha.AppendData(buffer, 0, read);
                    size += read;
                    onBytes(read);
                }
            }

            if (size != file.Size || Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != file.Sha256)
                throw new InvalidDataException($"'{file.Path}' arrived damaged: its size or SHA-256 does not match the manifest.");
            File.Move(temp, staged, overwrite: true);
            return staged;
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            // A stall or a timeout is a network failure the updater retries; the player's cancel
            // stays a cancel.
            throw new IOException($"'{file.Path}': the download stalled.", e);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    private static async Task<bool> MatchesAsync(string path, ManifestFile file, CancellationToken ct)
    {
        var info = new FileInfo(path);
        return info.Exists && info.Length == file.Size && await Hashing.Sha256FileAsync(path, ct) == file.Sha256;
    }
}
