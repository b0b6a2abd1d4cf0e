using SkiaSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Zenrenor.Core.Export;

/// <summary>
/// Writes one or more images as a PDF, one page per image.
/// </summary>
/// <remarks>
/// Each page is sized at <c>size_px * 72 / Dpi</c> points, so a page and the image on it have the
/// same aspect ratio. Every page uses the same <see cref="ExportOptions.Dpi"/>.
/// </remarks>
public sealed class PdfEncoder : IImageEncoder
{
    private const double PointsPerInch = 72.0;

    public ImageFormat Format => ImageFormat.Pdf;

    public ExportResult Encode(
        IReadOnlyList<SKBitmap> images,
        Stream destination,
        ExportOptions options)
    {
        // Shared validation runs before any PDF object is created, so a refused request writes
        // nothing.
        ExportResult? refused = EncoderSupport.Check(Format, images, destination, options);
        if (refused is not null)
            return refused;

        long produced;

        try
        {
            using var document = new PdfDocument();
            document.Info.Creator = "ScreenSnip";

            if (!string.IsNullOrWhiteSpace(options.PdfTitle))
                document.Info.Title = options.PdfTitle;

            // One pixel is 1/Dpi of an inch, and an inch is 72 points.
            var pointsPerPixel = PointsPerInch / options.Dpi;

            foreach (var image in images)
            {
                var widthPoints = image.Width * pointsPerPixel;
                var heightPoints = image.Height * pointsPerPixel;

                var page = document.AddPage();
                page.Width = XUnit.FromPoint(widthPoints);
                page.Height = XUnit.FromPoint(heightPoints);

                using var graphics = XGraphics.FromPdfPage(page);

                // PdfSharp takes images from streams, so each bitmap is round-tripped through a
                // lossless PNG.
                var source = PngStreamFor(image);
                using var picture = XImage.FromStream(source);
                // The image is stretched to the full page, which shares its aspect ratio, so
                // nothing is distorted or cropped.
                graphics.DrawImage(picture, 0, 0, widthPoints, heightPoints);
            }

            // The document is saved to memory first and then copied to the destination.
            using var assembled = new MemoryStream();
            // Building in memory means a failure while assembling leaves the destination
            // untouched; only the final copy writes to it.
            document.Save(assembled, false);

            // The byte count comes from the assembled document, not the destination, so it is
            // right whatever the destination's start position.
            produced = assembled.Length;
            assembled.Position = 0;
            assembled.CopyTo(destination);
            destination.Flush();
        }
        catch (IOException e)
        {
            return ExportResult.Fail(Format, ExportFailure.WriteFailed,
                "The PDF could not be written: " + e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
            return ExportResult.Fail(Format, ExportFailure.WriteFailed,
                "The PDF could not be written: " + e.Message);
        }
        catch (InvalidOperationException e)
        {
            // InvalidOperationException includes the one PngStreamFor throws when a page cannot be
            // encoded.
            return ExportResult.Fail(Format, ExportFailure.EncodeFailed,
                "The PDF could not be built: " + e.Message);
        }
        catch (NotSupportedException e)
        {
            return ExportResult.Fail(Format, ExportFailure.EncodeFailed,
                "The PDF could not be built: " + e.Message);
        }

        return ExportResult.Ok(Format, produced, null, images.Count);
    }

    // Each page image reaches PdfSharp as a PNG in its own memory stream.
    private static MemoryStream PngStreamFor(SKBitmap bitmap)
    {
        using var skImage = SKImage.FromBitmap(bitmap);
        // Quality 100 is the conventional value for PNG, which is lossless.
        using var data = skImage.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("A page image could not be encoded.");

        var stream = new MemoryStream();
        data.SaveTo(stream);
        stream.Position = 0;
        return stream;
    }
}
