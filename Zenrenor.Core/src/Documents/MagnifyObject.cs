using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>A loupe: the area around <see cref="Source"/>, enlarged <see cref="Zoom"/> times, drawn
/// into <see cref="RectAnnotationObject.Rect"/>.</summary>
public sealed class MagnifyObject : RectAnnotationObject
{
    public override ToolKind Tool => ToolKind.Magnify;

    /// <summary>The centre of the magnified area, in document coordinates.</summary>
    public SKPoint Source { get; set; }

    public float Zoom { get; set; } = 2f;

    /// <summary>A round lens rather than a rounded rectangle.</summary>
    public bool Circular { get; set; } = true;

    /// <summary>Outlines the magnified area and joins it to the lens.</summary>
    public bool ShowConnectors { get; set; }

    [JsonIgnore]
    public override bool ReadsBackdrop => true;

    /// <summary>The document area the lens shows.</summary>
    [JsonIgnore]
    public SKRect SourceRect
    {
        get
        {
            float zoom = MathF.Max(1f, Zoom);
            float halfWidth = Rect.Width / zoom / 2f, halfHeight = Rect.Height / zoom / 2f;
            return new SKRect(Source.X - halfWidth, Source.Y - halfHeight, Source.X + halfWidth, Source.Y + halfHeight);
        }
    }

    protected override SKRect LocalBounds
        => ShowConnectors ? SKRect.Union(base.LocalBounds, SourceRect) : base.LocalBounds;

    private SKPath Lens(SKRect rect)
    {
        var path = new SKPath();
        if (Circular) path.AddOval(rect);
        else
        {
            float corner = MathF.Max(0f, MathF.Min(Style.CornerRadius, MathF.Min(rect.Width, rect.Height) / 2f));
            path.AddRoundRect(new SKRoundRect(rect, corner, corner));
        }
        return path;
    }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        if (Rect.Width <= 0 || Rect.Height <= 0) return;
        using var lens = Lens(Rect);
        WithShadow(canvas, (c, paint) => c.DrawPath(lens, paint));

        var source = SourceRect;
        var device = context.ClampedDevice(source);
        if (context.Backdrop is not null && device.Width > 0 && device.Height > 0)
        {
            // What was actually read, back in document space, then out into the lens.
            var read = new SKRect(
                (device.Left - context.OriginX) / context.Scale, (device.Top - context.OriginY) / context.Scale,
                (device.Right - context.OriginX) / context.Scale, (device.Bottom - context.OriginY) / context.Scale);
            float zoom = Rect.Width / MathF.Max(0.0001f, source.Width);
            var into = new SKRect(
                Rect.MidX + (read.Left - Source.X) * zoom, Rect.MidY + (read.Top - Source.Y) * zoom,
                Rect.MidX + (read.Right - Source.X) * zoom, Rect.MidY + (read.Bottom - Source.Y) * zoom);

            using var region = ImageEffects.CropRegion(context.Backdrop, device);
            int save = canvas.Save();
            canvas.ClipPath(lens, SKClipOperation.Intersect, true);
            if (Style.HasFill)
            {
                using var under = CreateFillPaint(Rect);
                canvas.DrawRect(Rect, under);
            }
            using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            canvas.DrawBitmap(region, into, paint);
            canvas.RestoreToCount(save);
        }

        if (!Style.HasStroke) return;
        using var stroke = CreateStrokePaint();
        canvas.DrawPath(lens, stroke);

        if (!ShowConnectors) return;
        using var area = Lens(source);
        canvas.DrawPath(area, stroke);
        // Joined across the sides that face each other most.
        if (MathF.Abs(Rect.MidX - source.MidX) >= MathF.Abs(Rect.MidY - source.MidY))
        {
            canvas.DrawLine(source.MidX, source.Top, Rect.MidX, Rect.Top, stroke);
            canvas.DrawLine(source.MidX, source.Bottom, Rect.MidX, Rect.Bottom, stroke);
        }
        else
        {
            canvas.DrawLine(source.Left, source.MidY, Rect.Left, Rect.MidY, stroke);
            canvas.DrawLine(source.Right, source.MidY, Rect.Right, Rect.MidY, stroke);
        }
    }

    protected override bool OnHitTest(SKPoint localPoint)
    {
        using var lens = Lens(Rect);
        return lens.Contains(localPoint.X, localPoint.Y);
    }

    internal override void MapGeometry(Func<SKPoint, SKPoint> map)
    {
        base.MapGeometry(map);
        Source = map(Source);
    }

    protected override AnnotationObject CloneCore() => new MagnifyObject
    {
        Rect = Rect,
        Source = Source,
        Zoom = Zoom,
        Circular = Circular,
        ShowConnectors = ShowConnectors,
    };
}
