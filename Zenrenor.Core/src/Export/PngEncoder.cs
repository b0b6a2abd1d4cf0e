using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Writes a single image as PNG with SkiaSharp's encoder.
/// </summary>
/// <remarks>
/// The streaming form is used: it writes straight to the caller's stream rather than holding a
/// second full copy of the encoded image.
/// </remarks>
public sealed class PngEncoder : IImageEncoder
{
    public ImageFormat Format => ImageFormat.Png;

    public ExportResult Encode(
        IReadOnlyList<SKBitmap> images,
        Stream destination,
        ExportOptions options)
    {
        return EncoderSupport.Single(
            Format,
            images,
            destination,
            options,
            (image, stream, opts) =>
            {
                // A bitmap whose pixels cannot be read directly is reported as an encode failure
                // rather than an exception.
                using var pixels = image.PeekPixels();
                if (pixels is null)
                    return false;

                // All filters: the encoder picks the smallest per scanline.
                var encoderOptions = new SKPngEncoderOptions(
                    SKPngEncoderFilterFlags.AllFilters,
                    opts.PngCompressionLevel);

                return pixels.Encode(stream, encoderOptions);
            });
    }
}
