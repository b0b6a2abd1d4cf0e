using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Writes a single image as WebP with SkiaSharp's encoder, lossless or lossy as chosen by
/// options and keeping the alpha channel.
/// </summary>
public sealed class WebpEncoder : IImageEncoder
{
    public ImageFormat Format => ImageFormat.Webp;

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
                using var pixels = image.PeekPixels();
                if (pixels is null)
                    return false;

                // In lossless mode WebpQuality is ignored and 100 is passed.
                var encoderOptions = opts.WebpLossless
                    ? new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 100f)
                    : new SKWebpEncoderOptions(
                        SKWebpEncoderCompression.Lossy,
                        opts.WebpQuality);

                return pixels.Encode(stream, encoderOptions);
            });
    }
}
