namespace MuLauncher.Core;

/// <summary>A button that opens a page of the server's in the browser.</summary>
public sealed record LinkConfig
{
    public required string Label { get; init; }
    public required Uri Url { get; init; }
}
