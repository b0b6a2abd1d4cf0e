using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Detached, tightly-packed RGBA pixels in a chosen alpha convention.
/// </summary>
/// <remarks>
/// This is the encoder family's internal working format, and deliberately not part of the public
/// contract so the convention can change without breaking a caller.
/// </remarks>
internal readonly struct PixelBuffer
{
    private PixelBuffer(int width, int height, byte[] rgba)
    {
        Width = width;
        Height = height;
        Rgba = rgba;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>RGBA, R first, 4 bytes per pixel, row-major, no padding.</summary>
    public byte[] Rgba { get; }

    /// <summary>Bytes per row. Always <c>4 * Width</c>.</summary>
    public int Stride => Width * 4;

    /// <summary>
    /// Copies <paramref name="source"/> into a buffer in the requested convention.
    /// </summary>
    /// <remarks>
    /// With <paramref name="keepAlpha"/> the pixels are converted to straight (unpremultiplied)
    /// alpha with SkiaSharp's own routine rather than hand-rolled. Without it the image is drawn
    /// over <paramref name="matte"/> and every alpha byte is set to 255.
    /// </remarks>
    public static PixelBuffer From(SKBitmap source, bool keepAlpha, SKColor matte)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Kept alpha is converted to straight alpha without any matte being applied.
        if (keepAlpha)
            return new PixelBuffer(source.Width, source.Height, ToStraightRgba(source));

        // Flattening is done by SkiaSharp rather than by hand, so anti-aliased edges are blended
        // with the same rounding the renderer uses.
        using var flattened = new SKBitmap(new SKImageInfo(
            source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Premul));

        using (var canvas = new SKCanvas(flattened))
        {
            // The matte is cleared first so transparent areas take its colour once the source is
            // drawn over it.
            canvas.Clear(matte);
            canvas.DrawBitmap(source, 0, 0);
        }

        var rgba = ToStraightRgba(flattened);

        // Every alpha byte is 255, so the straight/premultiplied distinction no longer matters and
        // an encoder that honours the alpha channel regardless of AlphaType sees what it expects.
        for (var i = 3; i < rgba.Length; i += 4)
            rgba[i] = 255;

        return new PixelBuffer(source.Width, source.Height, rgba);
    }

    private static byte[] ToStraightRgba(SKBitmap source)
    {
        var target = new SKImageInfo(
            source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);

        using var converted = new SKBitmap(target);

        using (var dst = converted.PeekPixels()
                  ?? throw new InvalidOperationException("Could not address the conversion buffer."))
        using (var src = source.PeekPixels()
                  ?? throw new InvalidOperationException("The bitmap's pixels are not directly readable."))
        {
            // ReadPixels performs the conversion into the straight RGBA layout that dst describes.
            if (!src.ReadPixels(dst))
                throw new InvalidOperationException("The bitmap could not be converted to RGBA.");

            if (dst.RowBytes != target.Width * 4L)
            {
                // Refuse rather than hand back padded rows; the encoders assume Width*4.
                throw new InvalidOperationException(
                    $"Unexpected row padding: {dst.RowBytes} bytes for {target.Width} pixels.");
            }

            // The returned bytes come from converted, which is disposed on return, so callers
            // depend on Bytes being a separate array.
            return converted.Bytes;
        }
    }

    /// <summary>True if any pixel is not fully opaque.</summary>
    public bool HasTransparency()
    {
        // Starts at offset 3, the alpha byte of the first pixel, and steps one pixel at a time.
        for (var i = 3; i < Rgba.Length; i += 4)
        {
            if (Rgba[i] != 255)
                return true;
        }

        return false;
    }
}
