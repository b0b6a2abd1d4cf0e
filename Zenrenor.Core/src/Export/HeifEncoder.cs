using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// HEIF, accepted and refused.
/// </summary>
/// <remarks>
/// This encoder is <b>present so callers never branch on the format's existence</b>, and it always
/// fails with <see cref="ExportFailure.FormatUnavailable"/> and the reason recorded in
/// <see cref="ImageFormatInfo"/>, so a caller that asks for HEIF directly gets a reason it can show
/// instead of an unsupported-format exception.
/// </remarks>
public sealed class HeifEncoder : IImageEncoder
{
    public ImageFormat Format => ImageFormat.Heif;

    public ExportResult Encode(
        IReadOnlyList<SKBitmap> images,
        Stream destination,
        ExportOptions options)
    {
        // Nothing is written to the destination.
        return ExportResult.Fail(
            ImageFormat.Heif,
            ExportFailure.FormatUnavailable,
            ImageFormatInfo.For(ImageFormat.Heif).UnavailableReason);
    }
}
