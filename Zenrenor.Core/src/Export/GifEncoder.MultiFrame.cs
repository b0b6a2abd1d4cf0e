using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// GIF: up to 256 colours per image, one image per saved selection.
/// </summary>
/// <remarks>
/// Two details are easy to get wrong and a GIF decoder will still read the file either way, so
/// neither shows up as an error - the animation just plays too fast or goes garbled part-way.
///
/// *Frame time.* GIF stores a frame's delay in hundredths of a second and browsers clamp anything
/// below 2 hundredths (20 ms) up to 100 ms - historically, "clamp below 0.02s and default to 100",
/// which means a value of 0 or 1 (the most common values in the wild) freezes the animation at
/// 10 fps rather than going fast. The UI only offers multiples of 20 ms precisely so the exported
/// file agrees with what the preview played.
///
/// *Anti-patching.* Frames after the first that are allowed to leave their left/top corner can be
/// stored with the vertical coordinate flipped on some decoders (vertical should be measured from
/// the top, but some honoured it from the bottom), which reports the patch as a different
/// vertical offset and draws it in the wrong place. Whole-screen frames, which is what this
/// exporter always writes, sidestep the problem entirely.
/// </remarks>
public sealed class GifEncoder : IImageEncoder
{
    /// <summary>The NETSCAPE2.0 loop-count extension is what makes the frames repeat at all.</summary>
    private const int LoopForever = 0;

    public ImageFormat Format => ImageFormat.Gif;

    /// <summary>GIF89a, because that is what carries both the graphics control and the loop count.</summary>
    private static readonly byte[] Version = [(byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a'];

    public ExportResult Encode(IReadOnlyList<SKBitmap> images, Stream destination, ExportOptions options)
    {
        var failed = EncoderSupport.Check(Format, images, destination, options);
        if (failed is not null)
        {
            return failed;
        }

        // Every frame is fitted to the first frame's size, after clamping to what the format can
        // hold.
        var (width, height) = FormatProfile.ClampToCodecLimits(images[0].Width, images[0].Height);
        // Position is read before writing so the reported size covers only this file; the stream
        // must support it.
        var start = destination.Position;

        try
        {
            var frames = new QuantisedImage[images.Count];

            for (var i = 0; i < images.Count; i++)
            {
                // Frames of different sizes are rare enough - saved selections are made from one
                // captured image - that matching the first frame is simpler than the complication
                // of every frame carrying its own logical screen descriptor.
                var resized = images[i].Width == width && images[i].Height == height
                    ? images[i]
                    : ImageProcessing.Resize(images[i], width, height);

                try
                {
                    frames[i] = Quantiser.Reduce(PixelBuffer.From(resized), options.Fidelity.AlphaThreshold);
                }
                finally
                {
                    // Only a copy made here is disposed. The caller's bitmaps stay its own.
                    if (!ReferenceEquals(resized, images[i]))
                    {
                        resized.Dispose();
                    }
                }
            }

            using var output = new BinaryWriter(destination, System.Text.Encoding.ASCII, leaveOpen: true);

            output.Write(Version);
            output.Write((ushort)width);
            output.Write((ushort)height);

            // No global colour table: every frame carries its own, which is what lets each one hold
            // up to 256 colours instead of the whole file sharing 256.
            output.Write((byte)0x00);
            output.Write((byte)0);             // background colour index
            output.Write((byte)0);             // pixel aspect ratio

            // A single image gets no loop extension and is written as a still.
            if (images.Count > 1)
            {
                // NETSCAPE2.0 application extension.
                output.Write((byte)0x21);        // extension introducer
                output.Write((byte)0xFF);        // application extension label
                output.Write((byte)11);          // block size
                output.Write("NETSCAPE2.0"u8);
                output.Write((byte)3);           // sub-block length
                output.Write((byte)1);           // always 1 for the loop count
                // A loop count of 0 means repeat forever.
                output.Write((ushort)LoopForever);
                output.Write((byte)0);           // sub-block terminator
            }

            // Milliseconds become hundredths, rounded to nearest with ties to even: 100 ms gives
            // 10, 25 ms gives 2 and 35 ms gives 4. The clamp keeps the value within the field's 16
            // bits.
            var delay = Math.Clamp((int)Math.Round(options.GifFrameDelay.TotalMilliseconds / 10.0),
                0, ushort.MaxValue);

            for (var i = 0; i < frames.Length; i++)
            {
                var frame = frames[i];
                // Example: 200 colours need 8 bits, while 5 colours take the minimum of 3.
                var pot = PaletteSize(frame.Palette.Length);

                output.Write((byte)0x21);        // extension introducer
                output.Write((byte)0xF9);        // graphic control extension
                output.Write((byte)4);           // block size
                // Disposal 2 ("restore to background") stops one frame's pixels from carrying
                // through into the next. Bit 0 is the transparency flag.
                output.Write((byte)((2 << 2) | (frame.TransparentIndex is null ? 0 : 1)));
                output.Write((ushort)delay);
                // Written even without the flag, in which case decoders ignore it.
                output.Write((byte)(frame.TransparentIndex ?? 0));
                output.Write((byte)0);           // block terminator

                output.Write((byte)0x2C);        // image descriptor
                output.Write((ushort)0);         // left
                output.Write((ushort)0);         // top
                output.Write((ushort)width);
                output.Write((ushort)height);
                // The field holds bits minus one, so 3 bits is stored as 2 and means 8 entries.
                output.Write((byte)(0x80 | (pot - 1))); // local colour table, unsorted

                // The table is at least eight entries - a one-entry local table is legal GIF but a
                // known way of tripping up decoders that assume the palette is non-trivial.
                for (var c = 0; c < (1 << pot); c++)
                {
                    // Entries beyond the palette are black padding, and no index points at them.
                    var colour = c < frame.Palette.Length ? frame.Palette[c] : SKColors.Black;
                    output.Write((byte)colour.Red);
                    output.Write((byte)colour.Green);
                    output.Write((byte)colour.Blue);
                }

                // The same value goes to the compressor, because the decoder derives the clear and
                // end codes from this byte. Every index is below the palette size, which is at
                // most 1 << pot, so each one fits.
                output.Write((byte)Math.Max(2, pot)); // LZW minimum code size
                LzwCompressor.Compress(frame.Indices, Math.Max(2, pot), output);
                // A zero-length sub-block ends the image data the compressor wrote.
                output.Write((byte)0);           // block terminator
            }

            output.Write((byte)0x3B);            // trailer
            output.Flush();
            destination.Flush();

            return ExportResult.Ok(Format, destination.Position - start, imageCount: frames.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ExportResult.Fail(Format, ExportFailure.WriteFailed,
                "The GIF could not be written: " + ex.Message);
        }
    }

    /// <summary>Bits for the local colour table: at least 3, and at most 8 for a palette of 256.</summary>
    private static int PaletteSize(int colours)
    {
        // Example: 9 colours give 4 bits, a 16-entry table.
        var bits = 3;
        while ((1 << bits) < colours)
        {
            bits++;
        }

        return bits;
    }
}
