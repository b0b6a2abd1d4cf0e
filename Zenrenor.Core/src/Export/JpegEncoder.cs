using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Writes a single image as JPEG with SkiaSharp's encoder.
/// </summary>
/// <remarks>
/// JPEG has no alpha channel, so the image is flattened onto
/// <see cref="ExportOptions.Matte"/> first.
///
/// At a quality of 80 or above chroma is kept at full resolution (<c>4:4:4</c>), which keeps fine
/// coloured detail that <c>4:2:0</c> smears; below that <c>4:2:0</c> subsampling is used.
/// </remarks>
public sealed class JpegEncoder : IImageEncoder
{
    public ImageFormat Format => ImageFormat.Jpeg;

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
                // JPEG has no alpha channel, so flatten onto the requested matte first.
                using var flattened = EncoderSupport.ToBitmap(
                    PixelBuffer.From(image, keepAlpha: false, opts.Matte));

                using var pixels = flattened.PeekPixels();
                if (pixels is null)
                    return false;

                // At exactly 80 chroma is kept at full resolution; at 79 it is subsampled 4:2:0.
                var downsample = opts.JpegQuality >= 80
                    ? SKJpegEncoderDownsample.Downsample444
                    : SKJpegEncoderDownsample.Downsample420;

                var encoderOptions = new SKJpegEncoderOptions(
                    opts.JpegQuality,
                    downsample,
                    SKJpegEncoderAlphaOption.Ignore);

                return pixels.Encode(stream, encoderOptions);
            });
    }
}
