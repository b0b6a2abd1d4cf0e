using System.IO;
using System.Text;
using Zenrenor.Core.Export;
using Zenrenor.Core.Templates;

namespace Zenrenor.Core.Documents.Guide;

/// <summary>
/// Writes the filled steps of a "guide" template as a Markdown file plus a sibling folder of image
/// copies, with image links relative to the Markdown file (<see cref="CopyAs.MarkdownImageLink"/>)
/// so the guide renders as soon as it lands on disk, anywhere.
///
/// <para>Caption text is authored inline Markdown and is written out as is.</para>
///
/// <para>This shares its structure with <see cref="GuideHtmlWriter"/> and
/// <see cref="GuidePdfWriter"/>; all three reject templates with no filled steps and report a
/// missing source image rather than silently dropping it.</para>
/// </summary>
public static class GuideMarkdownWriter
{
    /// <summary>
    /// Writes <paramref name="template"/>'s filled slots to <paramref name="outputMarkdownPath"/>,
    /// copying each slot image into a folder named <paramref name="imagesFolderName"/> next to the
    /// Markdown file, with links relative to the Markdown file so the guide renders as soon as it
    /// lands on disk, anywhere (<see cref="CopyAs.MarkdownImageLink"/>).
    /// </summary>
    /// <param name="template">The guide to write.</param>
    /// <param name="outputMarkdownPath">Where to write the Markdown file.</param>
    /// <param name="imagesFolderName">
    /// The folder, next to the Markdown file, that image copies are written into (and that the
    /// links point to). Defaults to <c>"images"</c>.
    /// </param>
    /// <returns>
    /// <see cref="GuideExportResult.Ok"/> with <paramref name="outputMarkdownPath"/> as the output
    /// path, or a failure result — never throws for an expected failure.
    /// </returns>
    public static GuideExportResult Write(
        CaptureTemplate template,
        string outputMarkdownPath,
        string imagesFolderName = "images")
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputMarkdownPath);

        var filled = template.Slots.Where(s => s.IsFilled).ToList();
        if (filled.Count == 0)
        {
            return GuideExportResult.Fail(GuideExportFailure.Empty, "There are no filled steps to write.");
        }

        // Resolving to a full path first means a bare file name like "guide.md" still yields the
        // current folder as its parent.
        var markdownDir = Path.GetDirectoryName(Path.GetFullPath(outputMarkdownPath))
                          ?? throw new InvalidOperationException("The output path has no containing folder.");
        var imagesDir = Path.Combine(markdownDir, imagesFolderName);

        try
        {
            // The images folder is created before the file-existence checks, so a later
            // missing-image failure can leave an empty or partly filled folder behind.
            Directory.CreateDirectory(imagesDir);

            var sb = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(template.Title))
            {
                sb.AppendLine($"# {template.Title}").AppendLine();
            }

            int ordinal = 0;
            foreach (var slot in filled)
            {
                if (!File.Exists(slot.ImagePath))
                {
                    return GuideExportResult.Fail(
                        GuideExportFailure.MissingImage,
                        $"Step {ordinal + 1}'s image no longer exists: {slot.ImagePath}");
                }

                ordinal++;
                var heading = string.IsNullOrWhiteSpace(slot.Heading) ? $"Step {ordinal}" : slot.Heading!;

                // The two-digit ordinal prefix keeps names unique and sorted even when headings
                // repeat, e.g. step 3 "Open File" with a .png source becomes "03-open-file.png".
                var imageFileName = $"{ordinal:D2}-{Slugify(heading)}{Path.GetExtension(slot.ImagePath!)}";
                var destImagePath = Path.Combine(imagesDir, imageFileName);
                // Overwrite lets a re-export into the same folder replace the copies from an
                // earlier run.
                File.Copy(slot.ImagePath!, destImagePath, overwrite: true);

                sb.AppendLine($"## Step {ordinal}: {heading}").AppendLine();
                // The link uses a forward slash and the folder name, not imagesDir, so it stays
                // relative to the Markdown file on every platform.
                sb.AppendLine(CopyAs.MarkdownImageLink(imagesFolderName + "/" + imageFileName, heading)).AppendLine();
                if (!string.IsNullOrWhiteSpace(slot.Caption))
                {
                    // Captions are copied verbatim as Markdown, without escaping.
                    sb.AppendLine(slot.Caption).AppendLine();
                }
            }

            File.WriteAllText(outputMarkdownPath, sb.ToString());

            return GuideExportResult.Ok(outputMarkdownPath, ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return GuideExportResult.Fail(GuideExportFailure.WriteFailed, $"The guide could not be written: {ex.Message}");
        }
    }

    private static string Slugify(string text)
    {
        var sb = new StringBuilder();
        var lastWasDash = false;

        foreach (var ch in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
                lastWasDash = false;
            }
            else if (!lastWasDash && sb.Length > 0)
            {
                sb.Append('-');
                lastWasDash = true;
            }
        }

        // Removes the single trailing dash left when the text ends in non-alphanumerics.
        while (sb.Length > 0 && sb[^1] == '-')
        {
            sb.Length--;
        }

        var slug = sb.ToString();
        // An all-symbol heading falls back to "step", and slugs are cut to 40 characters; the cut
        // can leave a trailing dash.
        return slug.Length == 0 ? "step" : slug[..Math.Min(slug.Length, 40)];
    }
}
