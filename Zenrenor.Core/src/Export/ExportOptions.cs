using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// What the person asked the exporter to do with the image they are saving.
///
/// <para>This is the non-graphical half of it: the format, how hard to squeeze
/// it, what to paint behind a transparency, which icon sizes to include.
/// </para>
/// </summary>
public sealed record ExportOptions
{
    /// <summary>
    /// One shared instance serves as the default. Every property is init-only, so no caller can
    /// change it, and each one gets the values declared below.
    /// </summary>
    public static readonly ExportOptions Default = new();

    /// <summary>Which format the options are meant for.</summary>
    public ImageFormat Format { get; init; }

    /// <summary>PNG effort: 0 is fastest and largest, 9 is slowest and smallest.</summary>
    public int PngCompressionLevel { get; init; } = 6;

    /// <summary>JPEG quality, 1–100. Ignored for PNG, which is lossless.</summary>
    public int JpegQuality { get; init; } = 85;

    /// <summary>WebP quality, 1–100. Ignored when <see cref="WebpLossless"/> is set.</summary>
    public int WebpQuality { get; init; } = 80;

    /// <summary>WebP as lossless rather than lossy.</summary>
    public bool WebpLossless { get; init; }

    /// <summary>
    /// What to paint behind anything that is transparent, for the formats that
    /// cannot be transparent — JPEG, BMP, TIFF, PDF — or for any format when
    /// <see cref="Composite"/> is asked for.
    ///
    /// <para>White by default.</para>
    /// </summary>
    public SKColor Matte { get; init; } = SKColors.White;

    /// <summary>
    /// Icon sizes, in pixels, to include when writing an <see cref="ImageFormat.Ico"/>.
    /// Each gets its own copy of the image at that size.
    /// </summary>
    public IReadOnlyList<int> IconSizes { get; init; } = [16, 24, 32, 48, 64, 128, 256];

    /// <summary>
    /// The resolution the image is tagged with, in dots per inch. This does not
    /// resize anything: a 1000-pixel-wide image at 300 dpi is still 1000 pixels
    /// wide, it is just worth 3⅓ inches instead of 10 when it is printed.
    /// </summary>
    public int Dpi { get; init; } = 96;

    /// <summary>The title a PDF is tagged with. Empty leaves it untitled.</summary>
    public string PdfTitle { get; init; } = string.Empty;

    /// <summary>
    /// Why these options will not work, or <c>null</c> if they are reasonable.
    /// </summary>
    public string? Validate()
    {
        // The checks run in order and only the first problem is reported. A person fixing several
        // bad values sees them one at a time.
        if (PngCompressionLevel is < 0 or > 9)
            return $"PNG compression level must be between 0 and 9. It was {PngCompressionLevel}.";
        if (JpegQuality is < 1 or > 100)
            return $"JPEG quality must be between 1 and 100. It was {JpegQuality}.";
        if (WebpQuality is < 1 or > 100)
            return $"WebP quality must be between 1 and 100. It was {WebpQuality}.";
        // Dpi only tags the image, so this range limits the tag, not the pixel count.
        if (Dpi is < 1 or > 2400)
            return $"Resolution must be between 1 and 2400 dpi. It was {Dpi}.";
        // Icon sizes are checked only when writing an icon. With any other format, an empty or
        // out-of-range list passes.
        if (Format == ImageFormat.Ico)
        {
            if (IconSizes.Count == 0)
                return "An icon needs at least one size.";
            foreach (int size in IconSizes)
            {
                // Every size is checked, so one bad entry such as 512 rejects the whole list.
                // Duplicates are not caught here.
                if (size is < 1 or > 256)
                    return $"Icon sizes must be between 1 and 256 pixels. {size} is not.";
            }
        }
        // Null means every check passed. A non-null result is text meant for the person.
        return null;
    }
}
