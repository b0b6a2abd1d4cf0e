using SkiaSharp;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Copies a GPU frame into an opaque BGRA bitmap, allowing the source rows to have
/// padding. Shared between the Direct3D staging-texture reader and the WinRT
/// SoftwareBitmap reader because both end with "pointer + pitch + dimensions".
/// </summary>
internal static class GpuPixels
{
    /// <returns>The copied pixels, or null when the described layout is unusable.</returns>
    public static unsafe SKBitmap? Read(IntPtr source, int rowPitchBytes, int width, int height,
                                        long sourceLength)
    {
        // A null pointer or a zero or negative size has nothing to copy, so no bitmap is
        // allocated.
        if (source == IntPtr.Zero || width <= 0 || height <= 0) return null;

        // Four bytes per BGRA pixel; checked makes an overflowing width throw rather than wrap
        // into a small row length.
        var rowBytes = checked(width * 4);
        // A pitch shorter than one row of pixels would make consecutive rows overlap.
        if (rowPitchBytes < rowBytes) return null;

        // The last row only needs its own pixels, because pitch padding is not
        // guaranteed to be present after it.
        var required = (long)rowPitchBytes * (height - 1) + rowBytes;
        // Example: pitch 4096, width 1000, height 3 needs 4096*2 + 4000 = 12192 bytes, not 3*4096.
        if (sourceLength < required) return null;

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(info);
        try
        {
            var destination = bitmap.GetPixels();
            // Skia's own row length may differ from the source pitch, so each row is placed
            // separately.
            var destinationPitch = bitmap.RowBytes;

            for (var row = 0; row < height; row++)
            {
                // Only rowBytes are copied per row, so source padding never reaches the bitmap;
                // the destination pitch bounds each write.
                Buffer.MemoryCopy(
                    (void*)(source + ((IntPtr)row * rowPitchBytes)),
                    (void*)(destination + ((IntPtr)row * destinationPitch)),
                    destinationPitch,
                    rowBytes);
            }

            // The copied alpha cannot be relied on, so it is overwritten before the bitmap is
            // handed out.
            ForceOpaque(bitmap);
            return bitmap;
        }
        catch
        {
            // The bitmap has no owner yet on failure, so it is disposed here before the exception
            // continues.
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Windows.Graphics.Capture stamps alpha as 0 on frames of opaque sources, and a
    /// pre-multiplied surface with zero alpha discards its colour when anyone reads it
    /// back. Every pixel must therefore be opaque anyway.
    /// </summary>
    private static unsafe void ForceOpaque(SKBitmap bitmap)
    {
        var pixels = bitmap.GetPixels();
        if (pixels == IntPtr.Zero) return;

        var pitch = bitmap.RowBytes;
        var width = bitmap.Width;
        var height = bitmap.Height;
        // The loop writes every fourth byte, which only matches a four-byte pixel layout.
        if (bitmap.BytesPerPixel != 4) return;

        for (var y = 0; y < height; y++)
        {
            var row = (byte*)(pixels + ((IntPtr)y * pitch));
            for (var x = 0; x < width; x++)
                row[x * 4 + 3] = 255; // BGRA: alpha is the fourth byte
        }
    }
}
