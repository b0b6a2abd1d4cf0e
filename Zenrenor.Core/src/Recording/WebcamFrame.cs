namespace Zenrenor.Core.Recording;

/// <summary>
/// One decoded webcam frame, held in memory only.
/// </summary>
public sealed record WebcamFrame
{
    /// <summary>Pixel width.</summary>
    public required int Width { get; init; }

    /// <summary>Pixel height.</summary>
    public required int Height { get; init; }

    /// <summary>
    /// Raw pixel bytes. This is the canonical pixel store — there is no second
    /// copy alongside it.
    /// </summary>
    public required byte[] Pixels { get; init; }
}
