using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// An encoded image reduced to at most 256 colours, ready for a palette-based container.
/// </summary>
internal sealed record QuantisedImage
{
    /// <summary>Every pixel, row by row, as an index into Palette.</summary>
    public required byte[] Indices { get; init; }
    /// <summary>
    /// At most 256 entries. When TransparentIndex is set it is always the last entry, and every
    /// other entry is an opaque colour.
    /// </summary>
    public required SKColor[] Palette { get; init; }
    /// <summary>Which palette entry stands for "nothing here", or null if there is none.</summary>
    public int? TransparentIndex { get; init; }
}

/// <summary>
/// Reduction of a picture to 256 colours, so that a format which insists on a palette (GIF) can
/// still carry it.
/// </summary>
/// <remarks>
/// Colours that occur more often keep more of a share of the palette, which is what makes the
/// result look closer to the original than simply chopping every channel down. A picture that was
/// already 256 colours or fewer leaves as itself, swatch for swatch.
/// </remarks>
internal static class Quantiser
{
    private const int MaximumColours = 256;

    /// <summary>
    /// Pixels are read as Width × Height runs of 4 bytes, with no gap between rows. A pixel whose
    /// alpha is below alphaThreshold becomes the transparent entry. For any other pixel the alpha
    /// is dropped and only its RGB counts.
    /// </summary>
    public static QuantisedImage Reduce(PixelBuffer buffer, byte alphaThreshold)
    {
        var pixels = buffer.Width * buffer.Height;
        var indices = new byte[pixels];

        // Packed as RGB, 8 bits a channel.
        var counts = new Dictionary<int, int>(1024);
        var anyTransparent = false;

        for (var i = 0; i < pixels; i++)
        {
            var o = i * 4;
            if (buffer.Rgba[o + 3] < alphaThreshold)
            {
                anyTransparent = true;
                continue;
            }

            // Example: red 255, green 128, blue 0 becomes 0xFF8000, so equal colours share one
            // count whatever their alpha.
            var key = (buffer.Rgba[o] << 16) | (buffer.Rgba[o + 1] << 8) | buffer.Rgba[o + 2];
            counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }

        // One slot is held back for the transparent entry appended below, so the palette never
        // exceeds 256.
        var budget = anyTransparent ? MaximumColours - 1 : MaximumColours;

        SKColor[] colours;
        // With few enough distinct colours the palette is exact, and every opaque pixel later
        // finds a distance-0 match.
        if (counts.Count > budget)
        {
            colours = MedianCut(counts, budget);
        }
        else
        {
            var list = new List<SKColor>();
            list.AddRange(counts.Keys.Select(FromKey));
            colours = list.ToArray();
        }

        // A fully transparent picture would otherwise end up with no usable colours at all.
        if (colours.Length == 0)
        {
            colours = [SKColors.Black];
        }

        int? transparentIndex = null;
        if (anyTransparent)
        {
            // Appended last, so its index equals the number of opaque colours, at most 255, and
            // fits a byte.
            transparentIndex = colours.Length;
            colours = [.. colours, SKColors.Transparent];
        }

        // The search over <= 256 entries is done once per distinct colour, not once per pixel.
        var memo = new Dictionary<int, byte>(counts.Count);
        for (var i = 0; i < pixels; i++)
        {
            var o = i * 4;
            if (buffer.Rgba[o + 3] < alphaThreshold)
            {
                // Not null here: the first pass used the same threshold, so reaching this line
                // means anyTransparent was set.
                indices[i] = (byte)transparentIndex!.Value;
                continue;
            }

            var key = (buffer.Rgba[o] << 16) | (buffer.Rgba[o + 1] << 8) | buffer.Rgba[o + 2];
            if (!memo.TryGetValue(key, out var index))
            {
                // The transparent entry is skipped, so an opaque pixel is never mapped to it even
                // where it would be nearest.
                index = Nearest(colours, key, transparentIndex);
                memo[key] = index;
            }

            indices[i] = index;
        }

        return new QuantisedImage
        {
            Indices = indices,
            Palette = colours,
            TransparentIndex = transparentIndex
        };
    }

    private static SKColor FromKey(int key)
        => new((byte)(key >> 16), (byte)(key >> 8), (byte)key);

    /// <summary>Closest palette entry to a colour, weighted the way the eye is rather than evenly.</summary>
    private static byte Nearest(SKColor[] palette, int key, int? skip)
    {
        var r = key >> 16;
        var g = (key >> 8) & 0xFF;
        var b = key & 0xFF;

        var best = 0;
        var bestDistance = int.MaxValue;

        for (var i = 0; i < palette.Length; i++)
        {
            if (i == skip)
            {
                continue;
            }

            var dr = palette[i].Red - r;
            var dg = palette[i].Green - g;
            var db = palette[i].Blue - b;

            // Green matters most to the eye, blue least, and none of the three is linear light, so
            // plain Euclidean distance in sRGB lets two colours far apart in hue look interchangeable.
            var distance = (2 * dr * dr) + (4 * dg * dg) + (3 * db * db);
            // The largest possible distance is 9 × 255² = 585,225, far inside int. Example: being
            // off by 10 costs 400 in green and 200 in red.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
                if (distance == 0)
                {
                    // Nothing can beat an exact match, so the rest of the palette is not searched.
                    break;
                }
            }
        }

        return (byte)best;
    }

    /// <summary>
    /// Median cut: repeatedly take the <i>busiest</i> box of colours and halve it at the middle of
    /// the count, which is what spends most of the palette where most of the image is.
    /// </summary>
    private static SKColor[] MedianCut(Dictionary<int, int> counts, int budget)
    {
        var entries = new List<(int Key, int Count)>();
        entries.AddRange(counts.Select(static c => (c.Key, c.Value)));

        var boxes = new List<Box>();
        boxes.Add(Box.Around(entries));

        // Ends either at the budget or when no box has two distinct colours left to separate.
        while (boxes.Count < budget)
        {
            var index = -1;
            var busiest = 0L;
            for (var i = 0; i < boxes.Count; i++)
            {
                // A box of one colour, or of colours equal along its widest channel, cannot be
                // split.
                if (boxes[i].LongestSide == 0 || boxes[i].Entries.Count < 2)
                {
                    continue;
                }

                // Strictly greater, so among equally busy boxes the earliest wins.
                if (boxes[i].Weight > busiest)
                {
                    busiest = boxes[i].Weight;
                    index = i;
                }
            }

            if (index < 0)
            {
                break;
            }

            var (low, high) = boxes[index].Split();
            boxes[index] = low;
            boxes.Add(high);
        }

        var palette = new List<SKColor>();
        palette.AddRange(boxes.Select(static b => b.Average()));
        return palette.ToArray();
    }

    private readonly struct Box
    {
        private Box(List<(int Key, int Count)> entries, int channel, int side, long weight)
        {
            Entries = entries;
            WidestChannel = channel;
            LongestSide = side;
            Weight = weight;
        }

        public List<(int Key, int Count)> Entries { get; }

        /// <summary>0 = red, 1 = green, 2 = blue - the channel this box is split along.</summary>
        public int WidestChannel { get; }

        /// <summary>How far apart this box's colours are along that channel; 0 means they are all the one.</summary>
        public int LongestSide { get; }

        /// <summary>How many <i>pixels</i> the box covers, not how many distinct colours - busier wins.</summary>
        public long Weight { get; }

        public static Box Around(List<(int Key, int Count)> entries)
        {
            // Bounds start inverted so the first entry sets both ends.
            int r0 = 255, g0 = 255, b0 = 255, r1 = 0, g1 = 0, b1 = 0;
            long weight = 0;

            foreach (var (key, count) in entries)
            {
                int r = (key >> 16) & 0xFF, g = (key >> 8) & 0xFF, b = key & 0xFF;
                if (r < r0) r0 = r; if (r > r1) r1 = r;
                if (g < g0) g0 = g; if (g > g1) g1 = g;
                if (b < b0) b0 = b; if (b > b1) b1 = b;
                weight += count;
            }

            var rSpan = r1 - r0;
            var gSpan = g1 - g0;
            var bSpan = b1 - b0;

            var channel = 0;
            var span = rSpan;
            if (gSpan > span) { channel = 1; span = gSpan; }
            if (bSpan > span) { channel = 2; span = bSpan; }

            return new Box(entries, channel, span, weight);
        }

        public (Box Low, Box High) Split()
        {
            var shift = WidestChannel switch { 0 => 16, 1 => 8, _ => 0 };
            // Sorts the box's list in place; the two halves built below are copies of ranges of
            // it.
            Entries.Sort((a, b) => ((a.Key >> shift) & 0xFF).CompareTo((b.Key >> shift) & 0xFF));

            // Halve the *weight* so the dense colours are the ones that keep resolution.
            var half = Weight / 2;
            long seen = 0;
            var cut = 0;
            // Example: counts 1, 1, 3, 3 weigh 8, so half is 4. 1 + 1 fits, and adding 3 would
            // reach 5, so the cut falls at 2. The cut never passes Count − 1, so the high half
            // keeps at least one colour.
            while (cut < Entries.Count - 1 && seen + Entries[cut].Count <= half)
            {
                seen += Entries[cut].Count;
                cut++;
            }

            // A first colour heavier than half leaves cut at 0. Forcing it to 1 keeps the low half
            // non-empty as well.
            if (cut == 0)
            {
                cut = 1;
            }

            return (Around(Entries.Slice(0, cut)), Around(Entries.Slice(cut, Entries.Count - cut)));
        }

        public SKColor Average()
        {
            long r = 0, g = 0, b = 0, n = 0;
            foreach (var (key, count) in Entries)
            {
                r += ((key >> 16) & 0xFF) * (long)count;
                g += ((key >> 8) & 0xFF) * (long)count;
                b += (key & 0xFF) * (long)count;
                n += count;
            }

            // Integer division truncates each averaged channel toward zero.
            return n == 0 ? SKColors.Black : new SKColor((byte)(r / n), (byte)(g / n), (byte)(b / n));
        }
    }
}
