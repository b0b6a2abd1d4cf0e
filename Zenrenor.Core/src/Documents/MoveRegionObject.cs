using System.Linq;
using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>Cut a block out, drag it somewhere else.
///
/// The region is cropped out of the backdrop exactly as the user drew it and put
/// back down <see cref="Offset"/> away. Unless <see cref="CopySource"/> is set, the
/// place it leaves behind is filled as <see cref="Fill"/> says.</summary>
public sealed class MoveRegionObject : RectAnnotationObject
{
    public SKColor FillColour { get; set; } = SKColors.White;
    public SKPoint Offset { get; set; }
    public VacatedFill Fill { get; set; }

    public bool CopySource { get; set; }

    /// <summary>Whether this object is the detected bounds of something the element
    /// detector found rather than merely a rectangle the user drew.</summary>
    public bool Detected { get; set; }

    /// <summary>The region once moved.</summary>
    [JsonIgnore]
    public SKRect Destination
    {
        get
        {
            SKRect moved = Rect;
            moved.Offset(Offset.X, Offset.Y);
            return moved;
        }
    }

    [JsonIgnore]
    public override bool ReadsBackdrop => true;

    public override bool ExpandsCanvas => false;

    /// <summary>A region that has not moved by at least half a pixel along either
    /// axis leaves nothing behind, so nothing is hidden.</summary>
    [JsonIgnore]
    public override bool HidesOriginalContent =>
        Math.Abs(Offset.X) >= 0.5f || Math.Abs(Offset.Y) >= 0.5f;

    [JsonIgnore]
    public override string HiddenContentDescription =>
        CopySource ? "patched region" : "moved region";

    public override ToolKind Tool => ToolKind.MoveRegion;

    protected override SKRect LocalBounds => SKRect.Union(base.LocalBounds, Destination);

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        // Zero-size rectangles and a missing backdrop draw nothing at all, not even a stroke,
        // because there is nothing to cut.
        if (Rect.Width <= 0 || Rect.Height <= 0 || context.Backdrop is null) return;

        // The cut is taken from the device-space backdrop, so Rect is mapped and clipped to the
        // bitmap first. A region that lies entirely off the capture comes back empty and is
        // skipped.
        SKRectI source = context.ClampedDevice(Rect);
        if (source.Width <= 0 || source.Height <= 0) return;

        using SKBitmap cut = ImageEffects.CropRegion(context.Backdrop, source);
        // What was actually read, back in document space: only the part of Rect on the backdrop.
        var read = new SKRect(
            (source.Left - context.OriginX) / context.Scale, (source.Top - context.OriginY) / context.Scale,
            (source.Right - context.OriginX) / context.Scale, (source.Bottom - context.OriginY) / context.Scale);

        // The gap must be filled before the cut is drawn. When the destination overlaps the
        // source, filling afterwards would paint over part of the moved pixels.
        FillVacated(canvas, context, source, read);

        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        // The cut is the device-sized crop but is drawn into the part of the document-space
        // Destination that was read, so the canvas transform has to match the one ClampedDevice
        // used. Otherwise the block is scaled on the way back.
        read.Offset(Offset.X, Offset.Y);
        canvas.DrawBitmap(cut, read, paint);

        if (Style.HasStroke)
        {
            using var stroke = CreateStrokePaint();
            canvas.DrawRect(Destination, stroke);
        }
    }

    /// <summary>What the region leaves behind where it stood: a rectangle of
    /// <see cref="FillColour"/>, the pixels around its edge stretched across the
    /// gap, or the colour that surrounds it.</summary>
    private void FillVacated(SKCanvas canvas, RenderContext context, SKRectI device, SKRect read)
    {
        // With CopySource the original stays where it was, so there is no gap to fill.
        if (CopySource) return;                      // a patch — nothing has gone anywhere
        // This mirrors HidesOriginalContent. Below half a pixel on both axes the region has not
        // left its spot, and filling would wipe the cut's own source.
        if (Math.Abs(Offset.X) < 0.5f && Math.Abs(Offset.Y) < 0.5f) return;

        switch (Fill)
        {
            case VacatedFill.Solid:
                // Src replaces the pixels rather than blending them, so a translucent FillColour
                // leaves a translucent hole instead of letting the original show through.
                using (var paint = new SKPaint { BlendMode = SKBlendMode.Src, Color = FillColour, IsAntialias = false })
                    canvas.DrawRect(Rect, paint);
                break;

            case VacatedFill.NearestNeighbour:
                // Stretch the pixels at the region's edge across what was
                // removed.
                using (SKBitmap edge = BuildNearestPatch(context.Backdrop, device))
                using (var paint = new SKPaint { BlendMode = SKBlendMode.Src, IsAntialias = false })
                    canvas.DrawBitmap(edge, read, paint);
                break;

            // Any Fill value not listed here, including one read from a newer file, falls back to
            // the surrounding colour.
            case VacatedFill.SurroundingColour:
            default:
                // One colour for the lot rather than a patch per pixel of the
                // gap — on a flat UI that is already what surrounds it, and it
                // does not invent texture that was never there.
                using (var paint = new SKPaint
                {
                    BlendMode = SKBlendMode.Src,
                    Color = SampleSurrounding(context.Backdrop, device),
                    IsAntialias = false,
                })
                    canvas.DrawRect(Rect, paint);
                break;
        }

        // The flush runs only when something was actually filled; both early returns skip it.
        canvas.Flush();
    }

    /// <summary>What a plain pick from <b>just outside</b> the region comes back
    /// with — a median, so an element or a stray pixel on that border does not
    /// become the whole colour.</summary>
    private static SKColor SampleSurrounding(SKBitmap backdrop, SKRectI region)
    {
        var samples = new System.Collections.Generic.List<SKColor>();
        // The ring is 2 pixels out from the region, and only its outermost row and column on each
        // side are sampled. Those pixels sit one pixel clear of the region's edge. For a 10×10
        // region that is 14+14+14+14 = 56 candidate samples.
        SKRectI ring = SKRectI.Inflate(region, 2, 2);
        for (int x = ring.Left; x < ring.Right; x++) { AddIfInside(backdrop, samples, x, ring.Top); AddIfInside(backdrop, samples, x, ring.Bottom - 1); }
        for (int y = ring.Top; y < ring.Bottom; y++) { AddIfInside(backdrop, samples, ring.Left, y); AddIfInside(backdrop, samples, ring.Right - 1, y); }

        // Samples are empty only when the whole ring falls outside the bitmap. White is then the
        // answer.
        if (samples.Count == 0) return SKColors.White;
        return new SKColor(
            Median(samples.Select(c => c.Red)),
            Median(samples.Select(c => c.Green)),
            Median(samples.Select(c => c.Blue)),
            Median(samples.Select(c => c.Alpha)));
    }

    private static void AddIfInside(SKBitmap bitmap, System.Collections.Generic.List<SKColor> into, int x, int y)
    {
        if (x >= 0 && y >= 0 && x < bitmap.Width && y < bitmap.Height)
            into.Add(bitmap.GetPixel(x, y));
    }

    private static byte Median(System.Collections.Generic.IEnumerable<byte> values)
    {
        byte[] sorted = values.OrderBy(v => v).ToArray();
        // With an even count this takes the upper of the two middle values, not their mean. For
        // example, {10, 20, 30, 40} gives 30.
        return sorted.Length == 0 ? (byte)255 : sorted[sorted.Length / 2];
    }

    /// <summary>Each pixel of the patch is the average of the vertical and the
    /// horizontal neighbour pulled towards the middle — which reads as a smear
    /// of the colours already there rather than a mosaic.</summary>
    private static SKBitmap BuildNearestPatch(SKBitmap backdrop, SKRectI region)
    {
        // The patch has exactly the device size of the region, so DrawBitmap into Rect puts back
        // one pixel per pixel.
        var patch = new SKBitmap(new SKImageInfo(region.Width, region.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul));

        for (int j = 0; j < region.Height; j++)
        for (int i = 0; i < region.Width; i++)
        {
            // Neighbours are read from just outside the region: the column left of Left, the
            // column at Right, and the rows above Top and at Bottom. SafePixel turns positions off
            // the bitmap into white.
            SKColor left = SafePixel(backdrop, region.Left - 1, region.Top + j);
            SKColor right = SafePixel(backdrop, region.Right, region.Top + j);
            SKColor above = SafePixel(backdrop, region.Left + i, region.Top - 1);
            SKColor below = SafePixel(backdrop, region.Left + i, region.Bottom);

            // tx runs from 0 at the left column to 1 at the right. A one-pixel-wide region uses 0,
            // avoiding a divide by zero. With width 5, i = 2 gives tx = 0.5.
            float tx = region.Width <= 1 ? 0 : i / (float)(region.Width - 1);
            float ty = region.Height <= 1 ? 0 : j / (float)(region.Height - 1);

            // Each channel is interpolated separately on premultiplied-agnostic SKColor values,
            // and each result truncates towards zero.
            patch.SetPixel(i, j, Average(Lerp(left, right, tx), Lerp(above, below, ty)));
        }

        return patch;
    }

    private static SKColor SafePixel(SKBitmap bitmap, int x, int y)
        => x < 0 || y < 0 || x >= bitmap.Width || y >= bitmap.Height
            ? SKColors.White
            : bitmap.GetPixel(x, y);

    private static SKColor Lerp(SKColor a, SKColor b, float t) => new(
        (byte)(a.Red + (b.Red - a.Red) * t),
        (byte)(a.Green + (b.Green - a.Green) * t),
        (byte)(a.Blue + (b.Blue - a.Blue) * t),
        (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));

    private static SKColor Average(SKColor a, SKColor b) => new(
        (byte)((a.Red + b.Red) / 2),
        (byte)((a.Green + b.Green) / 2),
        (byte)((a.Blue + b.Blue) / 2),
        (byte)((a.Alpha + b.Alpha) / 2));

    // -- detection ---------------------------------------------------------

    /// <summary>The rectangle that would enclose the element under <paramref name="at"/>,
    /// found with a contiguous magic-wand selection at <paramref name="tolerance"/>.
    ///
    /// Returns <see cref="SKRectI.Empty"/> rather than throwing when there is nothing to
    /// detect, because that is coming off a drag and most drags are not on anything.</summary>
    /// <param name="at">A device pixel.</param>
    public static SKRectI DetectElement(SKBitmap image, SKPointI at, int tolerance = 28)
    {
        System.ArgumentNullException.ThrowIfNull(image);

        // A point off the image is treated like a drag over nothing, not as an error.
        if (at.X < 0 || at.Y < 0 || at.X >= image.Width || at.Y >= image.Height)
            return SKRectI.Empty;

        // The value is computed but not consulted by the rest of this method.
        SKColor background = SampleBackgroundNear(image, at);

        var mask = new SelectionMask(image.Width, image.Height);
        mask.AddMagicWand(image, at, tolerance, contiguous: true, SelectionMode.Replace);
        SKRectI bounds = mask.Bounds();

        // A bounding box that covers most of the image is the background rather than
        // an element, and is given back as no answer at all.
        if ((long)bounds.Width * bounds.Height > (long)image.Width * image.Height * 0.6)
            return SKRectI.Empty;

        return bounds;
    }

    /// <summary>The colour of the pixel at <paramref name="at"/>, clamped into the image.</summary>
    private static SKColor SampleBackgroundNear(SKBitmap image, SKPointI at)
    {
        int x = Math.Clamp(at.X, 0, image.Width - 1);
        int y = Math.Clamp(at.Y, 0, image.Height - 1);
        return image.GetPixel(x, y);
    }

    /// <remarks>Both where the region went and where it came from can be grabbed.</remarks>
    protected override bool OnHitTest(SKPoint localPoint)
        => Destination.Contains(localPoint) || Rect.Contains(localPoint);

    public override void Translate(float dx, float dy)
        => Offset = new SKPoint(Offset.X + dx, Offset.Y + dy);

    internal override void MapGeometry(System.Func<SKPoint, SKPoint> map)
    {
        // The base maps Rect first. The offset is then mapped independently as a vector.
        base.MapGeometry(map);

        // The offset moves with the region: it is what carries the pixels OUT of
        // it. Mapping a direction needs the two points it joins, not just the start.
        SKPoint start = map(SKPoint.Empty);
        SKPoint end = map(Offset);
        Offset = new SKPoint(end.X - start.X, end.Y - start.Y);
    }

    /// <summary>
    /// The clone copies the rectangle fields here. Any Style state is left to CloneCore's caller.
    /// </summary>
    protected override AnnotationObject CloneCore() => new MoveRegionObject
    {
        Rect = Rect,
        Offset = Offset,
        Fill = Fill,
        FillColour = FillColour,
        Detected = Detected,
        CopySource = CopySource,
    };
}
