using SkiaSharp;

namespace Zenrenor.Core.Rendering;

/// <summary>
/// Pixel helpers that return a new bitmap and leave the source unchanged.
/// </summary>
public static class ImageEffects
{
    private static SKBitmap Create(int width, int height) =>
        new(new SKImageInfo(Math.Max(1, width), Math.Max(1, height), SKColorType.Rgba8888, SKAlphaType.Premul));

    public static SKBitmap Copy(SKBitmap source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var copy = Create(source.Width, source.Height);
        using var canvas = new SKCanvas(copy);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
        canvas.DrawBitmap(source, 0, 0, paint);
        canvas.Flush();
        return copy;
    }

    /// <summary>The pixels of <paramref name="region"/>; any part outside the source is transparent.</summary>
    public static SKBitmap CropRegion(SKBitmap source, SKRectI region)
    {
        ArgumentNullException.ThrowIfNull(source);
        var crop = Create(region.Width, region.Height);
        using var canvas = new SKCanvas(crop);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
        canvas.DrawBitmap(source, -region.Left, -region.Top, paint);
        canvas.Flush();
        return crop;
    }

    /// <summary>A Gaussian blur of the given radius in pixels. Edge pixels are repeated outward, so
    /// the borders do not fade to transparent.</summary>
    public static SKBitmap Blur(SKBitmap source, float radius)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (radius <= 0f) return Copy(source);
        float sigma = SigmaFor(radius);
        var blurred = Create(source.Width, source.Height);
        using var canvas = new SKCanvas(blurred);
        canvas.Clear(SKColors.Transparent);
        using var filter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp);
        using var paint = new SKPaint { ImageFilter = filter, BlendMode = SKBlendMode.Src };
        canvas.DrawBitmap(source, 0, 0, paint);
        canvas.Flush();
        return blurred;
    }

    /// <summary>Averages square cells of <paramref name="cell"/> pixels and paints each as one block.</summary>
    public static SKBitmap Pixelate(SKBitmap source, float cell)
    {
        ArgumentNullException.ThrowIfNull(source);
        int size = Math.Max(1, (int)MathF.Round(cell));
        if (size == 1) return Copy(source);
        int columns = (source.Width + size - 1) / size;
        int rows = (source.Height + size - 1) / size;
        using var small = Create(columns, rows);
        using (var canvas = new SKCanvas(small))
        using (var averaging = new SKPaint { FilterQuality = SKFilterQuality.Medium, BlendMode = SKBlendMode.Src })
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(source, SKRect.Create(columns, rows), averaging);
            canvas.Flush();
        }

        var result = Create(source.Width, source.Height);
        using (var canvas = new SKCanvas(result))
        using (var blocks = new SKPaint { FilterQuality = SKFilterQuality.None, IsAntialias = false, BlendMode = SKBlendMode.Src })
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(small, SKRect.Create(source.Width, source.Height), blocks);
            canvas.Flush();
        }
        return result;
    }

    /// <summary>The Gaussian sigma Skia pairs with a blur radius.</summary>
    internal static float SigmaFor(float radius) => radius > 0f ? 0.57735f * radius + 0.5f : 0f;
}
