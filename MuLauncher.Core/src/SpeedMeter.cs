namespace MuLauncher.Core;

/// <summary>
/// Throughput over a short sliding window, so the number reads as "download speed" instead of
/// bouncing wildly per chunk. Zero until a usable rate exists.
/// </summary>
public sealed class SpeedMeter
{
    private readonly Queue<(TimeSpan At, long Bytes)> _samples = new();
    private readonly TimeSpan _window;

    public SpeedMeter(TimeSpan window) => _window = window;
    public SpeedMeter() : this(TimeSpan.FromSeconds(3)) { }

    public double BytesPerSecond { get; private set; }

    public void Add(TimeSpan at, long bytesDone)
    {
        _samples.Enqueue((at, bytesDone));
        while (_samples.Count > 2 && at - _samples.Peek().At > _window) _samples.Dequeue();

        var first = _samples.Peek();
        var seconds = (at - first.At).TotalSeconds;
        // Counters that go backwards, such as after a restart, give zero rather than a negative
        // speed.
        BytesPerSecond = seconds > 0 ? Math.Max(0, bytesDone - first.Bytes) / seconds : 0;
    }

    /// <summary>"12.0 MB of 48.0 MB · 1.8 MB/s · 0:21 left" — omits speed/ETA when unknown.</summary>
    public string Describe(long done, long total)
    {
        var progress = $"{Size(done)} of {Size(total)}";
        if (BytesPerSecond <= 0) return progress;

        // Rounded up, so the display reads "0:01 left" rather than "0:00" while bytes remain.
        var eta = TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, total - done) / BytesPerSecond));
        // Hours appear only past one hour; e.g. 3725 s shows "1:02:05".
        var clock = eta.TotalHours >= 1 ? eta.ToString(@"h\:mm\:ss") : eta.ToString(@"m\:ss");
        return $"{progress} · {Size((long)BytesPerSecond)}/s · {clock} left";
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a '.'; e.g. 1572864 bytes gives "1.5 MB".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1073741824 => FormattableString.Invariant($"{bytes / 1073741824.0:0.00} GB"),
        >= 1048576 => FormattableString.Invariant($"{bytes / 1048576.0:0.0} MB"),
        >= 1024 => FormattableString.Invariant($"{bytes / 1024.0:0} KB"),
        _ => FormattableString.Invariant($"{bytes} B"),
    };
}
