namespace MuLauncher.Core;

/// <summary>What an update has to do, and how much data it will move. Nothing is changed by building one.</summary>
public sealed record UpdatePlan(
    string TargetVersion,
    IReadOnlyList<ManifestFile> Downloads,
    IReadOnlyList<string> Deletes)
{
    /// <summary>Bytes that must be downloaded — repeated content is fetched once.</summary>
    public long DownloadBytes => Downloads.DistinctBy(f => f.Sha256).Sum(f => f.Size);

    /// <summary>
    /// An update with only deletions is still not up to date.
    /// </summary>
    public bool IsUpToDate => Downloads.Count == 0 && Deletes.Count == 0;
}
