using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Encodes in-memory images to a destination stream in a single format.
/// </summary>
/// <remarks>
/// <para>
/// Ownership: an encoder reads the images and writes to the destination stream; it takes
/// ownership of neither and disposes none of them. The caller owns the bitmaps it passes in and
/// the stream it passes in.
/// </para>
/// <para>
/// Stream contract: the caller passes an <b>empty</b>, writable stream. An encoder writes from the
/// stream's current position and leaves the position at the end of what it wrote.
/// </para>
/// <para>
/// Encoders are stateless; one instance serves every export in the process.
/// </para>
/// <para>
/// Failure model: a bad input returns <see cref="ExportResult.Fail"/> with <see cref="ExportFailure.InvalidOptions"/>
/// or <see cref="ExportFailure.EncodeFailed"/>. A failure while writing - a full disk, a revoked
/// handle - returns <see cref="ExportFailure.WriteFailed"/>.
/// </para>
/// </remarks>
public interface IImageEncoder
{
    /// <summary>The format this encoder produces. Never <see cref="ImageFormat.Unknown"/>.</summary>
    ImageFormat Format { get; }

    /// <summary>
    /// Encodes the images to <paramref name="destination"/>.
    /// </summary>
    /// <param name="images">The page(s) to encode, in order. Must not be empty. Formats that hold
    /// one image per file (<see cref="ImageFormatInfo.SupportsMultipleImages"/> is
    /// <see langword="false"/>) refuse more than one.</param>
    /// <param name="destination">An empty, writable stream.</param>
    /// <param name="options">The output settings. Out-of-range values are rejected, never clamped.</param>
    ExportResult Encode(IReadOnlyList<SKBitmap> images, Stream destination, ExportOptions options);
}
