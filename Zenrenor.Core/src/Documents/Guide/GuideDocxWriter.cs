/*
 * Turns a capture template's filled slots into a Word document and reports the outcome as a
 * GuideExportResult instead of throwing for expected failures. Write builds the body in order: an
 * optional title, then for each step a heading, an image, an optional caption and a blank spacer
 * paragraph. Each screenshot is decoded with SkiaSharp and re-encoded as PNG into its own image
 * part. The drawing that shows it refers to that part by relationship id and is sized in EMU from
 * the pixel dimensions.
 */
using DocumentFormat.OpenXml;                                  // OpenXmlElement, SpaceProcessingModeValues, WordprocessingDocumentType.
using DocumentFormat.OpenXml.Drawing.Wordprocessing;           // DocProperties, EffectExtent, Inline, Extent,
                                                               // NonVisualGraphicFrameDrawingProperties.
using DocumentFormat.OpenXml.Packaging;                        // ImagePart, ImagePartType, MainDocumentPart, WordprocessingDocument,
                                                               // OpenXmlPackageException, AddImagePart.
using DocumentFormat.OpenXml.Wordprocessing;                   // Body, Bold, Document, Drawing, FontSize, Paragraph,
                                                               // ParagraphProperties, Run, RunProperties,
                                                               // SpacingBetweenLines, Text.
using SkiaSharp;                                               // SKBitmap, SKData, SKEncodedImageFormat, SKImage.
using Zenrenor.Core.Templates;                                  // CaptureTemplate, TemplateSlot.
using A = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;

namespace Zenrenor.Core.Documents.Guide;

/// <summary>
/// Writes a captured procedure out as an editable .docx: the template's title, then each
/// filled step's numbered heading, screenshot and optional **bold**-capable description.
/// </summary>
public static class GuideDocxWriter
{
    private const long EmuPerPixelAt96Dpi = 9525L;  // EMU per pixel at 96 DPI.
    /// <summary>
    /// Upper bound on the placed width in ImageParagraph; for example, a 1920-pixel screenshot is
    /// 20 inches at 96 DPI and is shrunk to 6.
    /// </summary>
    private const double MaxImageWidthInches = 6d;  // Widest image placed on the page.

    // ---- Writing ------------------------------------------

    /// <summary>
    /// Renders <paramref name="template"/>'s filled slots as a Word document at
    /// <paramref name="outputDocxPath"/>, numbering them 1..N.
    /// </summary>
    public static GuideExportResult Write(CaptureTemplate template, string outputDocxPath)
    {
        // Null arguments throw instead of returning a failure result.
        ArgumentNullException.ThrowIfNull(template);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDocxPath);

        // Only filled slots are kept, in their original order, so numbering skips unfilled slots
        // without leaving gaps.
        var steps = template.Slots.Where(s => s.IsFilled).ToList();
        // This check runs before the package is created, so an empty template writes no file.
        if (steps.Count == 0)
            return GuideExportResult.Fail(GuideExportFailure.Empty,
                "There are no filled steps to write.");

        try
        {
            using (WordprocessingDocument wordDoc = WordprocessingDocument.Create(outputDocxPath, WordprocessingDocumentType.Document))
            {
                MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
                mainPart.Document = new Document();
                // The Body must exist before any paragraph is appended to it.
                Body body = mainPart.Document.AppendChild(new Body());

                if (!string.IsNullOrWhiteSpace(template.Title))
                    body.AppendChild(TitleParagraph(template.Title!));

                int stepNumber = 0;
                foreach (TemplateSlot slot in steps)
                {
                    // stepNumber is incremented only after this check, so the message adds one to
                    // report the number this step would have had.
                    if (!File.Exists(slot.ImagePath))
                        return GuideExportResult.Fail(GuideExportFailure.MissingImage,
                            $"Step {stepNumber + 1}'s image no longer exists: {slot.ImagePath}");

                    stepNumber++;

                    using SKBitmap? bitmap = SKBitmap.Decode(slot.ImagePath);
                    // Decode returns null for content that SkiaSharp cannot read as an image.
                    if (bitmap is null)
                        return GuideExportResult.Fail(GuideExportFailure.MissingImage,
                            $"Step {stepNumber}'s image could not be decoded: {slot.ImagePath}");

                    // A blank heading falls back to the step label, so step 3 with no heading is
                    // titled "Step 3: Step 3".
                    string heading = string.IsNullOrWhiteSpace(slot.Heading) ? $"Step {stepNumber}" : slot.Heading!;
                    body.AppendChild(HeadingParagraph($"Step {stepNumber}: {heading}"));
                    // This call adds a new image part to the package for each step.
                    body.AppendChild(ImageParagraph(mainPart, slot.ImagePath, bitmap, stepNumber));
                    if (!string.IsNullOrWhiteSpace(slot.Caption))
                        body.AppendChild(CaptionParagraph(slot.Caption!));

                    // Spacing paragraph between steps.
                    body.AppendChild(new Paragraph(new Run(new Text(string.Empty))));
                }

                // Saves the document XML into the main part before the using block closes the
                // package.
                mainPart.Document.Save();
            }

            // Every filled step was written by this point, so the reported count is the filtered
            // list's size.
            return GuideExportResult.Ok(outputDocxPath, steps.Count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Covers file-system failures from creating or saving the package.
            return GuideExportResult.Fail(GuideExportFailure.WriteFailed,
                $"The document could not be written: {ex.Message}");
        }
        catch (Exception ex) when (ex is OpenXmlPackageException or InvalidOperationException)
        {
            // InvalidOperationException also covers the PNG encode failure thrown inside
            // ImageParagraph.
            return GuideExportResult.Fail(GuideExportFailure.EncodeFailed,
                $"The document could not be built: {ex.Message}");
        }
    }

    // ---- Paragraph builders -------------------------------

    private static Paragraph TitleParagraph(string title)
        => new(new Run(
            new RunProperties(
                new Bold(),
                new FontSize { Val = "56" }),  // 28pt * 2 (half-points).
            new Text(title)));

    /// <summary>
    /// Spacing is in twips: 240 gives 12pt above the heading and 80 gives 4pt below it.
    /// </summary>
    private static Paragraph HeadingParagraph(string text)
        => new(
            new ParagraphProperties(new SpacingBetweenLines { Before = "240", After = "80" }),  // twips.
            new Run(
                new RunProperties(new Bold(), new FontSize { Val = "32" }),  // 16pt.
                new Text(text)));

    private static Paragraph CaptionParagraph(string caption)
    {
        // The description sits at the default size; only its bold runs get run properties.
        Paragraph paragraph = new(new ParagraphProperties(new SpacingBetweenLines { After = "160" }));
        // Each parsed run becomes one Word run, so the pieces of a caption keep their order within
        // the single paragraph.
        foreach (RichRun run in RichText.Parse(caption))
        {
            // Plain runs get empty run properties so that they use the document's default
            // formatting.
            RunProperties properties = run.Bold ? new RunProperties(new Bold()) : new RunProperties();
            // Preserve keeps the spaces at run edges, so in "Click **Save** now" the spaces around
            // the bold word survive.
            paragraph.AppendChild(new Run(properties,
                new Text(run.Text) { Space = SpaceProcessingModeValues.Preserve }));
        }
        return paragraph;
    }

    private static Paragraph ImageParagraph(MainDocumentPart mainPart, string imagePath,
        SKBitmap bitmap, int stepNumber)
    {
        ImagePart imagePart = mainPart.AddImagePart(ImagePartType.Png);
        using (SKImage image = SKImage.FromBitmap(bitmap))
        using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidOperationException($"Step {stepNumber}'s image could not be encoded."))
        using (MemoryStream stream = new())
        {
            // After SaveTo the stream sits at its end, so it is rewound before FeedData reads it
            // into the part.
            data.SaveTo(stream);
            stream.Position = 0;
            imagePart.FeedData(stream);
        }
        // This id links the Blip below to the image part just filled.
        string relationshipId = mainPart.GetIdOfPart(imagePart);

        // Size the image in inches at 96 DPI, capped to the page's content width so a
        // wide screenshot does not overflow the margins.
        double widthInches = Math.Min(MaxImageWidthInches, bitmap.Width / 96d);
        // Scale is at most 1, so images are only ever shrunk: 1920×1080 gives 6 inches wide, scale
        // 0.3 and 3.375 inches high.
        double scale = widthInches / (bitmap.Width / 96d);
        double heightInches = (bitmap.Height / 96d) * scale;
        // The conversion uses 914400 EMU per inch, so the 1920×1080 example becomes 5486400 ×
        // 3086100 EMU.
        long widthEmu = (long)(widthInches * 914400);
        long heightEmu = (long)(heightInches * 914400);

        // The same extent is given to the inline frame and the picture transform, so the picture
        // fills its frame. The drawing ids are derived from the step number: step n gets n + 1 and
        // the picture gets n.
        Drawing drawing = new(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = widthEmu, Cy = heightEmu },
                new EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
                new DocProperties { Id = (uint)(stepNumber + 1), Name = $"Step {stepNumber}" },
                new NonVisualGraphicFrameDrawingProperties(
                    new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(
                    new A.GraphicData(
                        new Pic.Picture(
                            new Pic.NonVisualPictureProperties(
                                new Pic.NonVisualDrawingProperties { Id = (uint)stepNumber, Name = Path.GetFileName(imagePath) },
                                new Pic.NonVisualPictureDrawingProperties()),
                            new Pic.BlipFill(
                                new A.Blip { Embed = relationshipId },
                                new A.Stretch(new A.FillRectangle())),
                            new Pic.ShapeProperties(
                                new DocumentFormat.OpenXml.Drawing.Transform2D(
                                    new A.Offset { X = 0, Y = 0 },
                                    new DocumentFormat.OpenXml.Drawing.Extents { Cx = widthEmu, Cy = heightEmu }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            {
                // Zero wrap distances add no extra gap around the inline image.
                DistanceFromTop = 0,
                DistanceFromBottom = 0,
                DistanceFromLeft = 0,
                DistanceFromRight = 0,
            });

        // An inline drawing must sit inside a run, which in turn sits in its own paragraph.
        return new Paragraph(new Run(drawing));
    }
}
