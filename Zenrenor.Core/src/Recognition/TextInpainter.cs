using SkiaSharp;

namespace Zenrenor.Core.Recognition;

/// <summary>
/// How <see cref="TextInpainter"/> should fill the space it removes.
/// </summary>
public sealed record TextEditOptions
{
    /// <summary>
    /// Extra pixels filled beyond each word's own box, to cover antialiasing and descenders.
    /// </summary>
    public int Padding { get; init; } = 2;

    /// <summary>
    /// How many pixels outside the region are read to decide what colour the page is there.
    /// </summary>
    public int SampleRing { get; init; } = 4;

    /// <summary>
    /// The greatest variance allowed in the sampled ring before the area is judged to be a photograph
    /// or a gradient rather than a flat page. A flat fill over anything above this produces a visible
    /// patch, so above it the edit is refused rather than done badly. This is squared colour
    /// distance, not colour distance, and the default reflects that.
    /// </summary>
    public double MaximumBackgroundVariance { get; init; } = 900;

    /// <summary>
    /// A background colour to use instead of the one sampled. Must be null to sample.
    /// </summary>
    public SKColor? ForcedBackground { get; init; }

    /// <summary>
    /// An ink colour to use instead of the one sampled. Must be null to sample.
    /// </summary>
    public SKColor? ForcedInk { get; init; }

    /// <summary>
    /// The typeface used when drawing new text.
    /// </summary>
    public string FontFamily { get; init; } = "Segoe UI";

    /// <summary>The defaults, exposed as a field so callers do not have to construct one.</summary>
    public static readonly TextEditOptions Default = new();
}

/// <summary>
/// The result of an edit to text that is already in the image.
/// </summary>
public sealed record TextEditResult
{
    /// <summary>
    /// True when any pixels changed. A selection that resolved to nothing, or one over an area with
    /// no flat page surface, leaves the image untouched and this false.
    /// </summary>
    public required bool Applied { get; init; }

    /// <summary>How many of the supplied regions were actually edited.</summary>
    public required int RegionsChanged { get; init; }

    /// <summary>The colour used to fill, for a caller that wants to check the result.</summary>
    public SKColor Background { get; init; }

    /// <summary>The colour used to draw, for a caller that wants to check the result.</summary>
    public SKColor Ink { get; init; }

    /// <summary>
    /// Why nothing was done, when it was not. Expected and quiet, like an unreadable region.
    /// </summary>
    public string? Warning { get; init; }
}

/// <summary>
/// Removes text from an image so an edited version reads as though the text was never there.
/// </summary>
/// <remarks>
/// <para>
/// The fill is sampled from the surface around the region rather than chosen, because a page is
/// almost always one of a small number of flat colours and the nearest one is right. Where it is not
/// flat the edit is refused outright: a wrong flat patch is still readable as an edit and still
/// invites a second attempt by hand, which is the thing this feature exists to avoid.
/// </para>
/// </remarks>
public static class TextInpainter
{
    /// <summary>
    /// Fills each region with the colour sampled from around it.
    /// </summary>
    public static TextEditResult RemoveText(
        SKBitmap target, IReadOnlyList<SKRectI> regions, TextEditOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(regions);
        var opts = options ?? TextEditOptions.Default;

        // With no regions the canvas is never created and the image is not touched.
        if (regions.Count == 0) return new TextEditResult { Applied = false, RegionsChanged = 0 };

        var bounds = new SKRectI(0, 0, target.Width, target.Height);
        var changed = 0;
        string? warning = null;
        var background = SKColors.Transparent;

        using var canvas = new SKCanvas(target);
        using var paint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            // Source, not the default SourceOver, so the fill replaces what is there rather than
            // composing over it.
            BlendMode = SKBlendMode.Src,
            IsAntialias = false,
        };

        foreach (var region in regions)
        {
            var area = Pad(region, opts.Padding);
            // A region wholly off the image is skipped before the intersect, which would otherwise
            // leave an empty rectangle.
            if (!Intersects(area, bounds)) continue;

            area.Intersect(bounds);
            if (area.Width <= 0 || area.Height <= 0) continue;

            // Sampling happens after clipping and before the fill, so the ring is read from the
            // page as it was, except where an earlier region in this call already painted over it.
            var (color, variance) = SampleBackground(target, area, opts.SampleRing);

            // A forced background skips the variance check, since the caller has already chosen
            // the colour.
            if (opts.ForcedBackground is null && variance > opts.MaximumBackgroundVariance)
            {
                // Not an error worth surfacing per region, but a page that is text over a gradient
                // goes through here a lot and one notice is enough.
                warning ??= "The area around this text is not a flat colour, so it cannot be filled in " +
                    "convincingly. Use a redaction or a blur instead.";
                continue;
            }

            color = opts.ForcedBackground ?? color;
            // Only the last painted colour is reported when several regions were filled.
            background = color;
            paint.Color = color;
            canvas.DrawRect(area, paint);
            changed++;
        }

        canvas.Flush();
        return new TextEditResult { Applied = changed > 0, RegionsChanged = changed, Background = background, Warning = warning };
    }

    /// <summary>
    /// Removes the text at one region and draws replacement text in its place.
    /// </summary>
    /// <remarks>
    /// The replacement is sized from the region it replaces, and scaled down when it would not fit
    /// its width.
    /// </remarks>
    public static TextEditResult ReplaceText(
        SKBitmap target, SKRectI region, string replacement, TextEditOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(replacement);
        var opts = options ?? TextEditOptions.Default;

        // The region is sampled unpadded and unclipped here, so the background used to pick the
        // ink can differ from the one RemoveText fills with.
        var (background, _) = SampleBackground(target, region, opts.SampleRing);

        // The original ink colour has to be known before the fill goes over it.
        var ink = opts.ForcedInk ?? SampleInk(target, region, background);

        var removed = RemoveText(target, [region], opts);
        if (!removed.Applied) return removed with { Ink = ink };
        // An empty replacement behaves as a plain removal.
        if (replacement.Length == 0) return removed with { Ink = ink };

        using var canvas = new SKCanvas(target);
        using var typeface = SKTypeface.FromFamilyName(opts.FontFamily) ?? SKTypeface.Default;
        using var font = new SKPaint
        {
            Color = ink,
            IsAntialias = true,
            Typeface = typeface,
            // The region's height is the best available estimate of the font size: the box was cut
            // around a line of this text and nothing else in it.
            TextSize = Math.Max(6, region.Height * 0.82f),
        };

        // Scale down rather than overflow, because the neighbouring text is real and a replacement
        // that runs into it is worse than one that is slightly small.
        var width = font.MeasureText(replacement);
        // For example, text measuring 200 in a 100-wide region has its size halved.
        if (width > region.Width && width > 0) font.TextSize *= region.Width / width;

        var metrics = font.FontMetrics;
        // This centres the font's ascent-to-descent height vertically in the region; Ascent is
        // negative, so subtracting it moves down from the top of that span to the baseline.
        var baseline = region.Top + (region.Height - (metrics.Descent - metrics.Ascent)) / 2f - metrics.Ascent;
        canvas.DrawText(replacement, region.Left, baseline, font);
        canvas.Flush();

        return new TextEditResult
        {
            Applied = true,
            RegionsChanged = 1,
            Background = removed.Background,
            Ink = ink,
            Warning = removed.Warning,
        };
    }

    /// <summary>
    /// The mean colour of the pixels around a region, and how much they agree with it.
    /// </summary>
    /// <remarks>
    /// A uniform perimeter means a flat surface. The caller refuses the edit above a threshold rather
    /// than painting a patch that is obviously wrong.
    /// </remarks>
    internal static (SKColor Color, double Variance) SampleBackground(SKBitmap bitmap, SKRectI region, int ring)
    {
        // The ring is at least one pixel wide even when zero or a negative value is requested.
        var outer = Pad(region, Math.Max(1, ring));
        outer.Intersect(new SKRectI(0, 0, bitmap.Width, bitmap.Height));

        long red = 0, green = 0, blue = 0;
        var samples = new List<SKColor>(capacity: 256);

        for (var y = outer.Top; y < outer.Bottom; y++)
        for (var x = outer.Left; x < outer.Right; x++)
        {
            // Only the ring, not the inside: the inside is the text, and averaging it in would pull
            // the colour toward the ink.
            if (region.Contains(x, y)) continue;
            // Every pixel in the ring is read one at a time, so the cost grows with the region's
            // perimeter times the ring width.
            var pixel = bitmap.GetPixel(x, y);
            samples.Add(pixel);
            red += pixel.Red;
            green += pixel.Green;
            blue += pixel.Blue;
        }

        // Nothing to sample gives the greatest possible variance, so the caller refuses the edit
        // unless a background is forced.
        if (samples.Count == 0) return (SKColors.White, double.MaxValue);

        var count = samples.Count;
        // Integer division truncates the mean, so each channel can be up to one below the exact
        // average.
        var mean = new SKColor((byte)(red / count), (byte)(green / count), (byte)(blue / count));

        double spread = 0;
        foreach (var pixel in samples)
        {
            spread += Square(pixel.Red - mean.Red) + Square(pixel.Green - mean.Green) + Square(pixel.Blue - mean.Blue);
        }

        // The mean squared distance over all three channels; the default of 900 allows about 30
        // per pixel across all three channels combined.
        return (mean, spread / count);
    }

    /// <summary>
    /// The ink colour: the pixels inside the region that differ most from the page. Ink is a small
    /// fraction of a region, so this has to be a deliberate choice rather than an average.
    /// </summary>
    internal static SKColor SampleInk(SKBitmap bitmap, SKRectI region, SKColor background)
    {
        var inside = region;
        inside.Intersect(new SKRectI(0, 0, bitmap.Width, bitmap.Height));

        var best = background;
        // Starting below zero means the first pixel is always taken, even one that matches the
        // background exactly.
        double bestDistance = -1;

        for (var y = inside.Top; y < inside.Bottom; y++)
        for (var x = inside.Left; x < inside.Right; x++)
        {
            var pixel = bitmap.GetPixel(x, y);
            double distance = Square(pixel.Red - background.Red) + Square(pixel.Green - background.Green) +
                              Square(pixel.Blue - background.Blue);
            // Strictly greater keeps the first of several equally distant pixels in scan order.
            if (distance > bestDistance)
            {
                bestDistance = distance;
                best = pixel;
            }
        }

        // Alpha is forced to opaque so a translucent pixel does not make the replacement text
        // translucent.
        return best.WithAlpha(255);
    }

    /// <summary>
    /// Widening to double before multiplying keeps the sum of squares exact.
    /// </summary>
    private static double Square(int value) => (double)value * value;

    private static SKRectI Pad(SKRectI rect, int by) =>
        by <= 0 ? rect : new SKRectI(rect.Left - by, rect.Top - by, rect.Right + by, rect.Bottom + by);

    private static bool Intersects(SKRectI a, SKRectI b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;
}
