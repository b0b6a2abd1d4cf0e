using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Turns a bitmap into one format's encoded bytes.
/// </summary>
/// <remarks>
/// Encoders are stateless - every method takes the options it needs - so one instance can serve
/// any number of exports and any number of threads.
/// </remarks>
public interface IImageEncoder
{
    /// <summary>The format this encoder produces, and the one it is registered under.</summary>
    ImageFormat Format { get; }

    /// <summary>
    /// Writes every image in <paramref name="images"/>.
    /// </summary>
    /// <param name="images">
    /// One image for everything except <see cref="ImageFormat.Pdf"/> and <see cref="ImageFormat.Gif"/>,
    /// which take the saved selections (or frames) in order - see <see cref="ExportOptions.SelectionHistory"/>.
    /// </param>
    /// <param name="destination">
    /// Where the bytes go. The caller owns it; the encoder neither buffers it nor disposes it.
    /// </param>
    ExportResult Encode(IReadOnlyList<SKBitmap> images, Stream destination, ExportOptions options);
}

/// <summary>Shared checks and shapes so the encoders read as the format and nothing else.</summary>
internal static class EncoderSupport
{
    /// <summary>
    /// The single failure every encoder checks for first, so that "no images" looks the same no
    /// matter which format was chosen.
    /// </summary>
    public static ExportResult? Check(ImageFormat format, IReadOnlyList<SKBitmap>? images, Stream? destination,
        ExportOptions options)
    {
        // A missing options object throws. The two checks below come back as failed results
        // instead.
        ArgumentNullException.ThrowIfNull(options);

        if (destination is null)
        {
            return ExportResult.Fail(format, ExportFailure.WriteFailed, "No destination was provided.");
        }

        // Destination is checked first, so when both are missing the failure is WriteFailed.
        if (images is null || images.Count == 0)
        {
            return ExportResult.Fail(format, ExportFailure.InvalidOptions, "There is nothing to export.");
        }

        // Null means the request passed and the encoder should carry on.
        return null;
    }
}

public static class ImageEncoderExtensions
{
    /// <summary>
    /// Writes a single image - the common case.
    /// </summary>
    public static ExportResult Encode(this IImageEncoder encoder, SKBitmap image, Stream destination,
        ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        // The single image is wrapped in a one-element list and goes through the same checks as a
        // batch.
        return encoder.Encode([image], destination, options);
    }
}
