using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>
/// The base of every markup object. Geometry is kept in document space ("local" space, before
/// <see cref="Transform"/>); <see cref="Render(SKCanvas, RenderContext)"/> applies the clip and the
/// transform and hands over to <see cref="OnRender"/>, and <see cref="HitTest"/> maps the point back
/// before asking <see cref="OnHitTest"/>.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(ArrowObject), "arrow")]
[JsonDerivedType(typeof(BlurObject), "blur")]
[JsonDerivedType(typeof(CalloutObject), "callout")]
[JsonDerivedType(typeof(CaptureInfoObject), "captureInfo")]
[JsonDerivedType(typeof(CursorObject), "cursor")]
[JsonDerivedType(typeof(CutOutObject), "cutOut")]
[JsonDerivedType(typeof(HighlightObject), "highlight")]
[JsonDerivedType(typeof(MagnifyObject), "magnify")]
[JsonDerivedType(typeof(MoveRegionObject), "moveRegion")]
[JsonDerivedType(typeof(PathObject), "path")]
[JsonDerivedType(typeof(SelectionPatchObject), "selectionPatch")]
[JsonDerivedType(typeof(ShapeObject), "shape")]
[JsonDerivedType(typeof(SimplifyObject), "simplify")]
[JsonDerivedType(typeof(SpotlightObject), "spotlight")]
[JsonDerivedType(typeof(StampObject), "stamp")]
[JsonDerivedType(typeof(StepObject), "step")]
[JsonDerivedType(typeof(TextObject), "text")]
[JsonDerivedType(typeof(WatermarkObject), "watermark")]
public abstract class AnnotationObject
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    /// <summary>Stacking order; the document keeps it equal to the list position.</summary>
    public int ZIndex { get; set; }

    /// <summary>Locked objects are left out of marquee selection and Select All.</summary>
    public bool Locked { get; set; }

    /// <summary>Hidden objects stay in the document but are neither drawn nor hit.</summary>
    public bool Hidden { get; set; }

    /// <summary>Objects sharing a group id are selected together.</summary>
    public string? GroupId { get; set; }

    public AnnotationStyle Style { get; set; } = AnnotationStyle.Default;

    public AnnotationTransform Transform { get; set; } = AnnotationTransform.Identity;

    /// <summary>A polygon in document space the object is clipped to, left behind by a crop;
    /// null when the object is whole.</summary>
    public SKPoint[]? Clip { get; set; }

    [JsonIgnore]
    public abstract ToolKind Tool { get; }

    /// <summary>Whether an object reaching past the image edge may grow the canvas.</summary>
    [JsonIgnore]
    public virtual bool ExpandsCanvas => true;

    /// <summary>Whether drawing samples <see cref="RenderContext.Backdrop"/>, so what is beneath
    /// must be composited first.</summary>
    [JsonIgnore]
    public virtual bool ReadsBackdrop => false;

    /// <summary>Whether the object hides real pixels of the capture.</summary>
    [JsonIgnore]
    public virtual bool HidesOriginalContent => false;

    [JsonIgnore]
    public virtual string HiddenContentDescription => Tool.DisplayName().ToLowerInvariant();

    /// <summary>The object's extent before the transform.</summary>
    protected abstract SKRect LocalBounds { get; }

    /// <summary>Local to document space.</summary>
    [JsonIgnore]
    public SKMatrix Matrix
    {
        get
        {
            if (Transform.IsIdentity) return SKMatrix.Identity;
            var local = LocalBounds;
            return Transform.ToMatrix(new SKPoint(local.MidX, local.MidY));
        }
    }

    /// <summary>The picking and selection bounds in document space.</summary>
    public SKRect GetBounds() => Transform.IsIdentity ? LocalBounds : Matrix.MapRect(LocalBounds);

    /// <summary>Everything drawn, shadow included, in document space.</summary>
    [JsonIgnore]
    public virtual SKRect CanvasBounds
    {
        get
        {
            var bounds = GetBounds();
            var shadow = Style.Shadow;
            if (shadow.Enabled)
            {
                float spread = MathF.Max(MathF.Abs(shadow.OffsetX), MathF.Abs(shadow.OffsetY)) + shadow.Blur * 2f;
                bounds.Inflate(spread, spread);
            }
            return bounds;
        }
    }

    /// <summary><see cref="CanvasBounds"/> cut down to <see cref="Clip"/>.</summary>
    [JsonIgnore]
    public SKRect VisibleCanvasBounds
    {
        get
        {
            var bounds = CanvasBounds;
            if (Clip is not { Length: > 0 }) return bounds;
            return SKRect.Intersect(bounds, BoundsOf(Clip)) is { Width: > 0, Height: > 0 } visible ? visible : SKRect.Empty;
        }
    }

    public void Render(SKCanvas canvas) => Render(canvas, RenderContext.None);

    public void Render(SKCanvas canvas, RenderContext context)
    {
        if (Hidden) return;
        int save = canvas.Save();
        if (Clip is { Length: >= 3 })
        {
            using var clip = new SKPath();
            clip.AddPoly(Clip, close: true);
            canvas.ClipPath(clip, SKClipOperation.Intersect, antialias: true);
        }
        if (!Transform.IsIdentity)
        {
            var matrix = Matrix;
            canvas.Concat(ref matrix);
        }
        OnRender(canvas, context);
        canvas.RestoreToCount(save);
    }

    protected abstract void OnRender(SKCanvas canvas, RenderContext context);

    /// <summary>Whether a document point picks this object.</summary>
    public bool HitTest(SKPoint documentPoint)
    {
        if (Hidden) return false;
        if (Clip is { Length: >= 3 })
        {
            using var clip = new SKPath();
            clip.AddPoly(Clip, close: true);
            if (!clip.Contains(documentPoint.X, documentPoint.Y)) return false;
        }
        var local = documentPoint;
        if (!Transform.IsIdentity)
        {
            if (!Matrix.TryInvert(out var inverse)) return false;
            local = inverse.MapPoint(documentPoint);
        }
        return OnHitTest(local);
    }

    protected virtual bool OnHitTest(SKPoint localPoint) => LocalBounds.Contains(localPoint);

    /// <summary>A copy with a new id, carrying the style, transform, clip, lock and group.</summary>
    public AnnotationObject Clone()
    {
        var copy = CloneCore();
        copy.Style = Style;
        copy.Transform = Transform;
        copy.Locked = Locked;
        copy.Hidden = Hidden;
        copy.GroupId = GroupId;
        copy.Clip = Clip?.ToArray();
        return copy;
    }

    protected abstract AnnotationObject CloneCore();

    /// <summary>Moves the geometry; exactly reversible by the opposite move.</summary>
    public virtual void Translate(float dx, float dy)
        => MapGeometry(p => new SKPoint(p.X + dx, p.Y + dy));

    /// <summary>Maps every stored point through <paramref name="map"/> (crop, rotate, flip, resize).</summary>
    internal virtual void MapGeometry(Func<SKPoint, SKPoint> map)
    {
    }

    /// <summary>Told after the image has turned by <paramref name="quarterTurns"/> clockwise.</summary>
    internal virtual void OnImageRotated(int quarterTurns)
    {
    }

    /// <summary>Maps the geometry, the clip and the transform's offset through <paramref name="map"/>;
    /// a mirroring map also mirrors the rotation.</summary>
    public void MapGeometryWithClip(Func<SKPoint, SKPoint> map)
    {
        MapGeometry(map);
        if (Clip is not null) Clip = Array.ConvertAll(Clip, p => map(p));
        if (Transform.IsIdentity) return;

        SKPoint origin = map(SKPoint.Empty);
        SKPoint across = map(new SKPoint(1, 0));
        SKPoint down = map(new SKPoint(0, 1));
        SKPoint offset = map(new SKPoint(Transform.TranslateX, Transform.TranslateY));
        bool mirrored = (across.X - origin.X) * (down.Y - origin.Y) - (across.Y - origin.Y) * (down.X - origin.X) < 0;
        Transform = Transform with
        {
            TranslateX = offset.X - origin.X,
            TranslateY = offset.Y - origin.Y,
            Rotation = mirrored ? -Transform.Rotation : Transform.Rotation,
        };
    }

    /// <summary>The clip this object needs, still in pre-crop document space, once the image is
    /// cropped to <paramref name="region"/>: the current clip when the object lies wholly inside,
    /// otherwise the region intersected with the current clip.</summary>
    public SKPoint[]? ClipForCrop(SKRectI region)
    {
        SKRect keep = region;
        if (Clip is { Length: > 0 }) keep = SKRect.Intersect(keep, BoundsOf(Clip));
        if (keep.Contains(VisibleCanvasBounds)) return Clip?.ToArray();
        return
        [
            new SKPoint(keep.Left, keep.Top), new SKPoint(keep.Right, keep.Top),
            new SKPoint(keep.Right, keep.Bottom), new SKPoint(keep.Left, keep.Bottom),
        ];
    }

    private static SKRect BoundsOf(SKPoint[] points)
    {
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        foreach (var p in points)
        {
            left = MathF.Min(left, p.X);
            top = MathF.Min(top, p.Y);
            right = MathF.Max(right, p.X);
            bottom = MathF.Max(bottom, p.Y);
        }
        return new SKRect(left, top, right, bottom);
    }

    // -- paint helpers ------------------------------------------------------

    protected SKPaint CreateStrokePaint()
    {
        var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Style.StrokeWidth,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = Style.WithOpacity(Style.Stroke),
        };
        if (Style.DashIntervals() is { } intervals) paint.PathEffect = SKPathEffect.CreateDash(intervals, 0);
        return paint;
    }

    /// <summary>The fill, as a top-to-bottom gradient across <paramref name="bounds"/> when the style has one.</summary>
    protected SKPaint CreateFillPaint(SKRect bounds)
    {
        var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Style.WithOpacity(Style.Fill) };
        if (Style.HasGradient)
        {
            paint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(bounds.MidX, bounds.Top), new SKPoint(bounds.MidX, bounds.Bottom),
                [Style.WithOpacity(Style.Fill), Style.WithOpacity(Style.FillGradientTo)],
                SKShaderTileMode.Clamp);
        }
        return paint;
    }

    /// <summary>Runs <paramref name="draw"/> offset by the style's shadow with a blurred shadow
    /// paint; does nothing when the shadow is off.</summary>
    protected void WithShadow(SKCanvas canvas, Action<SKCanvas, SKPaint> draw)
    {
        var shadow = Style.Shadow;
        if (!shadow.Enabled) return;
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = Style.WithOpacity(shadow.Colour),
            MaskFilter = shadow.Blur > 0 ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, shadow.Blur / 2f) : null,
        };
        int save = canvas.Save();
        canvas.Translate(shadow.OffsetX, shadow.OffsetY);
        draw(canvas, paint);
        canvas.RestoreToCount(save);
    }

    /// <summary>How far from a thin line a click still picks it: half the stroke plus <paramref name="minimum"/>.</summary>
    protected float PickSlop(float minimum) => Style.StrokeWidth / 2f + minimum;

    protected float PickTolerance => PickSlop(2f);

    protected static bool WithinGrabDistance(SKRect rect, SKPoint point, float distance)
    {
        rect.Inflate(distance, distance);
        return rect.Contains(point);
    }
}
