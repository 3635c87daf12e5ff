/*
 * Builds a throwaway release setup: a temporary Root holding publish sources, the published Output
 * and an Install folder, with Output served over HTTP on loopback. ServeAsync accepts requests in
 * a loop and hands each one to AnswerAsync. AnswerAsync logs the path in Requests, waits while
 * HeldObject matches it, then returns the file under Output or a 404. Session builds a
 * LauncherSession from ConfigJson, which points at this server, and installs into Install.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MuLauncher.Core;

namespace MuLauncher.Tests;

/// <summary>
/// A release as the operator makes it: game folders published with ReleasePublisher, the output
/// served by a static HTTP server on a free loopback port, and an install folder beside it.
/// </summary>
public sealed class TestRelease : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestRelease()
    {
        // Url ends in '/', so relative object paths resolve under it, and the same string is the
        // listener prefix.
        Url = new Uri($"http://127.0.0.1:{FreePort()}/");
        _listener.Prefixes.Add(Url.AbsoluteUri);
        _listener.Start();
        // The serving loop runs for the object's whole lifetime; its task is discarded, and the
        // loop ends once Dispose closes the listener.
        _ = ServeAsync();
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("mulauncher-test-").FullName;
    public string Output => Path.Combine(Root, "release");
    public string Install => Path.Combine(Root, "install");
    public Uri Url { get; }

    /// <summary>Paths asked for, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>While set, a request for an object with this hash gets no answer.</summary>
    public string? HeldObject { get; set; }

    /// <summary>Publishes these files as a version; "game" gets the executable bit.</summary>
    public Task<PublishResult> PublishAsync(string version, params (string Path, string Content)[] files)
    {
        var source = Path.Combine(Root, "source-" + version);
        foreach (var (path, content) in files)
            Write(Path.Combine(source, path), content);
        // Only a top-level "game" is marked executable, which matches the executable path in
        // ConfigJson.
        if (File.Exists(Path.Combine(source, "game")))
            FileModes.MakeExecutable(Path.Combine(source, "game"));
        return ReleasePublisher.PublishAsync(source, Output, version);
    }

    public string ConfigJson(Uri? url = null) => $$"""
        { "serverName": "Test Realm", "installFolder": "TestRealm",
          "platforms": { "{{LauncherConfig.CurrentPlatform}}": { "releaseUrl": "{{url ?? Url}}",
            "executable": "game", "preservePaths": ["game.ini"] } } }
        """;

    public LauncherSession Session(Uri? url = null, Func<string, bool>? isGameRunning = null) =>
        new(LauncherConfig.Parse(ConfigJson(url)), LauncherConfig.CurrentPlatform, Install, new HttpClient(),
            isGameRunning);

    public string Installed(string path) => File.ReadAllText(Path.Combine(Install, path));

    public static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Binding to port 0 lets the system pick an unused port; the probe is then stopped so the
        // HttpListener can bind that port instead.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            // Each request gets its own task, so one held object does not hold up the others.
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var relative = context.Request.Url!.AbsolutePath.TrimStart('/');
        Requests.Enqueue(relative);
        var file = Path.Combine(Output, relative);
        try
        {
            // Matches by path suffix and polls every 20 ms; setting HeldObject to null releases
            // every waiting answer.
            while (HeldObject is { } held && relative.EndsWith(held))
                await Task.Delay(20);
            if (!File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var bytes = await File.ReadAllBytesAsync(file);
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
        }
        catch (HttpListenerException)
        {
            // The client gave up on a held request.
        }
        finally
        {
            try { context.Response.Close(); } catch (ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        // HeldObject is cleared before the listener closes, so held answers stop waiting; if Root
        // cannot be deleted with an IOException, it is left behind.
        HeldObject = null;
        _listener.Close();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
