using SkiaSharp;
using Zenrenor.Core.Captures;

namespace Zenrenor.Core.Documents;

/// <summary>What an object needs to know while it draws.
///
/// An object's geometry is defined in document space; <see cref="Scale"/> and the
/// origin map it onto device pixels, and <see cref="Backdrop"/> is the bitmap that
/// objects which read the capture sample from.</summary>
public sealed class RenderContext
{
    /// <summary>
    /// This shared instance has no backdrop, so objects that read the capture draw nothing with it.
    /// </summary>
    public static readonly RenderContext None = new();

    /// <summary>The working bitmap that objects reading the capture sample from, or
    /// <see langword="null"/> when there is none — with nothing underneath, such an
    /// object draws nothing.</summary>
    public SKBitmap? Backdrop { get; init; }

    public SKSize DocumentSize { get; init; }

    /// <summary>The document's own metadata.</summary>
    public CaptureMetadata Metadata { get; init; }

    public bool IsExport { get; init; }

    /// <summary>Whether aids meant only for editing are drawn.</summary>
    public bool ShowEditingAids { get; init; }

    public float Scale { get; init; } = 1f;

    public float OriginX { get; init; }

    public float OriginY { get; init; }

    // -- mapping -----------------------------------------------------------

    /// <summary>Document → device for axis-aligned rectangles: the left and top edges
    /// are floored and the right and bottom edges ceiled, so the device rectangle
    /// always covers the whole of the document rectangle.</summary>
    public SKRectI ToDevice(SKRect documentRect)
    {
        // Worked example at Scale 2 and origin 0: a Left of 1.3 floors 2.6 to 2, and a Right of
        // 3.2 ceils 6.4 to 7. The device rectangle may be up to one pixel larger on each side.
        int left = (int)MathF.Floor(documentRect.Left * Scale + OriginX);
        int top = (int)MathF.Floor(documentRect.Top * Scale + OriginY);
        int right = (int)MathF.Ceiling(documentRect.Right * Scale + OriginX);
        int bottom = (int)MathF.Ceiling(documentRect.Bottom * Scale + OriginY);
        return new SKRectI(left, top, right, bottom);
    }

    /// <remarks>Clamped rather than reported out of bounds, because both
    /// consumers want something drawable and they want the same something — an effect
    /// samples the clamped rectangle, and refuses outright if nothing in the backdrop survives
    /// the clamp.</remarks>
    public SKRectI ClampedDevice(SKRect documentRect)
    {
        if (Backdrop is null) return SKRectI.Empty;

        // The result is clipped to the backdrop's pixel bounds, so CropRegion and GetPixel calls
        // on it stay inside the bitmap.
        SKRectI device = SKRectI.Intersect(
            ToDevice(documentRect), new SKRectI(0, 0, Backdrop.Width, Backdrop.Height));
        // Any empty intersection becomes SKRectI.Empty, so callers only need to check width and
        // height.
        return device.Width > 0 && device.Height > 0 ? device : SKRectI.Empty;
    }
}
