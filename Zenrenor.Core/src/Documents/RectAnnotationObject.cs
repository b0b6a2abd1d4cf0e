using System.Text.Json.Serialization;
using SkiaSharp;

namespace Zenrenor.Core.Documents;

/// <summary>An axis-aligned rectangle — the parent of the rectangle-based objects.</summary>
public abstract class RectAnnotationObject : AnnotationObject
{
    private SKRect _rect;

    public SKRect Rect
    {
        get => _rect;
        // The rectangle is always stored standardized (Left ≤ Right, Top ≤ Bottom), so a drag in
        // any direction gives non-negative Width and Height.
        set => _rect = value.Standardized;
    }

    protected override SKRect LocalBounds
    {
        get
        {
            SKRect bounds = _rect;
            if (Style.HasStroke)
                bounds.Inflate(Style.StrokeWidth / 2f, Style.StrokeWidth / 2f);
            return bounds;
        }
    }

    [JsonIgnore]
    public float Width => _rect.Width;

    [JsonIgnore]
    public float Height => _rect.Height;

    public override void Translate(float dx, float dy)
        => Rect = new SKRect(_rect.Left + dx, _rect.Top + dy, _rect.Right + dx, _rect.Bottom + dy);

    /// <summary>Replaces the rectangle — kept as a method so shapes can keep the
    /// property immutable to callers while still being resized by handles.</summary>
    public void SetRect(SKRect rect) => Rect = rect;

    protected RectAnnotationObject()
    {
    }

    internal override void MapGeometry(System.Func<SKPoint, SKPoint> map)
    {
        // A rectangle maps into a rectangle only on right-angle transforms; the two
        // corners are mapped and the setter standardises the result.
        SKPoint corner1 = map(new SKPoint(_rect.Left, _rect.Top));
        SKPoint corner2 = map(new SKPoint(_rect.Right, _rect.Bottom));
        // A mirroring map swaps the corners. The setter standardizes them back into order.
        Rect = new SKRect(corner1.X, corner1.Y, corner2.X, corner2.Y);
    }
}
