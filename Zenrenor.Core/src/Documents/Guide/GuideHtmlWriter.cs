using System.IO;
using System.Text;
using Zenrenor.Core.Export;
using Zenrenor.Core.Templates;

namespace Zenrenor.Core.Documents.Guide;

/// <summary>
/// Writes the filled steps of a "guide" template as a single self-contained HTML page. Images are
/// embedded as base64 <c>data:</c> URIs, so the exported file has no external dependencies and can
/// be dropped anywhere.
///
/// <para>Caption text is authored inline Markdown (<see cref="RichText"/>), rendered to HTML by
/// <see cref="RichText.ToHtml"/>.</para>
///
/// <para>This shares its structure with <see cref="GuideMarkdownWriter"/> and
/// <see cref="GuidePdfWriter"/>; all three reject templates with no filled steps and report a
/// missing source image rather than silently dropping it.</para>
/// </summary>
public static class GuideHtmlWriter
{
    private const string Stylesheet = """
        body { font-family: 'Segoe UI', Arial, sans-serif; max-width: 800px; margin: 40px auto; padding: 0 20px; color: #1b1d22; background: #ffffff; }
        h1 { font-size: 28px; margin-bottom: 8px; }
        .step { margin: 32px 0; padding-bottom: 24px; border-bottom: 1px solid #e5e7eb; }
        .step:last-child { border-bottom: none; }
        h2 { font-size: 18px; display: flex; align-items: center; gap: 10px; }
        .marker { display: inline-flex; align-items: center; justify-content: center; width: 28px; height: 28px; border-radius: 50%; background: #e5484a; color: #ffffff; font-size: 14px; flex-shrink: 0; }
        img { max-width: 100%; border: 1px solid #e5e7eb; border-radius: 6px; display: block; margin: 12px 0; }
        .caption { font-size: 14px; color: #4b5563; line-height: 1.5; }
        .caption strong { color: #1b1d22; }
        """;

    /// <summary>
    /// Writes <paramref name="template"/>'s filled slots to <paramref name="outputHtmlPath"/> as one
    /// HTML document. Slot images are embedded as base64 <c>data:</c> URIs, so the single file has
    /// no external dependencies.
    /// </summary>
    /// <param name="template">The guide to write.</param>
    /// <param name="outputHtmlPath">Where to write the HTML file.</param>
    /// <returns>
    /// <see cref="GuideExportResult.Ok"/> with <paramref name="outputHtmlPath"/> as the output
    /// path, or a failure result — never throws for an expected failure.
    /// </returns>
    public static GuideExportResult Write(CaptureTemplate template, string outputHtmlPath)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputHtmlPath);

        // Only filled slots become steps, so step numbers count filled slots, not slot positions
        // in the template.
        var filled = template.Slots.Where(s => s.IsFilled).ToList();
        if (filled.Count == 0)
        {
            return GuideExportResult.Fail(GuideExportFailure.Empty, "There are no filled steps to write.");
        }

        try
        {
            var sb = new StringBuilder();

            // A blank title falls back to "Guide", so the page always has a non-empty title and
            // h1.
            var title = string.IsNullOrWhiteSpace(template.Title) ? "Guide" : template.Title;
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"en\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"utf-8\">");
            // Title and heading text are escaped, while captions go through RichText.ToHtml, which
            // renders their inline Markdown.
            sb.AppendLine($"<title>{RichText.EscapeHtml(title)}</title>");
            sb.AppendLine("<style>");
            sb.AppendLine(Stylesheet);
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine($"<h1>{RichText.EscapeHtml(title)}</h1>");

            int ordinal = 0;
            foreach (var slot in filled)
            {
                // The check runs before the counter moves, so the message names the step that
                // would have been written (ordinal + 1). A missing image aborts the whole export
                // and no file is written.
                if (!File.Exists(slot.ImagePath))
                {
                    return GuideExportResult.Fail(
                        GuideExportFailure.MissingImage,
                        $"Step {ordinal + 1}'s image no longer exists: {slot.ImagePath}");
                }

                ordinal++;
                var heading = string.IsNullOrWhiteSpace(slot.Heading) ? $"Step {ordinal}" : slot.Heading!;
                // The whole image is read into memory and inflated by base64 (about 4 bytes per
                // 3), so large screenshots make a large HTML file.
                var dataUri = DataUriFor(slot.ImagePath!);

                sb.AppendLine("<section class=\"step\">");
                sb.AppendLine($"<h2><span class=\"marker\">{ordinal}</span>{RichText.EscapeHtml(heading)}</h2>");
                sb.AppendLine($"<img src=\"{dataUri}\" alt=\"{RichText.EscapeHtml(heading)}\">");
                if (!string.IsNullOrWhiteSpace(slot.Caption))
                {
                    sb.AppendLine($"<p class=\"caption\">{RichText.ToHtml(slot.Caption!)}</p>");
                }

                sb.AppendLine("</section>");
            }

            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            // Written only after every step succeeded, so a failure partway never leaves a partial
            // HTML file.
            File.WriteAllText(outputHtmlPath, sb.ToString());

            return GuideExportResult.Ok(outputHtmlPath, ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return GuideExportResult.Fail(GuideExportFailure.WriteFailed, $"The guide could not be written: {ex.Message}");
        }
    }

    private static string DataUriFor(string imagePath)
    {
        var bytes = File.ReadAllBytes(imagePath);
        var ext = ImageFormatInfo.FromExtension(Path.GetExtension(imagePath));
        // An extension that ImageFormatInfo does not recognise falls back to the PNG MIME type.
        var mime = ext.HasValue ? ImageFormatInfo.For(ext.Value).MimeType : "image/png";
        return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }
}
