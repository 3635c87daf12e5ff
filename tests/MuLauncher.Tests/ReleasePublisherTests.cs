/*
 * Runs ReleasePublisher's publish, rollback and prune against an output folder under the
 * TestRelease root, then reads the results back from disk. Objects are stored at objects/<first
 * two chars>/<sha>, and each version's list is stored as manifests/<version>.json. Live re-reads
 * manifest.json to tell which version is currently served.
 */
using MuLauncher.Core;

namespace MuLauncher.Tests;

/// <summary>The operator's release jobs: publish, roll back, prune, each with its refusal.</summary>
public sealed class ReleasePublisherTests : IDisposable
{
    private readonly TestRelease _release = new();

    public void Dispose() => _release.Dispose();

    private string Live => Manifest.Parse(File.ReadAllText(Path.Combine(_release.Output, "manifest.json"))).Version;

    [Fact]
    public async Task PublishWritesTheReleaseAndRefusesToChangeAPublishedVersion()
    {
        var source = Path.Combine(_release.Root, "game");
        TestRelease.Write(Path.Combine(source, "game"), "v1");
        TestRelease.Write(Path.Combine(source, "copy"), "v1");
        TestRelease.Write(Path.Combine(source, ".DS_Store"), "finder");
        TestRelease.Write(Path.Combine(source, "logs/today.log"), "noise");
        // "logs" is added to the default excludes. The result lists only copy and game, so
        // .DS_Store and logs/today.log are expected to stay out.
        var options = new PublishOptions { Exclude = [.. Glob.DefaultExcludes, "logs"] };

        var dry = await ReleasePublisher.PublishAsync(source, _release.Output, "1", options with { DryRun = true });
        // "game" and "copy" share the content "v1", so there is one new object. The dry run
        // creates no output folder.
        Assert.Equal(1, dry.NewObjects);
        Assert.False(Directory.Exists(_release.Output));

        var result = await ReleasePublisher.PublishAsync(source, _release.Output, "1", options);
        Assert.Equal(["copy", "game"], result.Manifest.Files.Select(f => f.Path));
        // One new object of 2 bytes, the text "v1", and nothing reused: the two files share a
        // single object.
        Assert.Equal((1, 2L, 0), (result.NewObjects, result.NewBytes, result.ReusedObjects));
        var sha = result.Manifest.Files[0].Sha256;
        Assert.Equal("v1", File.ReadAllText(Path.Combine(_release.Output, "objects", sha[..2], sha)));
        Assert.True(File.Exists(Path.Combine(_release.Output, "manifests", "1.json")));
        Assert.Equal("1", Live);

        // The same files under the same version give WasCurrent, with the one object counted as
        // reused.
        var again = await ReleasePublisher.PublishAsync(source, _release.Output, "1", options with { VerifyExisting = true });
        Assert.True(again.WasCurrent);
        Assert.Equal(1, again.ReusedObjects);

        File.WriteAllText(Path.Combine(source, "game"), "v2");
        // Changing the content under an already published version is refused unless Force is set.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReleasePublisher.PublishAsync(source, _release.Output, "1", options));
        await ReleasePublisher.PublishAsync(source, _release.Output, "1", options with { Force = true });
        // An output folder inside the source folder is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => ReleasePublisher.PublishAsync(source, Path.Combine(source, "out"), "2"));
    }

    [Fact]
    public async Task RollbackPointsAtAnEarlierVersionWhoseObjectsAllExist()
    {
        await _release.PublishAsync("1", ("game", "v1"));
        var v2 = await _release.PublishAsync("2", ("game", "v2"));

        var manifest = await ReleasePublisher.RollbackAsync(_release.Output, "1");

        Assert.Equal("1", manifest.Version);
        Assert.Equal("1", Live);
        // An unknown version is FileNotFoundException. A version whose object has been deleted is
        // InvalidOperationException, and the live version stays at 1.
        await Assert.ThrowsAsync<FileNotFoundException>(() => ReleasePublisher.RollbackAsync(_release.Output, "9"));
        var sha = v2.Manifest.Files[0].Sha256;
        File.Delete(Path.Combine(_release.Output, "objects", sha[..2], sha));
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReleasePublisher.RollbackAsync(_release.Output, "2"));
        Assert.Equal("1", Live);
    }

    [Fact]
    public async Task PruneKeepsTheNewestAndTheLiveVersionAndRefusesToKeepNone()
    {
        await _release.PublishAsync("1", ("game", "v1"));
        var v2 = await _release.PublishAsync("2", ("game", "v2"));
        await _release.PublishAsync("3", ("game", "v3"));
        await ReleasePublisher.RollbackAsync(_release.Output, "1");

        // Versions 3 (newest) and 1 (live after the rollback) are kept, so only 2 is dropped. Its
        // one 2-byte object goes, along with its now-empty prefix folder.
        var pruned = await ReleasePublisher.PruneAsync(_release.Output, keep: 1);

        Assert.Equal(["2"], pruned.DroppedVersions);
        Assert.Equal((1, 2L), (pruned.RemovedFiles, pruned.FreedBytes));
        var sha = v2.Manifest.Files[0].Sha256;
        Assert.False(Directory.Exists(Path.Combine(_release.Output, "objects", sha[..2])));
        await ReleasePublisher.RollbackAsync(_release.Output, "3");
        await Assert.ThrowsAsync<FileNotFoundException>(() => ReleasePublisher.RollbackAsync(_release.Output, "2"));
        // Keeping zero versions is out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ReleasePublisher.PruneAsync(_release.Output, keep: 0));
    }
}
