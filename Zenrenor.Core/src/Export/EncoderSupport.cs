using System.Runtime.InteropServices;
using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// What the encoders share, so each one is only the part that differs between formats.
/// </summary>
internal static class EncoderSupport
{
    /// <summary>The path every single-image encoder takes.</summary>
    /// <remarks>
    /// The encoder writes through an <see cref="SKManagedWStream"/> wrapped around the caller's
    /// stream, and the byte count is the distance the stream's position moved.
    /// </remarks>
    public static ExportResult Single(
        ImageFormat format,
        IReadOnlyList<SKBitmap> images,
        Stream destination,
        ExportOptions options,
        Func<SKBitmap, SKManagedWStream, ExportOptions, bool> encode)
    {
        ExportResult? refused = Check(format, images, destination, options);
        if (refused is not null)
            return refused;

        // Measured from the current position: a stream may not start at zero.
        long start = destination.Position;
        try
        {
            // false leaves the destination open when the wrapper is disposed.
            using var stream = new SKManagedWStream(destination, false);
            // Only the first image is encoded; Check has already refused lists with more than one.
            if (!encode(images[0], stream, options))
            {
                return ExportResult.Fail(format, ExportFailure.EncodeFailed,
                    "The image could not be encoded as " + ImageFormatInfo.For(format).DisplayName
                    + ".");
            }
            stream.Flush();
            // The wrapper does not dispose the destination, so the caller's stream stays open
            // and its position is still readable.
        }
        catch (IOException e)
        {
            return ExportResult.Fail(format, ExportFailure.WriteFailed,
                "The file could not be written: " + e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
            return ExportResult.Fail(format, ExportFailure.WriteFailed,
                "The file could not be written: " + e.Message);
        }

        // This runs after the wrapper is disposed, so anything it still buffered has reached the
        // destination before the position is read.
        destination.Flush();

        return ExportResult.Ok(format, destination.Position - start, null, 1);
    }

    /// <summary>
    /// Everything that must be refused before the encoder sees the request. Shared so every
    /// encoder refuses the same inputs the same way.
    /// </summary>
    public static ExportResult? Check(
        ImageFormat format,
        IReadOnlyList<SKBitmap> images,
        Stream destination,
        ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(images);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(options);

        // An empty list is an encode failure, not an options error, since no option could fix it.
        if (images.Count == 0)
            return ExportResult.Fail(format, ExportFailure.EncodeFailed, "There was nothing to export.");

        var info = ImageFormatInfo.For(format);

        if (!info.SupportsMultipleImages && images.Count > 1)
        {
            // Refused rather than silently encoding only the first image.
            return ExportResult.Fail(format, ExportFailure.InvalidOptions,
                $"{info.DisplayName} holds one image per file. {images.Count} were given. "
                + "Export to PDF to put them all in one file.");
        }

        for (var i = 0; i < images.Count; i++)
        {
            // A null entry or zero-sized image is reported with a one-based index so the message
            // matches what a user counts.
            if (images[i] is null || images[i].Width <= 0 || images[i].Height <= 0)
            {
                return ExportResult.Fail(format, ExportFailure.EncodeFailed,
                    $"Image {i + 1} has no pixels to export.");
            }
        }

        // Options are checked only once the images are known to be usable, so the image error is
        // reported first.
        if (options.Validate() is { } problem)
            return ExportResult.Fail(format, ExportFailure.InvalidOptions, problem);

        if (!destination.CanWrite)
            return ExportResult.Fail(format, ExportFailure.WriteFailed, "The destination cannot be written to.");

        return null;
    }

    /// <summary>Turns the working format back into a bitmap for SkiaSharp's encoders.</summary>
    public static SKBitmap ToBitmap(PixelBuffer buffer)
    {
        var info = new SKImageInfo(
            buffer.Width, buffer.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);

        var installed = new SKBitmap(info);
        // Pinning keeps the array still while Skia reads it through a raw pointer.
        var handle = GCHandle.Alloc(buffer.Rgba, GCHandleType.Pinned);

        try
        {
            // The row size is Width*4, which matches PixelBuffer's unpadded layout.
            if (!installed.InstallPixels(info, handle.AddrOfPinnedObject(), info.RowBytes))
                throw new InvalidOperationException("Could not install the converted pixels.");

            // The copy owns its own pixels, so it outlives the pin released below.
            return installed.Copy();
        }
        finally
        {
            handle.Free();
            installed.Dispose();
        }
    }
}
