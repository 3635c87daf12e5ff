/*
 * Table-driven checks of the rules beneath the jobs. They cover PathRules, LauncherConfig parsing
 * with its per-platform entries, and how LauncherSettings chooses an install folder inside a
 * picked folder. Only fixed strings and one temporary directory are used.
 */
using MuLauncher.Core;

namespace MuLauncher.Tests;

/// <summary>The rules the jobs rest on: portable paths, the launcher's config, the install folder.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Each case must be rejected: empty, absolute, backslash, empty segment, dot segment, climbing
    /// above the root, drive letter, wildcard and control characters, trailing dot or space, and
    /// reserved device names, even with an extension or inside a subfolder.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("data\\file")]
    [InlineData("data//file")]
    [InlineData("./file")]
    [InlineData("data/../../file")]
    [InlineData("C:/file")]
    [InlineData("what?.txt")]
    [InlineData("tab\there")]
    [InlineData("file.")]
    [InlineData("file ")]
    [InlineData("data/nul.txt")]
    [InlineData("COM1")]
    public void PathRulesRejectPathsThatAreNotPortableAndRelative(string path)
    {
        Assert.Throws<InvalidDataException>(() => PathRules.ValidateRelativePath(path));
        // Resolve rejects the same inputs as ValidateRelativePath.
        Assert.Throws<InvalidDataException>(() => PathRules.Resolve("/srv/game", path));
    }

    [Fact]
    public void PathRulesResolveUnderTheRoot()
    {
        PathRules.ValidateRelativePath("data/console.dat");
        // A trailing slash on the root makes no difference. The expected path goes through
        // GetFullPath so it matches the form on the current platform.
        Assert.Equal(Path.GetFullPath("/srv/game/data/level.dat"), PathRules.Resolve("/srv/game/", "data/level.dat"));
    }

    /// <summary>
    /// The cases are not JSON, no serverName, a blank serverName, an installFolder with a slash or
    /// "..", a null branding and a relative link URL.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{ "installFolder": "Realm" }""")]
    [InlineData("""{ "serverName": " ", "installFolder": "Realm" }""")]
    [InlineData("""{ "serverName": "Realm", "installFolder": "Games/Realm" }""")]
    [InlineData("""{ "serverName": "Realm", "installFolder": ".." }""")]
    [InlineData("""{ "serverName": "Realm", "installFolder": "Realm", "branding": null }""")]
    [InlineData("""{ "serverName": "Realm", "installFolder": "Realm", "links": [ { "label": "Site", "url": "/home" } ] }""")]
    public void LauncherConfigRejectsWrongOrIncompleteJson(string json) =>
        Assert.Throws<InvalidDataException>(() => LauncherConfig.Parse(json));

    [Fact]
    public void LauncherConfigChecksThePlatformEntry()
    {
        var config = LauncherConfig.Parse("""
            { "serverName": "Realm", "installFolder": "Realm", "platforms": {
                "linux": { "releaseUrl": "https://example.test/linux/", "executable": "bin/game", "preservePaths": ["game.ini"] },
                "windows": { "releaseUrl": "ftp://example.test/", "executable": "game.exe" },
                "macos": { "releaseUrl": "https://example.test/", "executable": "../game" } } }
            """);

        // Parsing succeeds, and each platform entry is checked only when asked for. The linux
        // entry is valid; windows is refused for its ftp URL and macos for its climbing executable
        // path; an unknown platform is PlatformNotSupportedException.
        Assert.Equal(["game.ini"], config.ToUpdateOptions("linux").PreservePaths);
        Assert.Throws<InvalidDataException>(() => config.ForPlatform("windows"));
        Assert.Throws<InvalidDataException>(() => config.ForPlatform("macos"));
        Assert.Throws<PlatformNotSupportedException>(() => config.ForPlatform("amiga"));
    }

    [Fact]
    public void APickedFolderThatHoldsForeignFilesGetsAFreeGameFolderInside()
    {
        var config = LauncherConfig.Parse("""{ "serverName": "Realm", "installFolder": "Realm" }""");
        var picked = Directory.CreateTempSubdirectory("mulauncher-pick-").FullName;
        try
        {
            // An empty picked folder is used as it is, with the trailing slash dropped.
            Assert.Equal(picked, LauncherSettings.InstallPathForPickedFolder(picked + "/", config));

            TestRelease.Write(Path.Combine(picked, "notes.txt"), "the user's");
            TestRelease.Write(Path.Combine(picked, "Realm", "other.txt"), "also the user's");
            // The picked folder holds a user file, and its "Realm" subfolder does too, so the next
            // free name, Realm-Launcher, is chosen.
            Assert.Equal(Path.Combine(picked, "Realm-Launcher"), LauncherSettings.InstallPathForPickedFolder(picked, config));

            // Once "Realm" holds a saved InstallState it counts as the launcher's own folder and
            // is chosen again.
            new InstallState("1", []).Save(Path.Combine(picked, "Realm"));
            Assert.Equal(Path.Combine(picked, "Realm"), LauncherSettings.InstallPathForPickedFolder(picked, config));
        }
        finally { Directory.Delete(picked, recursive: true); }
    }
}
