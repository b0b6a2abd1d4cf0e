using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using SkiaSharp;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// Grab a point-aligned outset of the selection, then cut the requested rect back out
/// before the editor or encoder ever sees it.
/// </summary>
/// <remarks>
/// The aligned outset is clamped to the display it was asked of, but never shrinks below the selection itself.
/// <see cref="Grab"/> is the rect that is actually grabbed,
/// while <see cref="Selected"/> is what the user drew and is what the cropped result covers.
/// </remarks>
internal readonly record struct PointAlignedRegion(PhysicalRect Selected, PhysicalRect Grab)
{
    /// <summary>
    /// Where the selection starts inside the grabbed bitmap; never negative because the grab only
    /// grows outward.
    /// </summary>
    public int OffsetX => Selected.X - Grab.X;

    public int OffsetY => Selected.Y - Grab.Y;

    public static PointAlignedRegion For(PhysicalRect region, double scale, PhysicalRect? display = null)
    {
        // Scale 1 or below and empty selections need no outset, so the grab equals the selection.
        if (scale <= 1 || region.IsEmpty)
        {
            return new PointAlignedRegion(region, region);
        }

        // Snap outward to whole points: e.g. X=101 at scale 2 gives floor(50.5)*2 = 100, Right=203
        // gives ceil(101.5)*2 = 204.
        var left = (int)Math.Round(Math.Floor(region.X / scale) * scale);
        var top = (int)Math.Round(Math.Floor(region.Y / scale) * scale);
        var right = (int)Math.Round(Math.Ceiling(region.Right / scale) * scale);
        var bottom = (int)Math.Round(Math.Ceiling(region.Bottom / scale) * scale);

        if (display is { } within)
        {
            left = Math.Max(left, within.X);
            top = Math.Max(top, within.Y);
            right = Math.Min(right, within.Right);
            bottom = Math.Min(bottom, within.Bottom);
        }

        // Runs after the display clamp so the grab still contains the whole selection even if the
        // display bounds cut into it.
        left = Math.Min(left, region.X);
        top = Math.Min(top, region.Y);
        right = Math.Max(right, region.Right);
        bottom = Math.Max(bottom, region.Bottom);

        return new PointAlignedRegion(region, new PhysicalRect(left, top, right - left, bottom - top));
    }

    /// <summary>The part of <paramref name="grabbed"/> that <see cref="Selected"/> covers.</summary>
    public CaptureResult CutFrom(CaptureResult grabbed)
    {
        ArgumentNullException.ThrowIfNull(grabbed);
        if (!grabbed.Success || grabbed.Bitmap is null)
        {
            return grabbed;
        }

        // Skip the copy only when nothing was outset and the bitmap already has the selection's
        // exact size.
        if (Grab == Selected && grabbed.Bitmap.Width == Selected.Width && grabbed.Bitmap.Height == Selected.Height)
        {
            return grabbed;
        }

        var source = grabbed.Bitmap;
        // Clip to the bitmap in case it came back smaller than the grab rect.
        var cut = SKRectI.Intersect(
            SKRectI.Create(OffsetX, OffsetY, Selected.Width, Selected.Height),
            SKRectI.Create(0, 0, source.Width, source.Height));

        if (cut.Width <= 0 || cut.Height <= 0)
        {
            // The native API handed back a picture that does not cover what was asked for.
            // Say so rather than letting the crop throw and kill the whole flow.
            grabbed.Dispose();
            return CaptureResult.Fail(CaptureFailure.Unknown, "macOS returned a picture that does not cover the selection, so nothing was saved.");
        }

        var result = new SKBitmap(new SKImageInfo(cut.Width, cut.Height, source.ColorType, source.AlphaType));
        using (var canvas = new SKCanvas(result))
        using (var paint = new SKPaint { BlendMode = SKBlendMode.Src })
        {
            canvas.DrawBitmap(source, cut, SKRect.Create(cut.Width, cut.Height), paint);
        }

        var metadata = grabbed.Metadata ?? new CaptureMetadata
        {
            CreatedUtc = DateTimeOffset.UtcNow,
            Mode = CaptureMode.Region,
            Width = result.Width,
            Height = result.Height,
        };

        // Metadata from the grab describes the larger area, so the size is rewritten to the
        // cropped bitmap.
        metadata = metadata with { Width = result.Width, Height = result.Height };
        // The grabbed bitmap is no longer used; only the cropped copy is handed on.
        grabbed.Dispose();
        return CaptureResult.Ok(result, metadata);
    }
}
