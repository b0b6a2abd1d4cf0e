using SkiaSharp;

namespace Zenrenor.Core.Recording;

/// <summary>
/// Writes recorded frames out as one animated GIF.
///
/// GIF89a is old: 256 colours per frame, 1-bit transparency, whole-frame
/// delays. A captured screen is anti-aliased text and gradients, so the frame
/// has to be quantised down to 256 colours and the timing is rounded.
/// </summary>
public static class AnimatedGifEncoder
{
    /// <summary>The frame rate recordings are exported at by default.</summary>
    public const int DefaultTargetFramesPerSecond = 12;

    /// <summary>
    /// The palette size cap applied during quantisation, which also keeps every index within a
    /// single byte.
    /// </summary>
    private const int MaximumColours = 256;

    /// <summary>Encodes the frames to a stream, returning what it wrote.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="frames"/> or <paramref name="destination"/> is null.</exception>
    public static GifEncodeResult Encode(IEnumerable<GifSourceFrame> frames, Stream destination, GifEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(destination);
        options ??= GifEncodeOptions.Default;

        // Pulled by hand so the first frame can fix the size and catch an empty sequence before
        // anything is written. The frames are enumerated only once, so a lazy or one-shot sequence
        // is fine.
        using var ordered = frames.GetEnumerator();
        if (!ordered.MoveNext())
        {
            return GifEncodeResult.Fail("There were no frames to encode.");
        }

        var first = ordered.Current;
        var width = first.Bitmap.Width;
        var height = first.Bitmap.Height;

        if (width <= 0 || height <= 0)
        {
            return GifEncodeResult.Fail("A frame had no pixels.");
        }

        // Width and height go out as 16-bit fields, so anything larger would be truncated by the
        // casts below. For example, 70000 would be written as 4464.
        if (width > ushort.MaxValue || height > ushort.MaxValue)
        {
            return GifEncodeResult.Fail(
                $"GIF cannot describe an image larger than {ushort.MaxValue} pixels on a side. " +
                $"This recording is {width}x{height}.");
        }

        // Read before writing so the result reports only the bytes this call added. That requires
        // a seekable stream. A non-seekable one throws NotSupportedException here, and that
        // exception is not caught below.
        var start = destination.Position;
        // The destination is left open because it belongs to the caller. The writer is never
        // disposed and is only flushed at the end.
        var writer = new BinaryWriter(destination, System.Text.Encoding.ASCII, leaveOpen: true);

        try
        {
            WriteHeader(writer, width, height);
            WriteLoopExtension(writer, options.LoopCount);
            var written = 0;
            do
            {
                var frame = ordered.Current;
                // A size mismatch returns Fail after the header and earlier frames have already
                // been written, so the stream is left holding a partial GIF.
                if (frame.Bitmap.Width != width || frame.Bitmap.Height != height)
                {
                    return GifEncodeResult.Fail(
                        $"Frame {written} is {frame.Bitmap.Width}x{frame.Bitmap.Height}, " +
                        $"expected {width}x{height}. Every frame in one GIF must be the same size.");
                }

                // The delay is raised to at least 1 centisecond, so zero or negative delays never
                // reach the file. Values above 65535 are truncated by the ushort cast in
                // WriteFrame.
                WriteFrame(writer, frame.Bitmap, width, height, Math.Max(1, frame.DelayCentiseconds));
                written++;
            }
            while (ordered.MoveNext());

            // The trailer byte marks the end of the GIF stream.
            writer.Write((byte)0x3B);  // trailer
            writer.Flush();

            return GifEncodeResult.Ok(written, destination.Position - start);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return GifEncodeResult.Fail($"The GIF could not be written: {ex.Message}");
        }
    }

    private static void WriteHeader(BinaryWriter writer, int width, int height)
    {
        writer.Write("GIF89a"u8.ToArray());
        // Both dimensions have already been checked to fit in a ushort. BinaryWriter writes them
        // little-endian, which is what GIF requires.
        writer.Write((ushort)width);
        writer.Write((ushort)height);

        // No global colour table: every frame carries its own. A 256-colour
        // global table would be dead weight once the frames stop sharing a
        // palette, which they do the moment something on screen scrolls.
        writer.Write((byte)0);   // packed: no global table, 1 bit of colour resolution
        writer.Write((byte)0);   // background colour index
        writer.Write((byte)0);   // pixel aspect ratio
    }

    /// <summary>
    /// The Netscape 2.0 block that tells a viewer to loop, and how many times.
    /// Count 0 means forever.
    /// </summary>
    private static void WriteLoopExtension(BinaryWriter writer, int loopCount)
    {
        writer.Write((byte)0x21);   // extension introducer
        writer.Write((byte)0xFF);   // application extension
        writer.Write((byte)11);     // block size
        writer.Write("NETSCAPE2.0"u8.ToArray());
        writer.Write((byte)3);      // sub-block size
        writer.Write((byte)1);      // sub-block id
        // loopCount is truncated to 16 bits. For example, -1 becomes 65535, and 65536 becomes 0,
        // which means loop forever.
        writer.Write((ushort)loopCount);
        writer.Write((byte)0);      // block terminator
    }

    private static void WriteFrame(BinaryWriter writer, SKBitmap bitmap, int width, int height, int delayCentiseconds)
    {
        var (indices, palette) = Quantise(bitmap);

        // Table size is encoded as 2^(n+1), so the palette is padded to the
        // next power of two. The padding is valid colour the indices never use.
        var depth = 1;
        // Starting at depth 1 keeps the table at least 2 entries. For example, 3 colours gives
        // depth 2 (4 entries), and 256 colours gives depth 8.
        while ((1 << depth) < palette.Length)
        {
            depth++;
        }

        var tableSize = 1 << depth;

        writer.Write((byte)0x21);   // extension introducer
        writer.Write((byte)0xF9);   // graphic control extension
        writer.Write((byte)4);      // block size
        // Bits 4 to 2 hold the disposal method. 0b00000100 puts 001 there.
        writer.Write((byte)0b00000100);  // disposal 001 (the frame stays), no input, no transparency
        writer.Write((ushort)delayCentiseconds);
        writer.Write((byte)0);      // transparent colour index, unused
        writer.Write((byte)0);      // block terminator

        writer.Write((byte)0x2C);   // image separator
        writer.Write((ushort)0);    // left
        writer.Write((ushort)0);    // top
        writer.Write((ushort)width);
        writer.Write((ushort)height);
        // The field stores depth - 1 because a table size is coded as 2^(n+1). Depth 8 writes 7,
        // which means 256 entries.
        writer.Write((byte)(0b10000000 | (depth - 1)));  // local table, size

        for (var i = 0; i < tableSize; i++)
        {
            var colour = i < palette.Length ? palette[i] : SKColors.Black;
            writer.Write(colour.Red);
            writer.Write(colour.Green);
            writer.Write(colour.Blue);
        }

        // GIF requires a minimum code size of at least 2. A two-colour frame therefore still
        // starts at 3-bit codes, with clear code 4 and end-of-information code 5.
        var minimumCodeSize = Math.Max(2, depth);
        writer.Write((byte)minimumCodeSize);
        Lzw.Compress(indices, minimumCodeSize, writer);
        writer.Write((byte)0);      // block terminator
    }

    // ------------------------------------------------------------------
    // Quantisation: median cut on a colour histogram weighted by how many
    // pixels carry each colour, then every pixel mapped to its nearest
    // palette entry with red, green and blue weighted 2:4:3.
    // ------------------------------------------------------------------

    private static (byte[] Indices, SKColor[] Palette) Quantise(SKBitmap bitmap)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        // This is the index count, one byte per pixel. A 1920x1080 frame gives 2,073,600 indices.
        var count = width * height;

        // Copied out as plain 8-bit BGRA so the loops below only read bytes.
        using var normalised = Normalise(bitmap);
        var pixels = normalised.Bytes;   // BGRA: B=0, G=1, R=2

        var counts = new Dictionary<int, int>(1024);
        for (var i = 0; i < count; i++)
        {
            var o = i * 4;
            // The key is 0xRRGGBB. Alpha is dropped because the copy is opaque.
            var key = (pixels[o + 2] << 16) | (pixels[o + 1] << 8) | pixels[o];
            counts[key] = counts.TryGetValue(key, out var seen) ? seen + 1 : 1;
        }

        // When there are few enough distinct colours, they are used exactly and no averaging is
        // done. Dictionary order decides palette order, which does not matter because every index
        // is looked up.
        var palette = counts.Count <= MaximumColours
            ? [.. counts.Keys.Select(FromKey)]
            : MedianCut(counts, MaximumColours);

        // Kept as a guard so the palette is never empty. A positive pixel count always produces at
        // least one key.
        if (palette.Length == 0)
        {
            palette = [SKColors.Black];
        }

        var indices = new byte[count];
        // Screens repeat colours heavily, so each distinct colour is searched against the palette
        // only once instead of once per pixel.
        var cache = new Dictionary<int, byte>(counts.Count);
        for (var i = 0; i < count; i++)
        {
            var o = i * 4;
            var key = (pixels[o + 2] << 16) | (pixels[o + 1] << 8) | pixels[o];

            if (!cache.TryGetValue(key, out var index))
            {
                index = Nearest(palette, key);
                cache[key] = index;
            }

            indices[i] = index;
        }

        return (indices, palette);
    }

    /// <summary>
    /// An opaque BGRA 8888 copy, so the bytes are in a known order. Falls back
    /// to copying pixel by pixel when scaling is refused.
    /// </summary>
    private static SKBitmap Normalise(SKBitmap source)
    {
        var canonical = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        // ScalePixels at the same size works as a format and colour-type conversion. The per-pixel
        // loop is much slower, but it only runs when that conversion is refused.
        if (!source.ScalePixels(canonical, SKFilterQuality.None))
        {
            for (var y = 0; y < source.Height; y++)
            {
                for (var x = 0; x < source.Width; x++)
                {
                    canonical.SetPixel(x, y, source.GetPixel(x, y));
                }
            }
        }

        return canonical;
    }

    private static SKColor FromKey(int key) => new((byte)(key >> 16), (byte)(key >> 8), (byte)key);

    /// <summary>Nearest palette entry, weighted 2:4:3 across red, green and blue.</summary>
    private static byte Nearest(SKColor[] palette, int key)
    {
        int r = (byte)(key >> 16), g = (byte)(key >> 8), b = (byte)key;
        var best = 0;
        var bestDistance = int.MaxValue;

        for (var i = 0; i < palette.Length; i++)
        {
            var dr = palette[i].Red - r;
            var dg = palette[i].Green - g;
            var db = palette[i].Blue - b;
            // The squared distances are weighted 2:4:3 for red, green and blue. The largest
            // possible value is 9 * 255² = 585,225, so it fits in an int.
            var distance = 2 * dr * dr + 4 * dg * dg + 3 * db * db;

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
                // An exact match cannot be beaten, so the search stops early.
                if (distance == 0)
                {
                    break;
                }
            }
        }

        return (byte)best;
    }

    private readonly struct Box(List<(int Key, int Count)> entries, int channel, int side, long weight)
    {
        public List<(int Key, int Count)> Entries { get; } = entries;

        /// <summary>0 red, 1 green, 2 blue: the axis left to cut.</summary>
        public int WidestChannel { get; } = channel;
        public int LongestSide { get; } = side;
        public long Weight { get; } = weight;

        public static Box Around(List<(int Key, int Count)> entries)
        {
            // The fields start inverted, at a minimum of 255 and a maximum of 0, so the first
            // entry sets them.
            int minimum = 255, minG = 255, minB = 255, maximum = 0, maxG = 0, maxB = 0;
            long weight = 0;
            foreach (var (key, count) in entries)
            {
                int r = (byte)(key >> 16), g = (byte)(key >> 8), b = (byte)key;
                if (r < minimum)
                {
                    minimum = r;
                }

                if (r > maximum)
                {
                    maximum = r;
                }

                if (g < minG)
                {
                    minG = g;
                }

                if (g > maxG)
                {
                    maxG = g;
                }

                if (b < minB)
                {
                    minB = b;
                }

                if (b > maxB)
                {
                    maxB = b;
                }

                weight += count;
            }

            var spanR = maximum - minimum;
            var spanG = maxG - minG;
            var spanB = maxB - minB;
            var channel = 0;
            // Ties go to the earlier channel, in the order red, green, blue.
            var side = spanR;
            if (spanG > side)
            {
                channel = 1; side = spanG;
            }

            if (spanB > side)
            {
                channel = 2; side = spanB;
            }

            return new Box(entries, channel, side, weight);
        }

        /// <summary>Splits at the weighted median along the widest axis.</summary>
        public readonly (Box Low, Box High) Split()
        {
            var shift = WidestChannel switch { 0 => 16, 1 => 8, _ => 0 };
            // Only the chosen channel is compared, so order within equal values is unspecified.
            // This sorts the shared list in place, and the halves are range copies of it.
            Entries.Sort((a, b) => ((a.Key >> shift) & 0xFF).CompareTo((b.Key >> shift) & 0xFF));

            var half = Weight / 2;
            long along = 0;
            var cut = 0;
            // The cut advances while the running weight stays at or below half, and it always
            // leaves at least one entry for the high box. For counts 1, 1, 5 (half = 3), the cut
            // lands at 2.
            while (cut < Entries.Count - 1 && along + Entries[cut].Count <= half)
            {
                along += Entries[cut].Count;
                cut++;
            }

            // When the first entry alone outweighs half, this forces at least one entry into the
            // low box. Both halves are then always non-empty.
            if (cut == 0)
            {
                cut = 1;
            }

            return (Around(Entries[..cut]), Around(Entries[cut..]));
        }

        public readonly SKColor Average()
        {
            long r = 0, g = 0, b = 0, total = 0;
            foreach (var (key, count) in Entries)
            {
                r += ((key >> 16) & 0xFF) * (long)count;
                g += ((key >> 8) & 0xFF) * (long)count;
                b += (key & 0xFF) * (long)count;
                total += count;
            }

            if (total == 0)
            {
                return SKColors.Black;
            }

            // Each channel is the pixel-weighted mean, truncated toward zero.
            return new SKColor((byte)(r / total), (byte)(g / total), (byte)(b / total));
        }
    }

    /// <summary>
    /// Median cut, taking whichever box still holds the most pixels at each
    /// step, until the budget is reached or no box can be cut further.
    /// </summary>
    private static SKColor[] MedianCut(Dictionary<int, int> counts, int budget)
    {
        var boxes = new List<Box> { Box.Around([.. counts.Select(c => (c.Key, c.Value))]) };

        while (boxes.Count < budget)
        {
            var picked = -1;
            long heaviest = 0;
            for (var i = 0; i < boxes.Count; i++)
            {
                // A box with no spread or only one colour is skipped, so each split is guaranteed
                // to make progress.
                if (boxes[i].LongestSide == 0 || boxes[i].Entries.Count < 2)
                {
                    continue; // one colour, nothing left to cut
                }

                // The heaviest box by pixel count is split. This spends the palette on the colours
                // that cover the most of the frame.
                if (boxes[i].Weight > heaviest)
                {
                    heaviest = boxes[i].Weight;
                    picked = i;
                }
            }

            if (picked < 0)
            {
                break;
            }

            var (low, high) = boxes[picked].Split();
            // The low half replaces the box in place and the high half is appended, which grows
            // the count by exactly one per step.
            boxes[picked] = low;
            boxes.Add(high);
        }

        // Each box becomes one palette entry, so there are at most budget entries.
        return [.. boxes.Select(b => b.Average())];
    }
}
