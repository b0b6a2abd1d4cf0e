/*
 * Draws a spotlight annotation that covers the area outside a box with the style's fill colour,
 * leaving the box itself as a clear hole. Rendering first optionally blurs the composed backdrop
 * outside the hole. It then draws the fill outside the hole and finally strokes the hole's
 * outline. Hit testing counts only a band around the box edge, so points well inside the box miss.
 */
using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

public sealed class SpotlightObject : RectAnnotationObject
{
    public bool Rounded { get; set; } = true;
    public float Feather { get; set; } = 8;
    public override bool ExpandsCanvas => false;
    public override ToolKind Tool => ToolKind.Spotlight;
    /// <summary>
    /// Radius of the blur applied to the backdrop around this box;
    /// 0 means the surroundings stay unblurred.
    /// </summary>
    public float OutsideBlur { get; set; }
    [JsonIgnore] public override bool ReadsBackdrop => true;
    [JsonIgnore] public override bool HidesOriginalContent => OutsideBlur > 0;
    [JsonIgnore] public override string HiddenContentDescription => "blurred surroundings";

    protected override SKRect LocalBounds => Rect;

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        // When the document has no width, the box itself is used as the area to cover.
        var full = context.DocumentSize.Width > 0
            ? new SKRect(0, 0, context.DocumentSize.Width, context.DocumentSize.Height)
            : Rect;
        using var hole = new SKPath();
        var r = Rounded ? Math.Max(0, Style.CornerRadius) : 0;
        hole.AddRoundRect(new SKRoundRect(Rect, r, r));
        // The blur needs the composed backdrop of the layers beneath this box.
        if (OutsideBlur > 0f && context.Backdrop is { } source)
        {
            var region = context.ClampedDevice(full);
            if (region.Width > 0 && region.Height > 0)
            {
                using var crop = ImageEffects.CropRegion(source, region);
                // The radius is scaled to device pixels, so OutsideBlur 4 at scale 2 blurs by 8.
                using var blurred = ImageEffects.Blur(crop, OutsideBlur * context.Scale);
                var save = canvas.Save();
                canvas.ClipPath(hole, SKClipOperation.Difference, true);
                // Src replaces the pixels under the clip with the blurred copy instead of blending
                // over them.
                using var paint = new SKPaint { BlendMode = SKBlendMode.Src, IsAntialias = false };
                canvas.DrawBitmap(blurred, full, paint);
                canvas.Flush();
                canvas.RestoreToCount(save);
            }
        }

        if (Style.Fill.Alpha > 0)
        {
            var save = canvas.Save();
            canvas.ClipPath(hole, SKClipOperation.Difference, true);
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Style.WithOpacity(Style.Fill) };
            // Half the feather becomes the blur sigma, so the default 8 softens the overlay's edge
            // with a sigma of 4.
            if (Feather > 0) paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Feather / 2);
            canvas.DrawRect(full, paint);
            canvas.RestoreToCount(save);
        }
        if (Style.HasStroke)
        {
            using var paint = CreateStrokePaint();
            canvas.DrawPath(hole, paint);
        }
    }

    protected override bool OnHitTest(SKPoint localPoint)
    {
        var outer = Rect;
        outer.Inflate(10, 10);
        if (!outer.Contains(localPoint)) return false;
        var inner = Rect;
        inner.Inflate(-10, -10);
        // For a 100×100 box, the hit area spans 120×120 minus the central 80×80. If the box is 20
        // or less across, the inner rectangle collapses and the whole inflated area hits.
        return inner.Width <= 0 || inner.Height <= 0 || !inner.Contains(localPoint);
    }

    protected override AnnotationObject CloneCore() => new SpotlightObject { Rect = Rect, OutsideBlur = OutsideBlur, Rounded = Rounded, Feather = Feather };
}
