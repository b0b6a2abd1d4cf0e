using System;
using System.Collections.Generic;
using System.IO;

namespace Zenrenor.Core.Export;

/// <summary>
/// Encodes images as uncompressed Windows bitmaps.
///
/// <para>
/// A capture with transparent pixels is written as 32-bit BGRA behind a BITMAPV5HEADER,
/// with bit-field masks naming the red, green, blue and alpha channels and straight
/// (not premultiplied) alpha. A capture with no transparent pixel is flattened over the
/// matte and written as 24-bit BGR behind a BITMAPINFOHEADER, since an all-opaque alpha
/// byte would only inflate the file.
/// </para>
///
/// <para>
/// Rows are written bottom-up, following the buffer's stride, and Skia's red-green-blue-alpha
/// byte order is rearranged into the blue-green-red(-alpha) order the format uses.
/// </para>
/// </summary>
public sealed class BmpEncoder : IImageEncoder
{
    // Two headers: the file's own and the DIB's.
    private const int FileHeaderSize = 14;   // BITMAPFILEHEADER
    private const int InfoHeaderSize = 40;   // BITMAPINFOHEADER
    private const int V5HeaderSize = 124;    // BITMAPV5HEADER

    private const int CompressionRgb = 0;
    private const int CompressionBitFields = 3;

    public ImageFormat Format => ImageFormat.Bmp;

    public ExportResult Encode(IReadOnlyList<SkiaSharp.SKBitmap> images, Stream destination, ExportOptions options)
    {
        // A refusal comes back as a result rather than an exception, and nothing is written to the
        // stream in that case.
        ExportResult? refusal = EncoderSupport.Check(Format, images, destination, options);
        if (refusal is not null)
        {
            return refusal;
        }

        // A bitmap holds one image. Single-frame is the honest behaviour, because the
        // container has no notion of pages.
        PixelBuffer transparent = PixelBuffer.From(images[0], keepAlpha: true, options.Matte);
        // This check alone picks the layout: any see-through pixel means 32-bit with alpha,
        // otherwise 24-bit.
        bool keepAlpha = transparent.HasTransparency();

        // With nothing transparent the alpha channel carries nothing but opacity, so the
        // image is taken flattened over the matte and written without alpha.
        PixelBuffer buffer = keepAlpha ? transparent : PixelBuffer.From(images[0], keepAlpha: false, options.Matte);

        // Sizes are measured from here, so the byte count in the result covers only what this call
        // appended, even when the stream did not start at zero.
        long start = destination.Position;
        try
        {
            if (keepAlpha)
            {
                Write32Bit(buffer, destination, options);
            }
            else
            {
                Write24Bit(buffer, destination, options);
            }
            destination.Flush();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ExportResult.Fail(Format, ExportFailure.WriteFailed, "The bitmap could not be written: " + ex.Message);
        }

        return ExportResult.Ok(Format, destination.Position - start, null, 1);
    }

    /// <summary>Opaque bitmap: a BITMAPINFOHEADER and 24-bit BGR rows, bottom-up,
    /// each padded out to four bytes.</summary>
    private static void Write24Bit(PixelBuffer buffer, Stream destination, ExportOptions options)
    {
        // Rounds the row up to a multiple of four. For example, width 5 gives 15 bytes, padded to
        // 16.
        int rowStride = (buffer.Width * 3 + 3) & -4;       // 24 bits per pixel, padded to 4 bytes
        int imageSize = rowStride * buffer.Height;

        // The writer leaves the stream open so the caller still owns it. Only bytes and integers
        // are written, so the encoding is never used.
        using var writer = new BinaryWriter(destination, System.Text.Encoding.ASCII, leaveOpen: true);

        // The pixel data starts right after the two headers, at byte 54. For example, a 5×2 image
        // has 32 bytes of pixels, making a file of 86 bytes.
        WriteFileHeader(writer, FileHeaderSize + InfoHeaderSize, imageSize);

        writer.Write(InfoHeaderSize);                      // biSize
        writer.Write(buffer.Width);                        // biWidth
        writer.Write(buffer.Height);                       // biHeight  (positive: bottom-up)
        writer.Write((short)1);                            // biPlanes
        writer.Write((short)24);                           // biBitCount
        writer.Write(CompressionRgb);                      // biCompression
        writer.Write(imageSize);                           // biSizeImage
        writer.Write(PixelsPerMetre(options.Dpi));         // biXPelsPerMeter
        writer.Write(PixelsPerMetre(options.Dpi));         // biYPelsPerMeter
        writer.Write(0);                                   // biClrUsed
        writer.Write(0);                                   // biClrImportant

        // BGR rows, bottom-up, padded out to the 4-byte boundary the format requires.
        byte[] row = new byte[rowStride];
        // A positive height means the first stored row is the bottom one, so the loop starts at
        // the last source row.
        for (int y = buffer.Height - 1; y >= 0; y--)
        {
            // Source rows follow the buffer's stride, which may be wider than width × 4, so each
            // row's start is computed and never carried over from the row before.
            int source = y * buffer.Stride;
            int target = 0;
            for (int x = 0; x < buffer.Width; x++)
            {
                // The source holds red, green, blue, alpha at offsets 0 to 3. Alpha is dropped
                // here because this buffer is already flattened.
                row[target++] = buffer.Rgba[source + 2];   // blue
                row[target++] = buffer.Rgba[source + 1];   // green
                row[target++] = buffer.Rgba[source + 0];   // red
                source += 4;
            }

            // Padding stays zero; the reader ignores it but the file should not be noisy.
            for (; target < rowStride; target++)
            {
                row[target] = 0;
            }

            writer.Write(row);
        }

        writer.Flush();
    }

    /// <summary>Transparent bitmap: a BITMAPV5HEADER with bit-field masks, the sRGB
    /// colour space, no ICC profile, and 32-bit BGRA rows with straight alpha, bottom-up.</summary>
    private static void Write32Bit(PixelBuffer buffer, Stream destination, ExportOptions options)
    {
        // Four bytes per pixel always land on a 4-byte boundary, so the stored row is exactly
        // width × 4.
        int rowStride = buffer.Width * 4;                  // 32 bits per pixel aligns to 4 by itself
        int imageSize = rowStride * buffer.Height;

        using var writer = new BinaryWriter(destination, System.Text.Encoding.ASCII, leaveOpen: true);

        // The pixel data starts at byte 138, after the 14-byte file header and the 124-byte V5
        // header.
        WriteFileHeader(writer, FileHeaderSize + V5HeaderSize, imageSize);

        // --- BITMAPV5HEADER ---
        writer.Write(V5HeaderSize);                        // bV5Size
        writer.Write(buffer.Width);                        // bV5Width
        writer.Write(buffer.Height);                       // bV5Height  (positive: bottom-up)
        writer.Write((short)1);                            // bV5Planes
        writer.Write((short)32);                           // bV5BitCount
        writer.Write(CompressionBitFields);                // bV5Compression: the masks below are authoritative
        writer.Write(imageSize);                           // bV5SizeImage
        writer.Write(PixelsPerMetre(options.Dpi));         // bV5XPelsPerMeter
        writer.Write(PixelsPerMetre(options.Dpi));         // bV5YPelsPerMeter
        writer.Write(0);                                   // bV5ClrUsed
        writer.Write(0);                                   // bV5ClrImportant

        // Channel masks for little-endian BGRA pixels, alpha included.
        writer.Write(0x00FF0000u);   // bV5RedMask
        writer.Write(0x0000FF00u);   // bV5GreenMask
        writer.Write(0x000000FFu);   // bV5BlueMask
        writer.Write(0xFF000000u);   // bV5AlphaMask

        writer.Write(0x73524742u);   // bV5CSType: 'sRGB'
        for (int i = 0; i < 9; i++)
        {
            writer.Write(0);         // bV5Endpoints: three CIEXYZ triples, unused
        }
        writer.Write(0);             // bV5GammaRed : unused for sRGB
        writer.Write(0);             // bV5GammaGreen
        writer.Write(0);             // bV5GammaBlue
        writer.Write(2);             // bV5Intent: LCS_GM_GRAPHICS
        writer.Write(0);             // bV5ProfileData  (0: no ICC profile data)
        writer.Write(0);             // bV5ProfileSize
        writer.Write(0);             // bV5Reserved

        // BGRA rows, bottom-up; four bytes per pixel need no padding.
        byte[] row = new byte[buffer.Width * 4];
        for (int y = buffer.Height - 1; y >= 0; y--)
        {
            int source = y * buffer.Stride;
            int target = 0;
            for (int x = 0; x < buffer.Width; x++)
            {
                row[target++] = buffer.Rgba[source + 2];   // blue
                row[target++] = buffer.Rgba[source + 1];   // green
                row[target++] = buffer.Rgba[source + 0];   // red
                row[target++] = buffer.Rgba[source + 3];   // alpha
                source += 4;
            }

            writer.Write(row);
        }

        writer.Flush();
    }

    /// <summary>The shared file header: BM, the total file size, two reserved zeros,
    /// and the pixel data's offset.</summary>
    private static void WriteFileHeader(BinaryWriter writer, int pixelOffset, int imageSize)
    {
        writer.Write((byte)'B');   // bfType: 'BM'
        writer.Write((byte)'M');
        // bfSize is the whole file: both headers plus the pixel rows.
        writer.Write(pixelOffset + imageSize);
        writer.Write((short)0);    // bfReserved1
        writer.Write((short)0);    // bfReserved2
        writer.Write(pixelOffset); // bfOffBits
    }

    /// <summary>Dots per inch becomes pixels per metre, which is what the format counts.</summary>
    private static int PixelsPerMetre(int dpi) => (int)Math.Round(dpi / 0.0254);
}
