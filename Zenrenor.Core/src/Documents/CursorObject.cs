using System;
using SkiaSharp;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>
/// A representation of a pointer, not a capture of one. The pointer is
/// drawn from primitives instead of a cropped bitmap, so it is exactly as
/// sharp as everything around it.
/// </summary>
public sealed class CursorObject : AnnotationObject
{
    public override ToolKind Tool => ToolKind.Cursor;

    /// <summary>
    /// The point the pointer is drawn from: the arrow's tip, the top-left
    /// corner of the other shapes. Stored as the anchor rather than the
    /// shape's bounds so the same annotation can be redrawn in a different
    /// shape after the fact.
    /// </summary>
    public SKPoint HotSpot { get; set; }

    public CursorShape Shape { get; set; }

    public float Size { get; set; } = 22;

    /// <summary>Draws a disc around the hot spot, as a click marker.</summary>
    public bool Highlight { get; set; }

    /// <summary>The highlight disc's radius, in document pixels.</summary>
    public float HighlightRadius { get; set; } = 26;

    /// <summary>
    /// Translucent, so what the disc surrounds stays visible.
    /// </summary>
    public SKColor HighlightColour { get; set; } = new(0xFF, 0xC1, 0x07, 0x80);

    protected override SKRect LocalBounds
    {
        get
        {
            // The same box for every shape: the pointer's footprint, the
            // highlight disc when there is one, and room for the stroke.
            float arrowWidth = Size * 0.98f;
            // Every shape fits a Size by 0.98×Size box from the hot spot, since no path coordinate
            // exceeds 0.98 across (the Help oval) or 1.0 down; e.g. Size 22 gives about 22 by 22.
            var reach = new SKRect(HotSpot.X, HotSpot.Y, HotSpot.X + arrowWidth, HotSpot.Y + Size);
            if (Highlight)
            {
                reach = SKRect.Union(reach, new SKRect(
                    HotSpot.X - HighlightRadius, HotSpot.Y - HighlightRadius,
                    HotSpot.X + HighlightRadius, HotSpot.Y + HighlightRadius));
            }
            // Inflated by the full stroke width though the outline uses only 0.4 of it, leaving
            // margin for the stroke and the shadow.
            reach.Inflate(Style.StrokeWidth, Style.StrokeWidth);
            return reach;
        }
    }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        if (Highlight)
        {
            using var halo = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Fill,
                Color = Style.WithOpacity(HighlightColour),
            };
            // The disc is drawn first so the pointer sits on top of it.
            canvas.DrawCircle(HotSpot, HighlightRadius, halo);
        }

        using SKPath path = BuildPath();
        // The shadow pass goes before the fill and outline so it lies beneath the pointer.
        WithShadow(canvas, (c, paint) => c.DrawPath(path, paint));

        using var fill = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Fill,
            Color = Style.WithOpacity(Style.Fill.Alpha > 0 ? Style.Fill : SKColors.White),
        };
        canvas.DrawPath(path, fill);

        using var outline = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1, Style.StrokeWidth * 0.4f),
            StrokeJoin = SKStrokeJoin.Round,
            Color = Style.WithOpacity(Style.Stroke.Alpha > 0 ? Style.Stroke : SKColors.Black),
        };
        canvas.DrawPath(path, outline);
    }

    /// <summary>The pointer's outline in document space, laid out on a unit
    /// grid from the hot spot and scaled by <see cref="Size"/>.</summary>
    public SKPath BuildPath()
    {
        var path = new SKPath();
        float s = Size;
        // Grid units are fractions of Size measured from the hot spot: u=0.5 at Size 22 is 11
        // pixels right of it.
        float X(float u) => HotSpot.X + u * s;
        float Y(float v) => HotSpot.Y + v * s;
        void M(float u, float v) => path.MoveTo(X(u), Y(v));
        void L(float u, float v) => path.LineTo(X(u), Y(v));

        switch (Shape)
        {
            case CursorShape.Hand:
                M(0.3f, 0); L(0.44f, 0); L(0.44f, 0.44f); L(0.56f, 0.40f); L(0.68f, 0.44f);
                L(0.74f, 0.52f); L(0.74f, 0.86f); L(0.60f, 1.00f); L(0.26f, 1.00f);
                L(0.10f, 0.74f); L(0.16f, 0.66f); L(0.30f, 0.76f); path.Close();
                break;
            case CursorShape.IBeam:
                M(0.16f, 0); L(0.60f, 0); L(0.60f, 0.10f); L(0.44f, 0.10f);
                L(0.44f, 0.90f); L(0.60f, 0.90f); L(0.60f, 1.00f); L(0.16f, 1.00f);
                L(0.16f, 0.90f); L(0.32f, 0.90f); L(0.32f, 0.10f); L(0.16f, 0.10f); path.Close();
                break;
            case CursorShape.Crosshair:
                // Two overlapping clockwise rectangles fill as one cross under the default nonzero
                // fill rule.
                path.AddRect(new SKRect(X(0.34f), Y(0), X(0.42f), Y(1)), SKPathDirection.Clockwise);
                path.AddRect(new SKRect(X(0), Y(0.46f), X(0.76f), Y(0.54f)), SKPathDirection.Clockwise);
                break;
            case CursorShape.Wait:
                M(0.10f, 0); L(0.66f, 0); L(0.66f, 0.16f); L(0.42f, 0.46f); L(0.66f, 0.80f);
                L(0.66f, 1.00f); L(0.10f, 1.00f); L(0.10f, 0.80f); L(0.34f, 0.46f); L(0.10f, 0.16f); path.Close();
                break;
            case CursorShape.ResizeHorizontal:
                M(0, 0.50f); L(0.20f, 0.30f); L(0.20f, 0.42f); L(0.56f, 0.42f); L(0.56f, 0.30f);
                L(0.76f, 0.50f); L(0.56f, 0.70f); L(0.56f, 0.58f); L(0.20f, 0.58f); L(0.20f, 0.70f); path.Close();
                break;
            case CursorShape.ResizeVertical:
                M(0.38f, 0); L(0.58f, 0.22f); L(0.46f, 0.22f); L(0.46f, 0.78f); L(0.58f, 0.78f);
                L(0.38f, 1.00f); L(0.18f, 0.78f); L(0.30f, 0.78f); L(0.30f, 0.22f); L(0.18f, 0.22f); path.Close();
                break;
            case CursorShape.Help:
                AddArrow(path, X, Y);
                // The Help oval sits beside the arrow tip, reaching 0.98 across, the widest point
                // of any shape.
                path.AddOval(new SKRect(X(0.58f), Y(0.46f), X(0.98f), Y(0.86f)), SKPathDirection.Clockwise);
                break;
            default:
                AddArrow(path, X, Y);
                break;
        }
        return path;
    }

    /// <summary>The standard arrow pointer, its tip at the origin of the
    /// grid.</summary>
    private static void AddArrow(SKPath path, Func<float, float> X, Func<float, float> Y)
    {
        path.MoveTo(X(0), Y(0));
        path.LineTo(X(0), Y(0.80f));
        path.LineTo(X(0.20f), Y(0.62f));
        path.LineTo(X(0.34f), Y(0.96f));
        path.LineTo(X(0.48f), Y(0.90f));
        path.LineTo(X(0.34f), Y(0.58f));
        path.LineTo(X(0.58f), Y(0.56f));
        path.Close();
    }

    protected override bool OnHitTest(SKPoint localPoint)
    {
        SKRect bounds = LocalBounds;
        // Four extra pixels around the bounds make the small pointer easier to grab.
        bounds.Inflate(4, 4);
        return bounds.Contains(localPoint);
    }

    public override void Translate(float dx, float dy)
    {
        HotSpot = new SKPoint(HotSpot.X + dx, HotSpot.Y + dy);
    }

    /// <summary>
    /// Only the hot spot is mapped; Size and the highlight radius stay fixed, so scaling transforms
    /// move the pointer without resizing it.
    /// </summary>
    internal override void MapGeometry(Func<SKPoint, SKPoint> map) => HotSpot = map(HotSpot);

    protected override AnnotationObject CloneCore()
    {
        return new CursorObject
        {
            HotSpot = HotSpot, Shape = Shape, Size = Size, Highlight = Highlight,
            HighlightRadius = HighlightRadius, HighlightColour = HighlightColour,
        };
    }
}
