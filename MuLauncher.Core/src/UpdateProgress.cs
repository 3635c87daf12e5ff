namespace MuLauncher.Core;

/// <summary>How much of the plan is done.</summary>
public sealed record UpdateProgress(long BytesDone, long BytesTotal, int FilesDone, int FilesTotal);
