using Zenrenor.Core.Export;

namespace Zenrenor.App.Settings;

/// <summary>Where the editor's save sits when the picture is first saved — the format of a file
/// the user chooses, offered in the picker and written without further question (SPEC §8.4,
/// §9.3, §13.2).</summary>
public sealed record ExportDefaults
{
    /// <summary>The format the editor's save writes. There is no auto-save; "Save" is the
    /// editor's own action (SPEC §9.3).</summary>
    public ImageFormat Format { get; init; } = ImageFormat.Png;

    /// <summary>PNG's DEFLATE level, 0 (none) to 9 (most). PNG is lossless whatever the level
    /// says; the level changes the file size and the time to write it, not what it holds.</summary>
    public int PngCompressionLevel { get; init; } = 6;

    /// <summary>The quality a JPEG is written at, 1 to 100 (SPEC §4.3). JPEG drops detail to get
    /// its small files, so this is where the quality of a saved JPEG is decided.</summary>
    public int JpegQuality { get; init; } = 85;

    /// <summary>The quality a lossy WebP is written at, 1 to 100 — ignored while
    /// <see cref="WebpLossless"/> is set.</summary>
    public int WebpQuality { get; init; } = 80;

    /// <summary>Whether a WebP is written lossless — crisp pixels, a larger file (SPEC §4.3).</summary>
    public bool WebpLossless { get; init; }

    /// <summary>The options this default amounts to, at <paramref name="dpi"/> — the resolution
    /// the export's image information is tagged with (SPEC §9.2).</summary>
    public ExportOptions ToOptions(int dpi = 96) =>
        new()
        {
            Format = Format,
            PngCompressionLevel = PngCompressionLevel,
            JpegQuality = JpegQuality,
            WebpQuality = WebpQuality,
            WebpLossless = WebpLossless,
            Dpi = dpi,
        };
}
