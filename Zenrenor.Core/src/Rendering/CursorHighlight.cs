using System;
using SkiaSharp;

namespace Zenrenor.Core.Rendering;

/// <summary>
/// The ring that makes an otherwise invisible pointer findable in an exported
/// still. The pointer itself is not repainted; the ring only marks the position
/// it was captured at.
/// </summary>
public static class CursorHighlight
{
    private const float RingFraction = 0.36f;

    /// <summary>
    /// Draws onto a finished shot. Returns false when nothing was drawn — a
    /// non-positive radius, a fully transparent colour, or a ring falling wholly
    /// outside what the shot covers.
    /// </summary>
    public static bool Draw(SKBitmap target, SKPoint centre, float radius, SKColor colour)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (radius <= 0f || colour.Alpha == 0)
        {
            return false;
        }

        // Tests the ring's bounding square against the bitmap; a corner case can pass and draw
        // nothing visible, but never the reverse.
        if (centre.X + radius < 0 || centre.Y + radius < 0 ||
            centre.X - radius > target.Width || centre.Y - radius > target.Height)
        {
            return false;
        }

        // For radius 10 the stroke is 3.6, so the circle drawn has radius 8.2 and a blur sigma of
        // 1.2; under about 5.6 the 2px minimum takes over.
        var stroke = MathF.Max(2f, radius * RingFraction);
        using var canvas = new SKCanvas(target);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = stroke,
            Color = colour,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, stroke / 3f),
        };
        // The ring runs along the centre of the stroke, so the circle handed to
        // it is inset by half the stroke to keep the ring's outer edge at the
        // requested radius.
        canvas.DrawCircle(centre.X, centre.Y, radius - stroke / 2f, paint);
        // Flushed before returning because the canvas is disposed here and the caller reads the
        // bitmap directly.
        canvas.Flush();
        return true;
    }
}
