using System.Runtime.InteropServices;
using SkiaSharp;
using Zenrenor.Capture.Windows.Native;

using static Zenrenor.Capture.Windows.Native.Win32;

namespace Zenrenor.Capture.Windows;

/// <summary>
/// Image clipboard over Win32. Writes every format worth having in one
/// open/empty/write/close transaction.
///
/// <para>
/// <b>Bitmap</b> (CF_DIBV5, 32bpp BGRA as a bottom-up BITMAPV5HEADER):
/// for paint apps that do not understand PNG (old Paint, mail clients).
/// </para>
/// <para>
/// <b>PNG</b> ("PNG" registered format): the lossless format every modern
/// paste target prefers, and the one that keeps alpha intact.
/// </para>
/// <para>
/// <b>File drop</b> (CF_HDROP, DROPFILES + <i>wide</i> path + double-null):
/// only when the screenshot file still exists to point at, so Explorer and
/// any editor doing an Edit→Paste-a-file get the original capture.
/// </para>
/// </summary>
public sealed class WindowsClipboardService : IClipboardService
{
    /// <summary>
    /// The most pixels a clipboard DIB may have before decoding is refused.
    /// </summary>
    private const long MostClipboardPixelsWorthDecoding = 67108864L;

    /// <summary>
    /// The largest width or height a clipboard DIB may have.
    /// </summary>
    private const int MaxClipboardDimension = 32768;

    /// <summary>
    /// The atom for the PNG clipboard format, registered once.
    /// </summary>
    private static readonly uint PngFormat = RegisterClipboardFormatW("PNG");

    /// <inheritdoc />
    public ClipboardResult SetImage(SKBitmap bitmap, string? filePath = null)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        if (!TryOpenClipboard())
        {
            return ClipboardResult.Fail(
                "Another application is holding the clipboard. Try the capture again in a moment.");
        }

        var wrote = new List<string>(capacity: 3);

        try
        {
            // Emptying makes this process the clipboard owner; without it SetClipboardData fails
            // and older formats would survive beside the new ones.
            EmptyClipboard();

            if (TrySetDibV5(bitmap))
            {
                wrote.Add("Bitmap");
            }

            if (TrySetPng(bitmap))
            {
                wrote.Add("PNG");
            }

            // A path whose file is gone would hand paste targets a drop list pointing at nothing,
            // so it is skipped.
            if (filePath is not null && File.Exists(filePath) && TrySetFileDrop(filePath))
            {
                wrote.Add("File");
            }

            // Partial success still counts: one accepted format is enough for a paste to work.
            return wrote.Count > 0
                ? ClipboardResult.Ok(wrote.ToArray())
                : ClipboardResult.Fail("Windows would not accept the image in any format.");
        }
        finally
        {
            // The clipboard must be closed even if a write throws, or it stays
            // wedged for every other application too — including the one the
            // user tries to paste into next.
            CloseClipboard();
        }
    }

    /// <inheritdoc />
    public SKBitmap? GetImage()
    {
        if (!TryOpenClipboard())
        {
            return null;
        }

        try
        {
            // PNG first, because it is lossless and keeps alpha. CF_DIB next,
            // because that is what makes external images paste-able: many
            // applications put only a bitmap on the clipboard and no PNG.
            if (IsClipboardFormatAvailable(PngFormat))
            {
                var png = ReadGlobal(GetClipboardData(PngFormat));
                if (png is not null)
                {
                    return DecodePng(png);
                }
            }

            if (IsClipboardFormatAvailable(CfDib))
            {
                var dib = ReadGlobal(GetClipboardData(CfDib));
                if (dib is not null)
                {
                    return DecodeDib(dib);
                }
            }

            return null;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>
    /// Decodes a clipboard PNG blob, or <c>null</c> if the bytes are not
    /// something Skia can read.
    /// <para>
    /// The bytes can come from any application via the clipboard, so a
    /// truncated or forged image must not take the process down. An image
    /// that fails to decode is simply "<c>GetImage</c> returns null, no paste".
    /// </para>
    /// </summary>
    private static SKBitmap? DecodePng(byte[] bytes)
    {
        try
        {
            return SKBitmap.Decode(bytes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public void SetText(string text)
    {
        if (!TryOpenClipboard())
        {
            return;
        }

        try
        {
            EmptyClipboard();

            // The explicit null terminates the UTF-16 text, which CF_UNICODETEXT requires.
            var handle = AllocateGlobal(System.Text.Encoding.Unicode.GetBytes(text + "\0"));
            // A zero from SetClipboardData means the system did not take the block, so it is freed
            // here to avoid a leak.
            if (handle != 0 && SetClipboardData(CfUnicodeText, handle) == 0)
            {
                // Ownership did not transfer, so we still own it.
                GlobalFree(handle);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    private static bool TryOpenClipboard()
    {
        // Something else may have the clipboard open for a few milliseconds.
        // Back off over a short window rather than failing at once.
        for (var i = 0; i < 10; i++)
        {
            if (OpenClipboard(0))
            {
                return true;
            }

            // Ten tries 20 ms apart give up after roughly 200 ms.
            Thread.Sleep(20);
        }

        return false;
    }

    /// <summary>
    /// Bottom-up 32bpp BGRA v5 with an alpha mask — the layout that carries alpha.
    /// </summary>
    private static bool TrySetDibV5(SKBitmap bitmap)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        // Width times four is already a multiple of four bytes, so 32bpp rows need no padding.
        var stride = width * 4;
        var pixelBytes = stride * height;

        var headerSize = Marshal.SizeOf<BitmapV5Header>();

        var header = new BitmapV5Header
        {
            Size = (uint)headerSize,
            Width = width,
            Height = height,
            Planes = 1,

            BitCount = 32,
            Compression = 3, // BI_BITFIELDS

            SizeImage = (uint)pixelBytes,

            RedMask = 0x00FF0000,
            GreenMask = 0x0000FF00,
            BlueMask = 0x000000FF,
            AlphaMask = 0xFF000000,

            CsType = 0x73524742, // 'sRGB'
            Intent = 4, // LCS_GM_IMAGES
        };

        var totalBytes = headerSize + pixelBytes;
        var buffer = new byte[totalBytes];

        MemoryMarshal.Write(buffer.AsSpan(0, headerSize), in header);

        // Copy row by row, last row first: a positive height means bottom-up,
        // and Skia's RowBytes may be larger than the packed stride.
        var pixels = bitmap.GetPixelSpan();

        for (var y = 0; y < height; y++)
        {
            // Slicing by RowBytes and copying only stride bytes drops any padding Skia adds at the
            // end of a row.
            var source = pixels.Slice(y * bitmap.RowBytes, stride);
            // Source row y goes to row height-1-y, which makes the positive-height header describe
            // the image bottom-up.
            var destination = buffer.AsSpan(headerSize + ((height - 1 - y) * stride), stride);
            source.CopyTo(destination);
        }

        var handle = AllocateGlobal(buffer);
        if (handle == 0)
        {
            return false;
        }

        if (SetClipboardData(CfDibV5, handle) != 0)
        {
            return true;
        }

        // A handle the clipboard refused is still owned by this process.
        GlobalFree(handle);
        return false;
    }

    /// <summary>
    /// Raw PNG bytes under the registered "PNG" format and only that.
    /// </summary>
    private static bool TrySetPng(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, quality: 100);

        if (encoded is null)
        {
            return false;
        }

        // Ownership of a successfully set handle passes to the system, and
        // freeing it after SetClipboardData is the classic use-after-free.
        // On failure the handle is still ours — nobody will free it for us,
        // so freeing is required here.
        var handle = AllocateGlobal(encoded.ToArray());
        if (handle == 0)
        {
            return false;
        }

        if (SetClipboardData(PngFormat, handle) != 0)
        {
            return true;
        }

        GlobalFree(handle);
        return false;
    }

    /// <summary>
    /// CF_HDROP with a single wide path.
    ///
    /// <para>
    /// The trailing <c>\0\0</c> (one null ends the path, the other ends the
    /// list) is not optional decoration: omit it and <c>DragQueryFile</c>
    /// walks off the buffer.
    /// </para>
    /// </summary>
    private static bool TrySetFileDrop(string path)
    {
        var handle = AllocateGlobal(BuildDropFilesBuffer(path));
        if (handle == 0)
        {
            return false;
        }

        if (SetClipboardData(CfHDrop, handle) != 0)
        {
            return true;
        }

        GlobalFree(handle);
        return false;
    }

    /// <summary>
    /// Exposed at internal scope so the CF_HDROP layout is unit-testable
    /// without a Win32 clipboard round trip.
    /// </summary>
    internal static byte[] BuildDropFilesBuffer(string path)
    {
        var headerSize = Marshal.SizeOf<DropFiles>();
        // UTF-16 with two nulls: one ends the path and one ends the list, matching WideChar = 1.
        var pathBytes = System.Text.Encoding.Unicode.GetBytes(path + "\0\0");

        var buffer = new byte[headerSize + pathBytes.Length];

        var header = new DropFiles
        {
            FilesOffset = (uint)headerSize,
            WideChar = 1,
        };

        MemoryMarshal.Write(buffer.AsSpan(0, headerSize), in header);
        pathBytes.CopyTo(buffer, headerSize);

        return buffer;
    }

    /// <summary>
    /// A movable global block is what the clipboard wants — fixed memory is
    /// refused by <c>SetClipboardData</c>.
    /// </summary>
    private static nint AllocateGlobal(byte[] data)
    {
        // The clipboard takes ownership of this block on success, so it is never freed after a
        // successful SetClipboardData.
        var handle = GlobalAlloc(GmemMoveable, (nuint)data.Length);
        if (handle == 0)
        {
            return 0;
        }

        var pointer = GlobalLock(handle);
        if (pointer == 0)
        {
            GlobalFree(handle);
            return 0;
        }

        try
        {
            Marshal.Copy(data, 0, pointer, data.Length);
        }
        finally
        {
            GlobalUnlock(handle);
        }

        return handle;
    }

    /// <summary>
    /// Copies a clipboard-owned global out. The handle is never freed here:
    /// ownership stays with the clipboard, and freeing it would break every
    /// later paste of the same data.
    /// </summary>
    private static byte[]? ReadGlobal(nint handle)
    {
        if (handle == 0)
        {
            return null;
        }

        // GlobalSize may round up beyond what the writer put there; decoders take the extra
        // trailing bytes.
        var size = (int)GlobalSize(handle);
        if (size <= 0)
        {
            return null;
        }

        var pointer = GlobalLock(handle);
        if (pointer == 0)
        {
            return null;
        }

        try
        {
            var data = new byte[size];
            Marshal.Copy(pointer, data, 0, size);
            return data;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// Reads a 24 or 32 bit CF_DIB: a <c>BITMAPINFOHEADER</c> followed by the pixels,
    /// bottom-up unless the height is negative, each row padded out to four bytes. The
    /// result is a premultiplied BGRA bitmap; a 24 bit source comes out opaque.
    /// </summary>
    internal static unsafe SKBitmap? DecodeDib(byte[] dib)
    {
        // The header comes from whatever application put the DIB on the clipboard, so
        // every length and dimension is checked before use, and anything malformed
        // gives null rather than an exception.
        try
        {
            var infoSize = Marshal.SizeOf<BitmapInfoHeader>();
            if (dib.Length < infoSize)
            {
                return null;
            }

            var header = MemoryMarshal.Read<BitmapInfoHeader>(dib);

            if (header.BitCount is not (32 or 24))
            {
                return null;
            }

            // int.MinValue is refused because its absolute value does not fit an int, and a zero
            // height would give an empty bitmap.
            if (header.Width <= 0 || header.Height == 0 || header.Height == int.MinValue)
            {
                return null;
            }

            var width = header.Width;
            var height = Math.Abs((long)header.Height);
            var topDown = header.Height < 0;
            var bytesPerPixel = header.BitCount / 8;

            // A hostile header must not become a huge allocation.
            if (width > MaxClipboardDimension || height > MaxClipboardDimension)
            {
                return null;
            }

            // Both sides under 32768 can still multiply to about a billion pixels; this caps the
            // product at 67108864, about 256 MB of BGRA.
            if ((long)width * height > MostClipboardPixelsWorthDecoding)
            {
                return null;
            }

            // Each row is padded out to a whole number of 32-bit words.
            var naturalRow = (long)width * bytesPerPixel;
            // Rounds up to a multiple of four: a 3 pixel 24 bit row is 9 bytes of colour stored as
            // 12.
            var rowBytes = (naturalRow + 3) & ~3L;

            // The pixels start after the header, as far in as its Size says, plus three colour
            // masks when a plain BITMAPINFOHEADER uses BI_BITFIELDS.
            var declared = header.Size > 0 ? (long)header.Size : infoSize;
            if (header.Compression == 3 && declared == infoSize)
            {
                declared += 12;
            }
            if (declared < 0 || declared > dib.Length)
            {
                return null;
            }

            // Computed in Int64, so the comparison cannot overflow.
            var needed = rowBytes * height;
            // With width and height capped at 32768 and a 24 or 32 bit row, needed stays well
            // inside Int64, so the sum with declared cannot wrap.
            if (dib.Length < declared + needed)
            {
                // Rejecting a Size larger than the blob keeps the pixel offset inside the array
                // before any slicing.
                return null;
            }

            // A DIB's alpha is straight, not premultiplied.
            var bitmap = new SKBitmap(new SKImageInfo(width, (int)height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            var pixels = bitmap.GetPixelSpan();
            var anyAlpha = false;

            for (var row = 0; row < height; row++)
            {
                // A positive height stores the bottom row first, so output row 0 reads the last
                // source row.
                var sourceRow = topDown ? (long)row : height - 1 - row;
                var source = dib.AsSpan((int)(declared + (sourceRow * rowBytes)), (int)rowBytes);

                for (var x = 0; x < width; x++)
                {
                    var sourcePixel = x * bytesPerPixel;
                    var destination = (row * bitmap.RowBytes) + (x * 4);

                    // The fixed block pins the pixel span on every pixel, so no pointer outlives a
                    // single write.
                    fixed (byte* destinationBase = &pixels.GetPinnableReference())
                    {
                        destinationBase[destination] = source[sourcePixel];
                        destinationBase[destination + 1] = source[sourcePixel + 1];
                        destinationBase[destination + 2] = source[sourcePixel + 2];
                        // A 24 bit source has no alpha byte, so every pixel is written fully
                        // opaque.
                        destinationBase[destination + 3] =
                            bytesPerPixel == 4 ? source[sourcePixel + 3] : (byte)0xFF;
                        anyAlpha |= destinationBase[destination + 3] != 0;
                    }
                }
            }

            // A 32 bit DIB whose fourth byte is zero throughout leaves that byte unused, as most
            // programs do, so the image is opaque rather than wholly transparent.
            if (!anyAlpha)
            {
                fixed (byte* opaque = &pixels.GetPinnableReference())
                {
                    for (var alpha = 3; alpha < pixels.Length; alpha += 4)
                    {
                        opaque[alpha] = 0xFF;
                    }
                }
            }

            return bitmap;
        }
        catch (Exception)
        {
            // Malformed clipboard data means no image, not a crash.
            return null;
        }
    }
}
