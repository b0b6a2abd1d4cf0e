namespace Zenrenor.Core.Library;

/// <summary>
/// What the library writes into a capture file's own XMP packet: tags, flag, favourite and
/// collections, so they travel with the file.
/// </summary>
public sealed record CaptureFileMetadata
{
    public static readonly CaptureFileMetadata Empty = new();

    public IReadOnlyList<string> Tags { get; init; } = [];

    public ColourFlag Flag { get; init; }

    public bool Favourite { get; init; }

    public IReadOnlyList<string> Collections { get; init; } = [];

    /// <summary>True when there is nothing to write.</summary>
    public bool IsEmpty => Tags.Count == 0 && Flag == ColourFlag.None && !Favourite && Collections.Count == 0;
}
