using System;
using System.IO;

namespace Zenrenor.Core.Export;

/// <summary>
/// What each "Copy As" entry puts on the clipboard, reduced to data so that the port, and
/// the application's menus, do not each re-derive it.
/// </summary>
public static class CopyAs
{
    /// <summary>
    /// A capture as the image format itself rather than as a file that names one: a
    /// data URI, for a pasted-into-anything copy.
    /// </summary>
    /// <exception cref="ArgumentException">The format carries more than one image.</exception>
    /// <exception cref="InvalidOperationException">The encode was refused.</exception>
    public static string DataUri(SkiaSharp.SKBitmap bitmap, ImageExporter exporter, ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(exporter);
        ArgumentNullException.ThrowIfNull(options);

        var info = ImageFormatInfo.For(options.Format);
        // A format is rejected only when it both supports several images and is GIF or TIFF.
        if (info.SupportsMultipleImages && options.Format is ImageFormat.Gif or ImageFormat.Tiff)
        {
            throw new ArgumentException(info.DisplayName + " is not an image a data URI can carry.", nameof(options));
        }

        // The whole encoding is held in memory, and Base64 makes it about a third larger: 3000
        // bytes become 4000 characters.
        using var encoded = new MemoryStream();
        var result = exporter.Encode(bitmap, encoded, options);
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message ?? "The image could not be encoded.");
        }

        return "data:" + info.MimeType + ";base64," + Convert.ToBase64String(encoded.ToArray());
    }

    /// <summary>
    /// The capture as Markdown image syntax, pointing at the file it was saved to.
    /// Without alt text, the file's name stands in.
    /// </summary>
    public static string MarkdownImageLink(string filePath, string? altText = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // An alt text that is empty or only whitespace counts as missing, and the file name is
        // used instead.
        var alt = string.IsNullOrWhiteSpace(altText) ? LeafNameWithoutExtension(filePath) : altText!;
        return $"![{EscapeAltText(alt)}]({EscapeLinkTarget(filePath)})";
    }

    /// <summary>
    /// The file's name without its folder or extension.
    /// </summary>
    private static string LeafNameWithoutExtension(string path)
    {
        // Both separators are accepted. With neither present, the index is -1, so the whole path
        // is the leaf.
        var leaf = path[(path.LastIndexOfAny(['/', '\\']) + 1)..];
        var dot = leaf.LastIndexOf('.');
        // dot > 0 keeps a name that starts with its only dot whole. For example, "shot.v2.png"
        // gives "shot.v2".
        return dot > 0 ? leaf[..dot] : leaf;
    }

    /// <summary>
    /// The absolute path of a capture file, for copying the path itself.
    /// </summary>
    public static string FilePath(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // A relative path is resolved against the current directory. The file is not checked for
        // existence.
        return Path.GetFullPath(filePath);
    }

    /// <summary>
    /// The capture's text, read out of it with whatever the host has.
    ///
    /// <para>
    /// A result rather than nullable text, because "this build cannot read text" and
    /// "there was no text" are different answers, and the host wants to say which.
    /// </para>
    /// </summary>
    public static RecognisedTextResult RecognisedText(IRecognisedTextSource? source, string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (source is null)
        {
            return new RecognisedTextResult
            {
                Text = null,
                Message = "Text recognition is not available in this build.",
            };
        }

        // A null text means the capture has not been read yet, which is a different case from a
        // read that found nothing.
        string? text = source.TextFor(filePath);
        if (text is null)
        {
            return new RecognisedTextResult
            {
                Text = null,
                Message = "This capture has not been read yet. Try again in a moment.",
            };
        }

        // Text that is only whitespace counts as no text. Text that has content is returned
        // untrimmed.
        if (text.Trim().Length == 0)
        {
            return new RecognisedTextResult { Text = null, Message = "No text was found in this capture." };
        }

        return new RecognisedTextResult { Text = text };
    }

    /// <summary>Keeps a name containing ] from closing the image link early.</summary>
    private static string EscapeAltText(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("[", "\\[", StringComparison.Ordinal)
            .Replace("]", "\\]", StringComparison.Ordinal);

    /// <summary>
    /// Backslashes become forward slashes, and a target containing spaces is wrapped in
    /// angle brackets, since a space ends a bare Markdown link target.
    /// </summary>
    private static string EscapeLinkTarget(string path)
    {
        // For example, C:\My Shots\a.png becomes <C:/My Shots/a.png>.
        string forward = path.Replace('\\', '/');
        return forward.Contains(' ') ? "<" + forward + ">" : forward;
    }
}

/// <summary>
/// What recognising a capture's text produced: <c>Text</c> is the value, and
/// <c>Message</c> the line to show where that value would have gone.
/// </summary>
public sealed record RecognisedTextResult
{
    /// <summary>The recognised text, or null when there is none to offer.</summary>
    public string? Text { get; init; }

    /// <summary>
    /// What to say when there is no text.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>Whether there is text to read or copy.</summary>
    public bool HasText => !string.IsNullOrEmpty(Text);
}
