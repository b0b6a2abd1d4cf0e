using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Writes a GIF — a single picture in at most 256 colours.
///
/// <para>A GIF has two limits worth saying plainly:</para>
/// <list type="bullet">
/// <item>The palette holds at most 256 colours, so the image is quantised by
/// <see cref="Quantiser"/>.</item>
/// <item>Transparency is one-bit: a pixel is either fully there or not. There
/// is no translucency to preserve, so anything in between is given an opinion
/// at <see cref="AlphaThreshold"/>. A GIF written from this editor will never
/// have a soft edge, by the format rather than by accident.</item>
/// </list>
/// </summary>
public sealed class GifEncoder : IImageEncoder
{
    public ImageFormat Format => ImageFormat.Gif;

    private const byte ExtensionIntroducer = 0x21;
    private const byte GraphicControlLabel = 0xF9;
    private const byte ImageSeparator = 0x2C;
    private const byte Trailer = 0x3B;
    private const byte AlphaThreshold = 128;

    public ExportResult Encode(IReadOnlyList<SKBitmap> images, Stream destination,
        ExportOptions options)
    {
        // A failure from the shared checks is returned as is, before anything is read from the
        // image or written to the stream.
        if (EncoderSupport.Check(Format, images, destination, options) is { } failure)
            return failure;

        // Alpha is kept so the quantiser can give transparent pixels their own
        // palette index.
        PixelBuffer flattened = PixelBuffer.From(images[0], keepAlpha: true, options.Matte);
        // The screen and image descriptors store width and height as 16-bit values. A side of
        // 65,536 would wrap to 0 when cast, so it is refused before writing.
        if (flattened.Width > ushort.MaxValue || flattened.Height > ushort.MaxValue)
        {
            return ExportResult.Fail(Format, ExportFailure.InvalidOptions,
                $"GIF cannot describe an image larger than {ushort.MaxValue} pixels on a side. " +
                $"This one is {flattened.Width}x{flattened.Height}. Use PNG instead.");
        }

        // The byte count is measured from wherever the stream already stood. Content the caller
        // wrote earlier is therefore not counted as part of the GIF.
        long start = destination.Position;
        try
        {
            QuantisedImage quantised = Quantiser.Reduce(flattened, AlphaThreshold);
            Write(quantised, flattened.Width, flattened.Height, destination);
            // Buffered bytes are flushed inside the try, so a write error that surfaces at flush
            // still becomes a failed result.
            destination.Flush();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ExportResult.Fail(Format, ExportFailure.WriteFailed,
                "The GIF could not be written: " + ex.Message);
        }
        // A failure that is not an IO or access error propagates from the try as an exception
        // rather than becoming a result.
        return ExportResult.Ok(Format, destination.Position - start);
    }

    /// <summary>Writes the file: header, palette, the one image, trailer.</summary>
    private static void Write(QuantisedImage image, int width, int height, Stream destination)
    {
        using BinaryWriter writer = new(destination, System.Text.Encoding.ASCII, leaveOpen: true);

        // GIF palettes are powers of two, between 2 and 256 entries, so the
        // quantiser's palette is rounded up to the next one.
        int bits = 1;
        while ((1 << bits) < image.Palette.Length) bits++;
        // For example, a 5-colour palette gives bits 3 and 8 entries. A 1-colour palette still
        // gives bits 1 and 2 entries, the format's minimum.
        int entries = 1 << bits;

        // --- Header: the screen descriptor is the image's size, because this
        // editor makes one image and the descriptor exists to describe a screen
        // several images can share.
        writer.Write("GIF89a"u8.ToArray());
        // BinaryWriter writes ushort little-endian, which is the byte order GIF expects.
        writer.Write((ushort)width);
        writer.Write((ushort)height);
        // Packed: global palette present, colour resolution and the palette's
        // size both as bits per entry minus one, sorting off.
        writer.Write((byte)(0x80 | ((bits - 1) << 4) | (bits - 1)));
        writer.Write((byte)0);                      // background colour index
        writer.Write((byte)0);                      // pixel aspect ratio: unspecified

        for (int i = 0; i < entries; i++)
        {
            // Padding entries, when the colour count is not a power of two, are
            // black — they are unreachable.
            SKColor color = i < image.Palette.Length ? image.Palette[i] : SKColors.Black;
            writer.Write(color.Red);
            writer.Write(color.Green);
            writer.Write(color.Blue);
        }

        // --- Graphic control: the transparent index if there is one.
        if (image.TransparentIndex is { } index)
        {
            writer.Write(ExtensionIntroducer);
            writer.Write(GraphicControlLabel);
            writer.Write((byte)4);                  // block size, fixed by the format
            writer.Write((byte)0x01);               // transparency flag set, disposal 0
            writer.Write((ushort)0);                // delay: not an animation
            // The index fits a byte because the palette has at most 256 entries.
            writer.Write((byte)index);
            writer.Write((byte)0);                  // terminator
        }

        // --- Image descriptor: the whole screen, in the palette's own colours.
        writer.Write(ImageSeparator);
        writer.Write((ushort)0);                    // left
        writer.Write((ushort)0);                    // top
        writer.Write((ushort)width);
        writer.Write((ushort)height);
        writer.Write((byte)0);                      // no local palette, not interlaced

        // --- The picture, as LZW bytes.
        int lzwMinimumCodeSize = Math.Max(2, bits);
        // GIF does not allow a minimum code size of 1, so 2-colour images still start LZW at 2
        // bits. The decoder reads this value to know the starting code width.
        writer.Write((byte)lzwMinimumCodeSize);
        LzwCompressor.Compress(image.Indices, lzwMinimumCodeSize, writer);
        // The compressor writes the data sub-blocks. This zero-length block closes them.
        writer.Write((byte)0);                      // a zero-length block ends the image

        // The trailer must come last. Without it, readers may treat the file as truncated.
        writer.Write(Trailer);
        writer.Flush();
    }
}
