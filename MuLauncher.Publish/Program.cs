/*
 * Turns command-line arguments into one of three release operations on an output folder and prints
 * their results. Main matches the whole argument array with list patterns: publish takes three
 * positionals plus trailing flags, which go to PublishAsync; rollback takes exactly two; prune
 * takes an integer count and only --dry-run flags. Anything else prints the usage text and exits
 * 2. The three expected exception kinds print their message and exit 1, and any other exception
 * propagates. PublishAsync folds the flags into a PublishOptions record and makes a single
 * ReleasePublisher call, passing Console.WriteLine as the line reporter.
 */
using MuLauncher.Core;

namespace MuLauncher.Publish;

/// <summary>
/// The operator's side of the launcher: publishes a game folder as a release, rolls back, prunes.
/// Only reads its arguments and calls <see cref="ReleasePublisher"/>.
/// </summary>
internal static class Program
{
    private const string Usage = """
        usage:
          publish <source> <output> <version> [--exclude GLOB]... [--force] [--dry-run] [--verify]
          rollback <output> <version>
          prune <output> <keep> [--dry-run]
        """;

    public static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args)
            {
                // The slice pattern also matches when nothing follows the version, leaving rest
                // empty.
                case ["publish", var source, var output, var version, .. var rest]:
                    return await PublishAsync(source, output, version, rest);
                case ["rollback", var output, var version]:
                    var manifest = await ReleasePublisher.RollbackAsync(output, version);
                    Console.WriteLine($"manifest.json now points at version {manifest.Version} ({manifest.Files.Count} files).");
                    return 0;
                // If keep is not an integer, or any trailing argument is not --dry-run, the guard
                // fails and the default usage branch runs. Repeats are accepted: "--dry-run
                // --dry-run" is still a dry run, because only rest.Length > 0 is tested.
                case ["prune", var output, var keep, .. var rest] when int.TryParse(keep, out var count)
                                                                     && rest.All(a => a == "--dry-run"):
                    var pruned = await ReleasePublisher.PruneAsync(output, count, dryRun: rest.Length > 0);
                    // Prints "none" rather than an empty join when no version was dropped.
                    Console.WriteLine($"Dropped versions: {(pruned.DroppedVersions.Count == 0 ? "none" : string.Join(", ", pruned.DroppedVersions))}");
                    Console.WriteLine($"Removed {pruned.RemovedFiles} files, {SpeedMeter.Size(pruned.FreedBytes)} freed{DryRunNote(rest.Length > 0)}");
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        // The refusals ReleasePublisher throws on purpose: the message says it all.
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException)
        {
            // Exit codes are 0 for success, 1 for a refusal and 2 for bad usage.
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
    }

    private static async Task<int> PublishAsync(string source, string output, string version, string[] rest)
    {
        // The list is seeded with the defaults, so --exclude adds to them and never replaces them.
        // For example, "--exclude logs" gives the defaults plus "logs".
        var exclude = new List<string>(Glob.DefaultExcludes);
        var options = new PublishOptions();
        for (int i = 0; i < rest.Length; i++)
        {
            switch (rest[i])
            {
                // The ++i consumes the pattern that follows the flag. A trailing --exclude with no
                // value fails the guard and falls to usage, exit 2.
                case "--exclude" when i + 1 < rest.Length: exclude.Add(rest[++i]); break;
                // Each with makes a new record copy, so flags accumulate across the loop in any
                // order.
                case "--force": options = options with { Force = true }; break;
                case "--dry-run": options = options with { DryRun = true }; break;
                case "--verify": options = options with { VerifyExisting = true }; break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }

        // The exclude list is attached once, after all flags are parsed.
        var result = await ReleasePublisher.PublishAsync(
            source, output, version, options with { Exclude = exclude }, Console.WriteLine);
        Console.WriteLine($"Version {result.Manifest.Version}: {result.Manifest.Files.Count} files, {SpeedMeter.Size(result.TotalBytes)}");
        Console.WriteLine($"New objects: {result.NewObjects} ({SpeedMeter.Size(result.NewBytes)}), reused: {result.ReusedObjects}{DryRunNote(options.DryRun)}");
        // The publisher sets WasCurrent when the same version with the same files is published
        // again. ReleasePublisherTests shows this on a repeat publish.
        if (result.WasCurrent)
            Console.WriteLine("This version with these files was already live.");
        return 0;
    }

    private static string DryRunNote(bool dryRun) => dryRun ? " (dry run: nothing written)" : "";
}
