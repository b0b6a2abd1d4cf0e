using SkiaSharp;

namespace Zenrenor.Core.Redaction;

/// <summary>
/// Destroys identified regions in pixels the recipient can see.
///
/// This is deliberately a renderer, not a text editor: it works on the rasterised image, so
/// the destroyed content is overwritten in the pixels themselves.
/// </summary>
public static class RedactionRenderer
{
    /// <summary>
    /// Destroys every region in place, averaging each fill's colour from the pixels it replaces
    /// only when <see cref="RedactionStyle.Pixelate"/> is in use.
    /// </summary>
    /// <param name="target">Bitmap to alter. This is the image exported to the recipient.</param>
    /// <param name="regions">Regions in <paramref name="target"/>'s pixel coordinates.</param>
    /// <param name="options">Styling options. <see cref="RedactionOptions.Default"/> if omitted.</param>
    /// <returns>The number of regions that were drawn.</returns>
    public static int Destroy(
        SKBitmap target,
        IReadOnlyList<SKRectI> regions,
        RedactionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(regions);

        // With no regions the method returns before a canvas is created, so the bitmap is left
        // untouched.
        if (regions.Count == 0)
        {
            return 0;
        }

        var resolved = options ?? RedactionOptions.Default;
        var bounds = new SKRectI(0, 0, target.Width, target.Height);
        var drawn = 0;

        using var canvas = new SKCanvas(target);

        foreach (var raw in regions)
        {
            // Padding is applied before clamping, so a region on the image edge still grows into
            // the image on its other sides.
            var padded = Pad(raw, resolved.Padding);
            if (!padded.IntersectsWith(bounds))
            {
                continue;
            }

            // Clamp after padding, so sampling and drawing stay inside the image.
            padded.Intersect(bounds);
            // Even after intersecting, an edge-touching rectangle can be left with zero width or
            // height; such regions are skipped and not counted as drawn.
            if (padded.Width <= 0 || padded.Height <= 0)
            {
                continue;
            }

            if (resolved.Style == RedactionStyle.Pixelate)
            {
                // Pixelate samples from the same bitmap the canvas draws into; each block is
                // averaged before it is drawn, so it reads original pixels, while earlier regions
                // that overlap have already been overwritten.
                Pixelate(canvas, target, padded, resolved.PixelateBlock);
            }
            else
            {
                Fill(canvas, padded, resolved.BlockColour);
            }

            drawn++;
        }

        // The canvas is flushed before it is disposed, so every draw has reached the bitmap when
        // the count is returned.
        canvas.Flush();
        return drawn;
    }

    /// <summary>
    /// Destroys a single region. A thin wrapper over <see cref="Destroy(SKBitmap, IReadOnlyList{SKRectI}, RedactionOptions?)"/>,
    /// kept so a caller working one identifier at a time does not need to build a list.
    /// </summary>
    public static bool Destroy(SKBitmap target, SKRectI region, RedactionOptions? options = null) =>
        Destroy(target, new[] { region }, options) > 0;

    private static void Fill(SKCanvas canvas, SKRectI region, SKColor colour)
    {
        using var paint = new SKPaint
        {
            Color = colour.WithAlpha(0xFF),
            Style = SKPaintStyle.Fill,
            // Source, not SrcOver: the replacement pixels are exactly the block colour.
            BlendMode = SKBlendMode.Src,
            IsAntialias = false
        };

        canvas.DrawRect(region, paint);
    }

    private static void Pixelate(SKCanvas canvas, SKBitmap source, SKRectI region, int block)
    {
        // Blocks are at least 2 pixels; a block size of 1 or less would copy each pixel unchanged
        // and hide nothing.
        var step = Math.Max(2, block);

        using var paint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            BlendMode = SKBlendMode.Src,
            IsAntialias = false
        };

        for (var top = region.Top; top < region.Bottom; top += step)
        {
            for (var left = region.Left; left < region.Right; left += step)
            {
                // Edge blocks are trimmed to the region, so a 10-pixel-wide region with step 4
                // gives blocks 4, 4 and 2 wide.
                var width = Math.Min(step, region.Right - left);
                var height = Math.Min(step, region.Bottom - top);

                paint.Color = AverageColour(source, left, top, width, height);
                canvas.DrawRect(SKRectI.Create(left, top, width, height), paint);
            }
        }
    }

    /// <summary>Mean colour of a block, sampled from the original image before it is overwritten.</summary>
    private static SKColor AverageColour(SKBitmap source, int x, int y, int width, int height)
    {
        // Long totals avoid overflow when a large block's channel values are summed.
        long red = 0, green = 0, blue = 0;
        var samples = 0;

        for (var row = y; row < y + height; row++)
        {
            for (var column = x; column < x + width; column++)
            {
                // Alpha is not sampled; the averaged colour is always opaque.
                var pixel = source.GetPixel(column, row);
                red += pixel.Red;
                green += pixel.Green;
                blue += pixel.Blue;
                samples++;
            }
        }

        if (samples == 0)
        {
            return SKColors.Black;
        }

        return new SKColor(
            (byte)(red / samples),
            (byte)(green / samples),
            (byte)(blue / samples),
            0xFF);
    }

    private static SKRectI Pad(SKRectI region, int padding)
    {
        // A zero or negative padding leaves the region as it is and never shrinks it.
        if (padding <= 0)
        {
            return region;
        }

        return new SKRectI(
            region.Left - padding,
            region.Top - padding,
            region.Right + padding,
            region.Bottom + padding);
    }
}
