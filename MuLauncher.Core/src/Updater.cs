namespace MuLauncher.Core;

/// <summary>
/// Applies an update plan to an install folder and records what is installed.
/// </summary>
public sealed class Updater
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly string _installRoot;
    private readonly UpdateOptions _options;
    private readonly ObjectDownloader _downloader;

    public Updater(HttpClient http, Uri baseUri, string installRoot, UpdateOptions? options = null)
    {
        _http = http;
        // Without the trailing slash, resolving "manifest.json" against the base would replace its
        // last segment instead of appending.
        _baseUri = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
        _installRoot = Path.GetFullPath(installRoot);
        _options = options ?? new UpdateOptions();
        _downloader = new ObjectDownloader(http, _baseUri, _options.StallTimeout);
    }

    /// <summary>
    /// Staging lives inside the install root, so the final File.Move stays on the same volume.
    /// </summary>
    private string StagingDir => Path.Combine(_installRoot, ".mulauncher", "staging");

    /// <summary>Downloads and parses the manifest.</summary>
    public async Task<Manifest> FetchManifestAsync(CancellationToken ct = default)
    {
        var json = await _http.GetStringAsync(new Uri(_baseUri, "manifest.json"), ct);
        return Manifest.Parse(json);
    }

    /// <summary>Cheap when there's nothing to do: the state is read once, then only lengths and recorded write times.</summary>
    public Task<UpdatePlan> CheckAsync(Manifest manifest, CancellationToken ct = default) =>
        UpdatePlanner.PlanAsync(_installRoot, manifest, InstallState.Load(_installRoot), _options, ct);

    /// <summary>Downloads, installs and deletes what the plan says, then saves the new install state.</summary>
    public async Task ApplyAsync(
        Manifest manifest, UpdatePlan plan, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        // A plan from another manifest could leave a state recording files that were never
        // installed.
        if (plan.TargetVersion != manifest.Version)
            throw new ArgumentException("The plan was made for another manifest.", nameof(plan));

        // Two manifest paths with the same content share one download.
        var objects = plan.Downloads.DistinctBy(f => f.Sha256).ToList();
        long bytesDone = 0;
        int filesDone = 0;

        void Report() => progress?.Report(new UpdateProgress(Interlocked.Read(ref bytesDone), plan.DownloadBytes, Volatile.Read(ref filesDone), objects.Count));

        // At least one slot, so a zero or negative option cannot block every download.
        using var gate = new SemaphoreSlim(Math.Max(1, _options.MaxParallelDownloads));
        var staged = new Dictionary<string, string>(StringComparer.Ordinal);
        async Task DownloadOne(ManifestFile file)
        {
            await gate.WaitAsync(ct);
            try
            {
                var stagedFile = await DownloadWithRetryAsync(
                    file, n => { Interlocked.Add(ref bytesDone, n); Report(); }, ct);
                // Keyed by hash: the install loop below groups by hash and looks each group up
                // here.
                lock (staged) staged[file.Sha256] = stagedFile;
                Interlocked.Increment(ref filesDone);
                Report();
            }
            finally { gate.Release(); }
        }
        // One failed object fails the whole apply before anything in the install folder changes.
        await Task.WhenAll(objects.Select(DownloadOne));

        // Paths with identical content each get their own copy; the last one
        // takes the staged file by rename.
        foreach (var group in plan.Downloads.GroupBy(f => f.Sha256))
        {
            ct.ThrowIfCancellationRequested();
            var stagedFile = staged[group.Key];
            var files = group.ToList();
            for (int i = 0; i < files.Count; i++)
            {
                var path = PathRules.Resolve(_installRoot, files[i].Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The staged file is used up by the rename, so it must be the last use of it.
                if (i == files.Count - 1)
                {
                    File.Move(stagedFile, path, true);
                    break;
                }

                // Copying to a side file then renaming means a path holds either the old or the
                // whole new file.
                var temp = path + ".mulauncher-new";
                File.Copy(stagedFile, temp, true);
                File.Move(temp, path, true);
            }
        }

        // Runs only after every download is placed, so a failed update never loses a file it still
        // needs.
        foreach (var path in plan.Deletes)
            File.Delete(PathRules.Resolve(_installRoot, path));

        // Preserved paths are not recorded as ours.
        var preserve = new HashSet<string>(_options.PreservePaths, StringComparer.OrdinalIgnoreCase);
        var records = new List<InstalledFile>();
        foreach (var file in manifest.Files)
        {
            if (preserve.Contains(file.Path))
                continue;

            var path = PathRules.Resolve(_installRoot, file.Path);
            var info = new FileInfo(path);
            if (file.Executable && info.Exists)
                FileModes.MakeExecutable(path);

            // Files whose size disagrees are left unrecorded, so the next check re-examines them.
            if (info.Exists && info.Length == file.Size)
                records.Add(new InstalledFile(file.Path, file.Size, file.Sha256, info.LastWriteTimeUtc.Ticks));
        }
        // Write times are read after installing, so the next check can trust these entries without
        // hashing.
        new InstallState(manifest.Version, records).Save(_installRoot);

        // Only once everything above succeeded; a staging folder that still
        // holds anything is left alone.
        if (Directory.Exists(StagingDir) && !Directory.EnumerateFileSystemEntries(StagingDir).Any())
            Directory.Delete(StagingDir);
    }

    // Network and IO failures are retried up to DownloadAttempts times;
    // anything else is final.
    private async Task<string> DownloadWithRetryAsync(ManifestFile file, Action<long> onBytes, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            // Bytes reported by this attempt. A failed attempt takes them
            // back, so the progress does not count them twice on a retry.
            long counted = 0;
            void OnBytes(long n)
            {
                // Only this attempt's bytes, so a failure subtracts exactly what it added.
                counted += n;
                onBytes(n);
            }
            try
            {
                return await _downloader.DownloadAsync(file, StagingDir, OnBytes, ct);
            }
            catch (Exception e) when (e is HttpRequestException or IOException && attempt < _options.DownloadAttempts)
            {
                // On the last attempt this filter fails and the catch below reports and rethrows
                // instead.
                onBytes(-counted);
                await Task.Delay(_options.RetryDelay, ct);
            }
            catch
            {
                onBytes(-counted);
                throw;
            }
        }
    }
}
