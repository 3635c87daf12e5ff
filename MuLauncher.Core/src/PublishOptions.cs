namespace MuLauncher.Core;

/// <summary>How <see cref="ReleasePublisher.PublishAsync"/> treats the source and the existing release.</summary>
public sealed record PublishOptions
{
    /// <summary>Globs of files left out of the release.</summary>
    public IReadOnlyList<string> Exclude { get; init; } = Glob.DefaultExcludes;

    /// <summary>Replace a version that was already published with other files.</summary>
    public bool Force { get; init; }

    /// <summary>Hash objects that are already there instead of trusting their size.</summary>
    public bool VerifyExisting { get; init; }

    /// <summary>Count what would be written, and write nothing.</summary>
    public bool DryRun { get; init; }
}
