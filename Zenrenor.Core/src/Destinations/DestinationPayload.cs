using SkiaSharp;

namespace Zenrenor.Core.Destinations;

/// <summary>
/// What a destination is given to send.
///
/// A destination receives one completed image — the capture as it stood when the person
/// pressed share — not the live edit state. Paths are used rather than pushing bytes through
/// every implementation, because a destination that wants bytes can open the file.
/// </summary>
public sealed record DestinationPayload
{
    /// <summary>The exported file the destination sends. It must already be rendered.</summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// The rendered image itself, for destinations that place pixels rather than files.
    ///
    /// The caller owns this bitmap and keeps it alive for the whole send. A destination
    /// copies out of it; it never disposes it.
    /// </summary>
    public SKBitmap? Bitmap { get; init; }

    /// <summary>
    /// Used by WordDestination as the document title and step heading; when null the file name
    /// stands in.
    /// </summary>
    public string? Title { get; init; }

    public string? Description { get; init; }

    /// <summary>Whether a mail client should carry the text in its message body as well as
    /// naming it in the subject.</summary>
    public bool EmailPlaceInMessageText { get; init; }
}
