using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Writes a single image as an uncompressed baseline TIFF, little-endian, in one strip.
/// </summary>
/// <remarks>
/// Like <see cref="BmpEncoder"/>, an image with a transparent pixel keeps its alpha as a fourth,
/// unassociated sample; an opaque one is flattened over the matte and written as plain RGB.
/// </remarks>
public sealed class TiffEncoder : IImageEncoder
{
    private const ushort TypeShort = 3;
    private const ushort TypeLong = 4;
    private const ushort TypeRational = 5;

    public ImageFormat Format => ImageFormat.Tiff;

    public ExportResult Encode(IReadOnlyList<SKBitmap> images, Stream destination, ExportOptions options)
    {
        ExportResult? refusal = EncoderSupport.Check(Format, images, destination, options);
        if (refusal is not null)
            return refusal;

        PixelBuffer transparent = PixelBuffer.From(images[0], keepAlpha: true, options.Matte);
        bool keepAlpha = transparent.HasTransparency();
        PixelBuffer buffer = keepAlpha ? transparent : PixelBuffer.From(images[0], keepAlpha: false, options.Matte);

        long start = destination.Position;
        try
        {
            Write(buffer, keepAlpha, destination, options.Dpi);
            destination.Flush();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ExportResult.Fail(Format, ExportFailure.WriteFailed, "The TIFF could not be written: " + ex.Message);
        }

        return ExportResult.Ok(Format, destination.Position - start, null, 1);
    }

    private static void Write(PixelBuffer buffer, bool keepAlpha, Stream destination, int dpi)
    {
        int samples = keepAlpha ? 4 : 3;
        int stripSize = buffer.Width * buffer.Height * samples;

        // Layout: 8-byte header, the strip, then the extra values (bits per sample, two
        // resolutions) and last the directory.
        const int stripOffset = 8;
        int bitsOffset = stripOffset + stripSize;
        bitsOffset += bitsOffset & 1;                    // TIFF values start on a word boundary
        int xResOffset = bitsOffset + samples * 2;
        int yResOffset = xResOffset + 8;
        int ifdOffset = yResOffset + 8;

        using var writer = new BinaryWriter(destination, System.Text.Encoding.ASCII, leaveOpen: true);

        writer.Write((byte)'I');                         // little-endian
        writer.Write((byte)'I');
        writer.Write((ushort)42);
        writer.Write(ifdOffset);

        if (keepAlpha)
        {
            writer.Write(buffer.Rgba, 0, stripSize);
        }
        else
        {
            byte[] row = new byte[buffer.Width * 3];
            for (int y = 0; y < buffer.Height; y++)
            {
                int source = y * buffer.Stride;
                for (int x = 0, target = 0; x < buffer.Width; x++, source += 4)
                {
                    row[target++] = buffer.Rgba[source];
                    row[target++] = buffer.Rgba[source + 1];
                    row[target++] = buffer.Rgba[source + 2];
                }
                writer.Write(row);
            }
        }
        if ((stripOffset + stripSize & 1) != 0)
            writer.Write((byte)0);

        for (int i = 0; i < samples; i++)
            writer.Write((ushort)8);
        writer.Write(dpi);                               // XResolution = dpi / 1
        writer.Write(1);
        writer.Write(dpi);                               // YResolution
        writer.Write(1);

        // The directory: tags in ascending order, then a zero link to say there is no next image.
        var entries = new List<(ushort Tag, ushort Type, int Count, int Value)>
        {
            (256, TypeLong, 1, buffer.Width),            // ImageWidth
            (257, TypeLong, 1, buffer.Height),           // ImageLength
            (258, TypeShort, samples, bitsOffset),       // BitsPerSample
            (259, TypeShort, 1, 1),                      // Compression: none
            (262, TypeShort, 1, 2),                      // PhotometricInterpretation: RGB
            (273, TypeLong, 1, stripOffset),             // StripOffsets
            (277, TypeShort, 1, samples),                // SamplesPerPixel
            (278, TypeLong, 1, buffer.Height),           // RowsPerStrip
            (279, TypeLong, 1, stripSize),               // StripByteCounts
            (282, TypeRational, 1, xResOffset),          // XResolution
            (283, TypeRational, 1, yResOffset),          // YResolution
            (284, TypeShort, 1, 1),                      // PlanarConfiguration: chunky
            (296, TypeShort, 1, 2),                      // ResolutionUnit: inch
        };
        if (keepAlpha)
            entries.Add((338, TypeShort, 1, 2));         // ExtraSamples: unassociated alpha

        writer.Write((ushort)entries.Count);
        foreach (var (tag, type, count, value) in entries)
        {
            writer.Write(tag);
            writer.Write(type);
            writer.Write(count);
            // A single SHORT sits in the first two bytes of the value field.
            if (type == TypeShort && count == 1)
            {
                writer.Write((ushort)value);
                writer.Write((ushort)0);
            }
            else
            {
                writer.Write(value);
            }
        }
        writer.Write(0);
        writer.Flush();
    }
}
