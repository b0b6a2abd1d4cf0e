using System.Globalization;
using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Writes a single image as an SVG document holding the pixels as an embedded PNG data URI.
/// </summary>
/// <remarks>
/// A capture is raster, so the SVG is a wrapper that scales cleanly in browsers and design tools;
/// the picture inside is the lossless PNG, transparency included.
/// </remarks>
public sealed class SvgEncoder : IImageEncoder
{
    public ImageFormat Format => ImageFormat.Svg;

    public ExportResult Encode(IReadOnlyList<SKBitmap> images, Stream destination, ExportOptions options)
    {
        ExportResult? refusal = EncoderSupport.Check(Format, images, destination, options);
        if (refusal is not null)
            return refusal;

        SKBitmap image = images[0];
        byte[] png;
        using (var encoded = SKImage.FromBitmap(image)?.Encode(SKEncodedImageFormat.Png, 100))
        {
            if (encoded is null)
                return ExportResult.Fail(Format, ExportFailure.EncodeFailed, "The image could not be encoded for SVG.");
            png = encoded.ToArray();
        }

        string width = image.Width.ToString(CultureInfo.InvariantCulture);
        string height = image.Height.ToString(CultureInfo.InvariantCulture);

        long start = destination.Position;
        try
        {
            using var writer = new StreamWriter(destination, new System.Text.UTF8Encoding(false), 81920, leaveOpen: true);
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            writer.Write($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">\n");
            writer.Write($"  <image width=\"{width}\" height=\"{height}\" xlink:href=\"data:image/png;base64,");
            writer.Write(Convert.ToBase64String(png));
            writer.Write("\"/>\n</svg>\n");
            writer.Flush();
            destination.Flush();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ExportResult.Fail(Format, ExportFailure.WriteFailed, "The SVG could not be written: " + ex.Message);
        }

        return ExportResult.Ok(Format, destination.Position - start, null, 1);
    }
}
