using System.IO;
using SkiaSharp;
using Zenrenor.Core.Templates;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Zenrenor.Core.Documents.Guide;

/// <summary>
/// Writes the filled steps of a "guide" template as a PDF — one page per step, on US Letter, with
/// PdfSharp's XGraphics drawing the heading, the slot image (decoded via SkiaSharp and embedded as
/// PNG, scaled to fit the page), and the caption. The guide's title sits above the first step.
/// </summary>
public static class GuidePdfWriter
{
    private const double PointsPerInch = 72d;
    private const double PageWidthPoints = 8.5 * PointsPerInch;  // US Letter, portrait
    private const double PageHeightPoints = 11 * PointsPerInch;
    private const double Margin = 48d;
    private const double HeadingSize = 16d;
    private const double CaptionSize = 11d;
    private const double TitleSize = 10d;

    // Leading is a fixed multiple of the font size.
    private const double LineSpacing = 1.35;

    /// <summary>
    /// Writes <paramref name="template"/>'s filled slots to <paramref name="outputPdfPath"/>, one
    /// page per slot on a US Letter page, decoding each slot's image via SkiaSharp and embedding it
    /// as PNG, scaled down to fit (never up).
    /// </summary>
    /// <param name="template">The guide to write.</param>
    /// <param name="outputPdfPath">Where to write the PDF.</param>
    /// <returns>
    /// <see cref="GuideExportResult.Ok"/> with <paramref name="outputPdfPath"/> as the output
    /// path, or a failure result — never throws for an expected failure.
    /// </returns>
    public static GuideExportResult Write(CaptureTemplate template, string outputPdfPath)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPdfPath);

        var filled = template.Slots.Where(s => s.IsFilled).ToList();
        if (filled.Count == 0)
        {
            return GuideExportResult.Fail(GuideExportFailure.Empty, "There are no filled steps to write.");
        }

        // Fonts must be registered with PdfSharp before any XFont is constructed below.
        GuideFontResolver.EnsureRegistered();

        try
        {
            using var document = new PdfDocument();
            document.Info.Creator = "ScreenSnip";
            if (!string.IsNullOrWhiteSpace(template.Title))
            {
                document.Info.Title = template.Title;
            }

            var captionFont = new XFont("Open Sans", CaptionSize, XFontStyleEx.Regular);
            var captionBoldFont = new XFont("Open Sans", CaptionSize, XFontStyleEx.Bold);
            var headingFont = new XFont("Open Sans", HeadingSize, XFontStyleEx.Bold);
            var titleFont = new XFont("Open Sans", TitleSize, XFontStyleEx.Regular);

            int stepNumber = 0;
            foreach (var slot in filled)
            {
                // Each step is checked here, but the document is only saved at the end, so a
                // missing image leaves no PDF on disk.
                if (!File.Exists(slot.ImagePath))
                {
                    return GuideExportResult.Fail(
                        GuideExportFailure.MissingImage,
                        $"Step {stepNumber + 1}'s image no longer exists: {slot.ImagePath}");
                }

                stepNumber++;
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(PageWidthPoints);
                page.Height = XUnit.FromPoint(PageHeightPoints);

                using var graphics = XGraphics.FromPdfPage(page);

                double cursorY = Margin;

                // The title is drawn only on the first page, above step 1's heading.
                if (!string.IsNullOrWhiteSpace(template.Title) && stepNumber == 1)
                {
                    graphics.DrawString(
                        template.Title!,
                        titleFont,
                        XBrushes.Gray,
                        Margin,
                        cursorY);
                    cursorY += TitleSize * LineSpacing;
                }

                var heading = string.IsNullOrWhiteSpace(slot.Heading) ? $"Step {stepNumber}" : slot.Heading!;
                graphics.DrawString(
                    $"Step {stepNumber}: {heading}",
                    headingFont,
                    XBrushes.Black,
                    Margin,
                    cursorY + HeadingSize);
                cursorY += HeadingSize * LineSpacing + 12;

                using var sk = SKBitmap.Decode(slot.ImagePath!);
                if (sk is null)
                {
                    return GuideExportResult.Fail(
                        GuideExportFailure.MissingImage,
                        $"Step {stepNumber}'s image could not be decoded: {slot.ImagePath}");
                }

                const double maxImageWidth = PageWidthPoints - 2 * Margin;
                // Example: with a title, cursorY = 48 + 13.5 + 33.6 = 95.1, so the image may be at
                // most 792 − 48 − 95.1 − 90 = 558.9 points tall.
                var maxImageHeight = PageHeightPoints - Margin - cursorY - 90; // room for the caption below
                // Fits within both limits while keeping the aspect ratio; e.g. a 1920×1080 capture
                // gets min(516/1920, …) ≈ 0.269, giving 516×290 points.
                var scale = Math.Min(maxImageWidth / sk.Width, maxImageHeight / sk.Height);
                scale = Math.Min(scale, 1.0); // never scale up past the source pixel size

                var imageWidth = sk.Width * scale;
                var imageHeight = sk.Height * scale;
                // Centers a narrower image horizontally between the margins.
                var imageX = Margin + (maxImageWidth - imageWidth) / 2;

                using var pngStream = PngStreamFor(sk);
                using var xImage = XImage.FromStream(pngStream);
                graphics.DrawImage(xImage, imageX, cursorY, imageWidth, imageHeight);
                // A heading-size gap separates the image from the caption.
                cursorY += imageHeight + HeadingSize;

                if (!string.IsNullOrWhiteSpace(slot.Caption))
                {
                    // The caption is not paginated; a long one can run past the bottom margin,
                    // which leaves only the 90-point reserve.
                    DrawRichText(graphics, slot.Caption!, captionFont, captionBoldFont, Margin, cursorY, maxWidth: maxImageWidth);
                }
            }

            document.Save(outputPdfPath);

            return GuideExportResult.Ok(outputPdfPath, stepNumber);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return GuideExportResult.Fail(GuideExportFailure.WriteFailed, $"The PDF could not be written: {ex.Message}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            return GuideExportResult.Fail(GuideExportFailure.EncodeFailed, $"The PDF could not be built: {ex.Message}");
        }
    }

    /// <summary>
    /// Draws <paramref name="caption"/> as a wrapped paragraph of runs — bold runs drawn in
    /// <paramref name="bold"/>, everything else in <paramref name="regular"/> — wrapping at word
    /// boundaries against <paramref name="maxWidth"/>. Adjacent words within a line join with a
    /// single space.
    /// </summary>
    private static void DrawRichText(XGraphics graphics, string caption, XFont regular, XFont bold, double x, double y, double maxWidth)
    {
        var lineHeight = CaptionSize * LineSpacing;

        var runs = RichText.Parse(caption);
        // Runs split on single spaces only, so original spacing is dropped and every word is
        // rejoined with exactly one space.
        var words = runs.SelectMany(run => run.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => (word, run.Bold))).ToList();

        var spaceWidth = graphics.MeasureString(" ", regular).Width;
        double cursorX = x, cursorY = y;
        bool lineHasWord = false;

        // Consecutive words of the same weight on one line are drawn with a single DrawString
        // call; a new call starts at each line break or change of weight.
        var buffer = new System.Text.StringBuilder();
        double bufferX = x;
        bool bufferIsBold = false;
        bool bufferHasContent = false;

        // Draws the pending buffer at its start x on the current line, then empties it, so no run
        // is drawn twice.
        void Flush()
        {
            if (!bufferHasContent)
            {
                return;
            }

            graphics.DrawString(
                buffer.ToString(),
                bufferIsBold ? bold : regular,
                XBrushes.Black,
                bufferX,
                cursorY + CaptionSize);
            buffer.Clear();
            bufferHasContent = false;
        }

        foreach (var (word, isBold) in words)
        {
            var font = isBold ? bold : regular;
            var wordWidth = graphics.MeasureString(word, font).Width;
            var joinsCurrentLine = lineHasWord;
            var advance = wordWidth + (joinsCurrentLine ? spaceWidth : 0);

            // A word that alone is wider than maxWidth still goes on an empty line, because the
            // wrap only happens once the line has a word.
            if (lineHasWord && cursorX + advance > x + maxWidth)
            {
                Flush();
                cursorX = x;
                cursorY += lineHeight;
                lineHasWord = false;
                joinsCurrentLine = false;
                advance = wordWidth;
            }

            var startsNewRun = !bufferHasContent || isBold != bufferIsBold;
            if (startsNewRun)
            {
                Flush();
                // A run that joins the line starts one space-width to the right, so the gap before
                // it is left blank instead of being drawn in the new weight.
                bufferX = cursorX + (joinsCurrentLine ? spaceWidth : 0);
                bufferIsBold = isBold;
                buffer.Append(word);
            }
            else
            {
                if (joinsCurrentLine)
                {
                    buffer.Append(' ');
                }

                buffer.Append(word);
            }

            bufferHasContent = true;
            cursorX += advance;
            lineHasWord = true;
        }

        Flush();
    }

    private static MemoryStream PngStreamFor(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        // Skia's PNG encoder is lossless, so the quality value of 100 does not change the output.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100)
                         ?? throw new InvalidOperationException("A step image could not be encoded.");

        // MemoryStream-backed and rewound, ready for XImage.FromStream.
        var stream = new MemoryStream();
        data.SaveTo(stream);
        // Rewound so XImage.FromStream reads from the start. The caller owns and disposes the
        // stream.
        stream.Position = 0;
        return stream;
    }
}
