namespace Zenrenor.Core.Export;

/// <summary>
/// What an encoder can accept for one <see cref="ImageFormat"/>, expressed as data so a caller can
/// build a save dialog or a settings panel without naming any format.
/// </summary>
/// <remarks>
/// Every <see cref="ImageFormat"/> other than <see cref="ImageFormat.Unknown"/> has exactly one
/// entry here, exposed via <see cref="All"/> and <see cref="For"/>. The capability flags are how a
/// caller decides - a save dialog offers a quality slider only for a format whose
/// <see cref="SupportsQuality"/> is set, and a transparency toggle only where
/// <see cref="SupportsAlpha"/> is - so nothing downstream needs format-specific branches.
/// </remarks>
public sealed record ImageFormatInfo
{
    /// <summary>Every supported format, in a stable display order.</summary>
    public static IReadOnlyList<ImageFormatInfo> All { get; } =
    [
        new()
        {
            // Entries are matched by Format, so a second entry for the same format would never be
            // returned by For or FromExtension; the first one in this list wins.
            Format = ImageFormat.Png,
            DisplayName = "PNG",
            Extension = ".png",
            MimeType = "image/png",
            SupportsAlpha = true,
            SupportsCompressionLevel = true,
        },
        new()
        {
            Format = ImageFormat.Jpeg,
            DisplayName = "JPEG",
            Extension = ".jpg",
            MimeType = "image/jpeg",
            SupportsQuality = true,
        },
        new()
        {
            Format = ImageFormat.Webp,
            DisplayName = "WebP",
            Extension = ".webp",
            MimeType = "image/webp",
            SupportsAlpha = true,
            SupportsQuality = true,
        },
        new()
        {
            Format = ImageFormat.Bmp,
            DisplayName = "BMP",
            Extension = ".bmp",
            MimeType = "image/bmp",
            SupportsAlpha = true,
        },
        new()
        {
            Format = ImageFormat.Tiff,
            DisplayName = "TIFF",
            Extension = ".tif",
            MimeType = "image/tiff",
            SupportsAlpha = true,
        },
        new()
        {
            Format = ImageFormat.Gif,
            DisplayName = "GIF",
            Extension = ".gif",
            MimeType = "image/gif",
            SupportsAlpha = true,
        },
        new()
        {
            Format = ImageFormat.Heif,
            DisplayName = "HEIF",
            Extension = ".heif",
            MimeType = "image/heif",
            SupportsAlpha = true,
            SupportsQuality = true,
            // Unavailable, not rejected: the dialog greys it out and says why rather than
            // pretending it works or hiding it.
            Available = false,
            UnavailableReason =
                "Writing HEIF needs an HEVC encoder. Every encoder available to us is either "
                + "GPL-licensed or requires a paid patent licence, and neither can ship inside a "
                + "commercial product. Choose WebP for a comparably small file, or PNG for a "
                + "lossless one.",
        },
        new()
        {
            Format = ImageFormat.Pdf,
            DisplayName = "PDF",
            Extension = ".pdf",
            MimeType = "application/pdf",
            SupportsMultipleImages = true,
        },
        new()
        {
            Format = ImageFormat.Ico,
            DisplayName = "Icon",
            Extension = ".ico",
            MimeType = "image/x-icon",
            SupportsAlpha = true,
            SupportsMultipleImages = true,
        },
        new()
        {
            Format = ImageFormat.Svg,
            DisplayName = "SVG",
            Extension = ".svg",
            MimeType = "image/svg+xml",
            SupportsAlpha = true,
        },
    ];

    /// <summary>
    /// The key For and FromExtension match on; no two entries share it and none is Unknown.
    /// </summary>
    public required ImageFormat Format { get; init; }

    /// <summary>The name to show to a user. Not <see cref="Format"/>'s enum name.</summary>
    public required string DisplayName { get; init; }

    /// <summary>The canonical extension, leading dot, lower case, and not <see langword="null"/>.</summary>
    public required string Extension { get; init; }

    /// <summary>
    /// The media type to report for the written file, kept next to the extension so the two never
    /// disagree.
    /// </summary>
    public required string MimeType { get; init; }

    /// <summary>Whether the output can keep transparent pixels rather than flattening onto a matte.</summary>
    public bool SupportsAlpha { get; init; }

    /// <summary>Whether <see cref="ExportOptions.JpegQuality"/> or the lossy WebP quality applies.</summary>
    public bool SupportsQuality { get; init; }

    /// <summary>Whether <see cref="ExportOptions.PngCompressionLevel"/> applies.</summary>
    public bool SupportsCompressionLevel { get; init; }

    /// <summary>
    /// Whether one file can hold more than one page. <see langword="true"/> only for PDF and ICO;
    /// for every other format a multi-image request is refused as
    /// <see cref="ExportFailure.InvalidOptions"/> rather than silently encoding only the first page.
    /// </summary>
    public bool SupportsMultipleImages { get; init; }

    /// <summary>
    /// Whether this environment can write the format at all, independent of whether it is supported.
    /// </summary>
    /// <remarks>
    /// HEIF is supported but unavailable, so <see cref="HeifEncoder"/> is present and fails with
    /// <see cref="ExportFailure.FormatUnavailable"/>. A save dialog uses this to grey HEIF out with
    /// an explanation rather than offering a choice that always fails.
    /// </remarks>
    public bool Available { get; init; } = true;

    /// <summary>Why the format cannot be written, when <see cref="Available"/> is false. Otherwise null.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>The description for <paramref name="format"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="format"/> is not a defined
    /// non-<see cref="ImageFormat.Unknown"/> value.</exception>
    public static ImageFormatInfo For(ImageFormat format) =>
        All.FirstOrDefault(f => f.Format == format)
        ?? throw new ArgumentOutOfRangeException(
            nameof(format), format, "No description for that format.");

    /// <summary>
    /// Resolves a file extension to a format, or <see langword="null"/> when it is not one we write.
    /// </summary>
    /// <param name="extension">With or without the leading dot; case-insensitive.</param>
    public static ImageFormat? FromExtension(string? extension)
    {
        // Null, empty and all-whitespace input all mean "no extension" and resolve to no format
        // rather than throwing.
        if (string.IsNullOrWhiteSpace(extension))
            return null;

        // Adding the dot lets "png" and ".png" resolve alike; the comparisons below ignore case,
        // so "PNG" matches too.
        var normalized = extension.StartsWith('.') ? extension : "." + extension;

        // Aliases a save dialog will accept even though the canonical extension differs.
        switch (normalized.ToLowerInvariant())
        {
            // Aliases are checked before the canonical table so ".jpeg" reaches JPEG even though
            // its canonical extension is ".jpg".
            case ".jpeg" or ".jpe":
                return ImageFormat.Jpeg;
            case ".tiff":
                return ImageFormat.Tiff;
            // ".heic" resolves to HEIF even though HEIF is unavailable; a caller must still check
            // Available before offering it.
            case ".heic":
                return ImageFormat.Heif;
            case ".dib":
                return ImageFormat.Bmp;
        }

        // Only canonical extensions are matched here, so a format gains a new alias only through
        // the switch above.
        foreach (var info in All)
        {
            if (string.Equals(info.Extension, normalized, StringComparison.OrdinalIgnoreCase))
                return info.Format;
        }

        // Anything not listed, ".webm" for example, is not a format written here.
        return null;
    }
}
