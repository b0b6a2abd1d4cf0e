using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// ICO: one or more pictures in several sizes that Windows picks from when it needs an icon.
/// </summary>
/// <remarks>
/// The detail that catches people is that each entry inside has <i>its own</i> encoding choice:
/// sizes of 64 and up are stored as PNG, while smaller ones are an uncompressed DIB - the same
/// kind of pixels a <see cref="BmpEncoder"/> writes, scanlines bottom-up - followed by a mask of
/// their own. Because the DIB height field counts that mask as well as the picture, it is the
/// picture's height <i>times two</i>.
/// </remarks>
public sealed class IcoEncoder : IImageEncoder
{
    /// <summary>At and above this size an entry is PNG, below it an uncompressed DIB.</summary>
    private const int PngThreshold = 64;

    /// <summary>
    /// Size of one ICONDIRENTRY.
    /// </summary>
    private const int DirectoryEntrySize = 16;

    /// <summary>
    /// Size of a BITMAPINFOHEADER.
    /// </summary>
    private const int InfoHeaderSize = 40;

    public ImageFormat Format => ImageFormat.Ico;

    public ExportResult Encode(IReadOnlyList<SKBitmap> images, Stream destination, ExportOptions options)
    {
        var failed = EncoderSupport.Check(Format, images, destination, options);
        if (failed is not null)
        {
            return failed;
        }

        var source = images[0];
        // Ascending and distinct. The directory and the data follow this order.
        var sizes = ChooseSizes(source, options.IconSizes);

        if (sizes.Count == 0)
        {
            return ExportResult.Fail(Format, ExportFailure.InvalidOptions,
                "None of the chosen icon sizes could be produced from this image.");
        }

        // Lengths are measured from here, so the destination must report Position but need not be
        // at its start.
        var start = destination.Position;

        try
        {
            var entries = new List<byte[]>(sizes.Count);

            foreach (var size in sizes)
            {
                using var fitted = FitToSquare(source, size);
                // Every entry is encoded into memory first, because the directory ahead of the
                // data needs each one's length and offset.
                entries.Add(size >= PngThreshold ? EncodeAsPng(fitted) : EncodeAsDib(fitted, size));
            }

            using var output = new BinaryWriter(destination, System.Text.Encoding.ASCII, leaveOpen: true);

            // ICONDIR.
            output.Write((ushort)0);
            // Type 1 is an icon; 2 would be a cursor.
            output.Write((ushort)1);
            output.Write((ushort)entries.Count);

            // The data starts after the 6-byte ICONDIR and one 16-byte entry per size. Three sizes
            // put the first image at 6 + 48 = 54.
            var offset = 6 + (entries.Count * DirectoryEntrySize);
            for (var i = 0; i < entries.Count; i++)
            {
                var size = sizes[i];

                // 256 does not fit in a byte, and 0 is how the format says "256 or wider".
                output.Write((byte)(size == 256 ? 0 : size));
                // Width and height are always equal, since every entry is a square.
                output.Write((byte)(size == 256 ? 0 : size));
                output.Write((byte)0);                  // no palette
                output.Write((byte)0);                  // reserved
                output.Write((ushort)1);                // planes
                output.Write((ushort)32);               // bits per pixel
                output.Write(entries[i].Length);
                // Offsets count from the ICONDIR, not from the start of the stream.
                output.Write(offset);
                offset += entries[i].Length;
            }

            foreach (var entry in entries)
            {
                output.Write(entry);
            }

            output.Flush();
            destination.Flush();

            return ExportResult.Ok(Format, destination.Position - start, imageCount: entries.Count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors reach here. A failed PNG encoding is thrown out of this
            // method.
            return ExportResult.Fail(Format, ExportFailure.WriteFailed,
                "The icon could not be written: " + ex.Message);
        }
    }

    /// <summary>Each requested size that the picture is large enough to be rather than stretched.</summary>
    private static List<int> ChooseSizes(SKBitmap source, IReadOnlyList<int> requested)
    {
        var longest = Math.Max(source.Width, source.Height);

        var sizes = requested
            .Where(static s => s is > 0 and <= 256)
            .Where(s => s <= longest)
            .Distinct()
            .Order()
            .ToList();

        // An image smaller than every offered size would otherwise give the app an icon file with
        // nothing in it - offer the largest size it can honestly manage.
        if (sizes.Count == 0 && longest > 0)
        {
            // Example: a 20 × 10 picture asked only for 32 gets a single 20 entry. A picture with
            // no pixels gets no sizes, and Encode fails.
            sizes.Add(Math.Min(longest, 256));
        }

        return sizes;
    }

    /// <summary>
    /// The whole image, centred and scaled to fit a transparent square of <paramref name="size"/>.
    /// </summary>
    /// <remarks>
    /// Cropping would be what a camera app does, but an exporter that quietly removes half an
    /// image is worse than one that letterboxes it.
    /// </remarks>
    private static SKBitmap FitToSquare(SKBitmap source, int size)
    {
        var bitmap = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));

        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);

            // Example: 200 × 100 fitted into 64 scales by 0.32 to 64 × 32, placed 16 pixels down.
            var scale = Math.Min((float)size / source.Width, (float)size / source.Height);
            var width = source.Width * scale;
            var height = source.Height * scale;
            var destination = SKRect.Create((size - width) / 2f, (size - height) / 2f, width, height);

            using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            canvas.DrawBitmap(source, destination, paint);
        }

        return bitmap;
    }

    /// <summary>A complete PNG file, which is exactly what the entry holds.</summary>
    private static byte[] EncodeAsPng(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100)
                         ?? throw new InvalidOperationException("The icon entry could not be encoded as PNG.");
        return data.ToArray();
    }

    /// <summary>
    /// An icon entry as a device-independent bitmap: header, bottom-up colour rows, and then the
    /// mask Windows reads to know which pixels to leave out.
    /// </summary>
    private static byte[] EncodeAsDib(SKBitmap bitmap, int size)
    {
        var pixels = PixelBuffer.From(bitmap, true, SKColors.Transparent);

        // Each mask row is padded to four bytes the same way BI_RGB rows are, from 1 bit a pixel.
        var maskStride = ((size + 31) / 32) * 4;
        var colourBytes = size * size * 4;
        var maskBytes = maskStride * size;

        using var buffer = new MemoryStream(InfoHeaderSize + colourBytes + maskBytes);
        using var writer = new BinaryWriter(buffer);

        // BITMAPINFOHEADER, whose height is double the picture's - Windows reads the doubled
        // height as "one picture, then its mask", not as two stacked pictures.
        writer.Write(InfoHeaderSize);
        writer.Write(size);
        writer.Write(size * 2);
        writer.Write((short)1);                 // planes
        writer.Write((short)32);                // bits per pixel
        writer.Write(0);                        // no compression
        // The image-size field covers the colour rows and the mask together.
        writer.Write(colourBytes + maskBytes);
        writer.Write(0);                        // horizontal resolution (unused by icons)
        writer.Write(0);                        // vertical resolution
        writer.Write(0);                        // palette entries used
        writer.Write(0);                        // important colours

        var row = new byte[size * 4];

        // DIBs are bottom-up, so the picture is written from its last row to its first.
        for (var y = size - 1; y >= 0; y--)
        {
            // Each row starts at a multiple of Stride, so any padding in the buffer is skipped.
            var source = (y * pixels.Stride);
            var target = 0;
            for (var x = 0; x < size; x++)
            {
                row[target++] = pixels.Rgba[source + 2];    // DIBs are BGRA
                row[target++] = pixels.Rgba[source + 1];
                row[target++] = pixels.Rgba[source];
                row[target++] = pixels.Rgba[source + 3];
                source += 4;
            }

            writer.Write(row);
        }

        // The mask: a set bit marks a fully transparent pixel.
        var maskRow = new byte[maskStride];
        for (var y = size - 1; y >= 0; y--)
        {
            Array.Clear(maskRow);
            var source = y * pixels.Stride;

            for (var x = 0; x < size; x++)
            {
                // Only fully transparent pixels are masked. Partial alpha is carried by the alpha
                // byte of the colour rows.
                if (pixels.Rgba[source + 3] == 0)
                {
                    // Bit 7 of each byte is the leftmost of its eight pixels.
                    maskRow[x / 8] |= (byte)(0x80 >> (x % 8));
                }

                source += 4;
            }

            writer.Write(maskRow);
        }

        writer.Flush();
        return buffer.ToArray();
    }
}
