using Zenrenor.Core.Geometry;
using SkiaSharp;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Keeps the WGC yellow capture border out of the images the screenshot path hands on.
///
/// Where it appears, the rim the API stamps around the captured surface is trimmed off every side
/// before anything else sees the frame. Frames without a border are passed through untouched.
/// </summary>
internal static class CaptureBorder
{
    /// <summary>
    /// The border's weight at the reference 96 DPI, in physical pixels.
    /// </summary>
    internal const int ThicknessAt96Dpi = 2;

    internal static int ThicknessFor(int dpi)
    {
        // A backend handed a 0 DPI - a headless desktop, a render path with no monitor behind
        // it - must not treat the frame as zero-sized and report the whole capture as empty.
        if (dpi <= 0) dpi = 96;
        // Rounds up so the whole rim is removed: at 144 DPI, 2 × 1.5 = 3; at 120 DPI, 2 × 1.25 =
        // 2.5 → 3. Never below 1.
        return Math.Max(1, (int)Math.Ceiling(ThicknessAt96Dpi * (dpi / 96.0)));
    }

    /// <summary>
    /// The part of a captured surface that is genuinely the capture, with WGC's border rim cut away
    /// - or an empty rect when the surface is nothing but rim.
    ///
    /// Pure on purpose: the trim is arithmetic, and arithmetic can be asserted without standing up
    /// a Direct3D device to do it.
    /// </summary>
    internal static PhysicalRect ContentArea(int surfaceWidth, int surfaceHeight, bool borderWasDrawn, int dpi)
    {
        if (surfaceWidth <= 0 || surfaceHeight <= 0) return default;
        if (!borderWasDrawn) return new PhysicalRect(0, 0, surfaceWidth, surfaceHeight);

        var border = ThicknessFor(dpi);
        var width = surfaceWidth - border * 2;
        var height = surfaceHeight - border * 2;
        // A 4×4 surface at 96 DPI leaves 0×0, so it returns empty rather than a negative size.
        return width <= 0 || height <= 0 ? default : new PhysicalRect(border, border, width, height);
    }

    /// <summary>
    /// Crops WGC's border rim out of a just-captured frame. Consumes its input: the border-free image
    /// is a new bitmap and the captured one is disposed.
    /// </summary>
    internal static SKBitmap? Trim(SKBitmap? captured, bool borderWasDrawn, int dpi)
    {
        if (captured is null) return null;
        // With no border the input is returned as-is, not copied, so the caller still owns the
        // same bitmap.
        if (!borderWasDrawn) return captured;

        var content = ContentArea(captured.Width, captured.Height, borderWasDrawn: true, dpi);
        // A frame that is all rim is disposed and reported as null, never as a zero-sized bitmap.
        if (content.IsEmpty)
        {
            captured.Dispose();
            return null;
        }

        return Crop(captured, content);
    }

    /// <summary>
    /// Copies <paramref name="area"/> out of <paramref name="source"/> into a fresh, tightly packed
    /// bitmap, consuming <paramref name="source"/>. Returns <c>null</c> when the area is empty or
    /// cannot be cut from the bitmap.
    /// </summary>
    /// <remarks>
    /// The copy is load-bearing: an <see cref="SKBitmap.ExtractSubset(SKBitmap, SKRectI)"/> result
    /// shares the source's pixel store, so without <c>Copy()</c> the returned frame would reference
    /// memory that is disposed a line later.
    /// </remarks>
    internal static SKBitmap? Crop(SKBitmap source, PhysicalRect area)
    {
        if (area.IsEmpty)
        {
            source.Dispose();
            return null;
        }

        // Clamping lets an area that overhangs the bitmap still yield the overlapping part.
        var trimmed = area.ClampTo(new PhysicalRect(0, 0, source.Width, source.Height));
        if (trimmed.IsEmpty)
        {
            source.Dispose();
            return null;
        }

        // Nothing to cut, so the source is handed back rather than copied and disposed.
        if (trimmed.X == 0 && trimmed.Y == 0 && trimmed.Width == source.Width && trimmed.Height == source.Height)
            return source;

        var target = new SKBitmap(new SKImageInfo(trimmed.Width, trimmed.Height, source.ColorType, source.AlphaType));
        if (!source.ExtractSubset(target, new SKRectI(trimmed.X, trimmed.Y, trimmed.X + trimmed.Width, trimmed.Y + trimmed.Height)))
        {
            target.Dispose();
            source.Dispose();
            return null;
        }

        // The subset shares the source's pixels; the copy must be taken before the source is
        // disposed below.
        var owned = target.Copy();
        target.Dispose();
        source.Dispose();
        return owned;
    }
}
