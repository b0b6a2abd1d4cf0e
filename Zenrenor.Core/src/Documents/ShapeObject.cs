using System.Text.Json.Serialization;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Tools;
using SkiaSharp;

namespace Zenrenor.Core.Documents;

/// <summary>A kind of shape the shape tool can place.</summary>
public enum ShapeKind
{
    Rectangle,
    RoundedRectangle,
    Ellipse,
    Triangle,
    Polygon,
    Star,
    Line,
    Diamond,
    Pentagon,
    Hexagon
}

/// <summary>
/// A vector shape. Every kind is described by one path, built on demand. A line's start and end
/// are two opposite corners of its rect, chosen by <see cref="LineFlipped"/>.
/// </summary>
public sealed class ShapeObject : RectAnnotationObject
{
    public ShapeKind Kind { get; set; }

    /// <summary>Sides for a polygon, points for a star.</summary>
    public int Sides { get; set; } = 5;

    /// <summary>How deep a star's inner points cut in, as a fraction of its outer radius.</summary>
    public float InnerRatio { get; set; } = 0.45f;

    /// <summary>
    /// Whether a line runs from the rect's bottom-left to its top-right rather than top-left to
    /// bottom-right, which is the only two corner pairs the drag can produce.
    /// </summary>
    public bool LineFlipped { get; set; }

    [JsonIgnore]
    public SKPoint LineStart => LineFlipped ? new SKPoint(Rect.Left, Rect.Bottom) : new SKPoint(Rect.Left, Rect.Top);

    [JsonIgnore]
    public SKPoint LineEnd => LineFlipped ? new SKPoint(Rect.Right, Rect.Top) : new SKPoint(Rect.Right, Rect.Bottom);

    /// <summary>Sets the line's rect and orientation from a drag. A zero-length drag degenerates to a dot.</summary>
    public void SetLineFromDrag(SKPoint start, SKPoint end)
    {
        // The Rect setter normalises the rect, so the line always lies on one of its two diagonals
        // and the flag only has to pick which one.
        Rect = new SKRect(start.X, start.Y, end.X, end.Y);
        // Flipped when exactly one axis runs backwards; a drag from (10,50) to (40,20) stores rect
        // (10,20,40,50) and draws bottom-left to top-right.
        LineFlipped = (end.X < start.X) != (end.Y < start.Y);
    }

    /// <summary>Moves just one end of a selected line, leaving the other fixed.</summary>
    public void MoveLineEndpoint(bool movingStart, SKPoint to)
    {
        if (Kind != ShapeKind.Line)
        {
            return;
        }

        // Reading the fixed end before SetLineFromDrag runs matters, because that call rewrites
        // Rect and LineFlipped.
        var other = movingStart ? LineEnd : LineStart;
        SetLineFromDrag(other, to);
    }

    public override ToolKind Tool => Kind switch
    {
        ShapeKind.RoundedRectangle => ToolKind.RoundedRectangle,
        ShapeKind.Ellipse => ToolKind.Ellipse,
        ShapeKind.Triangle => ToolKind.Triangle,
        ShapeKind.Polygon => ToolKind.Polygon,
        ShapeKind.Star => ToolKind.Star,
        ShapeKind.Line => ToolKind.Line,
        ShapeKind.Diamond => ToolKind.Diamond,
        ShapeKind.Pentagon => ToolKind.Pentagon,
        ShapeKind.Hexagon => ToolKind.Hexagon,
        _ => ToolKind.Rectangle
    };

    /// <summary>Builds the shape as a path in the annotation's own coordinates.</summary>
    public SKPath BuildPath()
    {
        var path = new SKPath();
        var rect = Rect;

        switch (Kind)
        {
            case ShapeKind.Rectangle:
                path.AddRect(rect);
                break;
            case ShapeKind.RoundedRectangle:
                // The radius is capped at half the shorter side; a 40x10 rect with CornerRadius 8
                // gets radius 5, and a negative width or height drives it to zero.
                var radius = MathF.Min(Style.CornerRadius, MathF.Min(rect.Width, rect.Height) / 2f);
                path.AddRoundRect(new SKRoundRect(rect, MathF.Max(0f, radius), MathF.Max(0f, radius)));
                break;
            case ShapeKind.Ellipse:
                path.AddOval(rect);
                break;
            case ShapeKind.Triangle:
                path.MoveTo(rect.MidX, rect.Top);
                path.LineTo(rect.Right, rect.Bottom);
                path.LineTo(rect.Left, rect.Bottom);
                path.Close();
                break;
            case ShapeKind.Polygon:
                // Fewer than three sides is raised to three so the path always encloses an area.
                AddRadial(path, Math.Max(3, Sides), 1f, 1f);
                break;
            case ShapeKind.Star:
                // A star needs twice its points as vertices, and the ratio is clamped so the inner
                // points neither meet the centre nor reach the outer radius.
                AddRadial(path, Math.Max(3, Sides) * 2, 1f, Math.Clamp(InnerRatio, 0.05f, 0.95f));
                break;
            case ShapeKind.Diamond or ShapeKind.Pentagon or ShapeKind.Hexagon:
                AddRadial(path, Kind == ShapeKind.Diamond ? 4 : Kind == ShapeKind.Pentagon ? 5 : 6, 1f, 1f);
                break;
            case ShapeKind.Line:
                var a = LineStart;
                var b = LineEnd;
                path.MoveTo(a.X, a.Y);
                path.LineTo(b.X, b.Y);
                break;
        }

        return path;
    }

    internal override void MapGeometry(Func<SKPoint, SKPoint> map)
    {
        ArgumentNullException.ThrowIfNull(map);

        if (Kind != ShapeKind.Line)
        {
            base.MapGeometry(map);
            return;
        }

        // A line maps its two endpoints instead of the rect, so a transform that mirrors one axis
        // still flips the line's orientation correctly.
        var a = map(LineStart);
        var b = map(LineEnd);
        SetLineFromDrag(a, b);
    }

    /// <summary>
    /// Vertices of a regular polygon or star, one point per vertex. A star alternates outer and
    /// inner radius, which is why it has double the sides.
    /// </summary>
    private void AddRadial(SKPath path, int vertices, float outer, float inner)
    {
        var rect = Rect;
        var cx = rect.MidX;
        var cy = rect.MidY;
        var rx = rect.Width / 2f;
        var ry = rect.Height / 2f;

        for (int i = 0; i < vertices; i++)
        {
            // Start at the top rather than the right so the shape sits balanced in its rect.
            var angle = (2 * MathF.PI * i / vertices) - (MathF.PI / 2f);
            // Even vertices sit on the outer radius and odd ones on the inner; with a polygon's
            // inner of 1 every vertex is outer.
            var radiusFactor = (i % 2 == 0 || inner >= 1f) ? outer : inner;
            var x = cx + (MathF.Cos(angle) * rx * radiusFactor);
            var y = cy + (MathF.Sin(angle) * ry * radiusFactor);

            if (i == 0)
            {
                path.MoveTo(x, y);
            }
            else
            {
                path.LineTo(x, y);
            }
        }

        path.Close();
    }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        using var path = BuildPath();

        void Body(SKCanvas c, SKPaint paint)
        {
            // A line has no area to fill, and an unfilled shape's shadow has to follow the outline
            // rather than fill the interior.
            if (Kind == ShapeKind.Line || !Style.HasFill)
            {
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = Style.StrokeWidth;
            }
            c.DrawPath(path, paint);
        }

        WithShadow(canvas, Body);

        if (Style.HasFill && Kind != ShapeKind.Line)
        {
            using var fill = CreateFillPaint(Rect);
            canvas.DrawPath(path, fill);
        }

        if (Style.HasStroke)
        {
            using var stroke = CreateStrokePaint();
            canvas.DrawPath(path, stroke);
        }
    }

    protected override bool OnHitTest(SKPoint localPoint)
    {
        var slop = PickSlop(6f);

        // A filled shape is picked anywhere inside its rect plus half the slop.
        if (Style.HasFill && Kind != ShapeKind.Line)
        {
            var filled = Rect;
            filled.Inflate(slop / 2f, slop / 2f);
            return filled.Contains(localPoint);
        }

        // The distance to the segment is used so that clicking the empty corners of a diagonal
        // line's rect does not select it.
        if (Kind == ShapeKind.Line)
        {
            return ArrowObject.DistanceToSegment(localPoint, LineStart, LineEnd) <= slop;
        }

        var expanded = Rect;
        expanded.Inflate(slop, slop);
        if (!expanded.Contains(localPoint))
        {
            return false;
        }

        return true;
    }

    protected override AnnotationObject CloneCore() => new ShapeObject
    {
        Rect = Rect,
        Kind = Kind,
        Sides = Sides,
        InnerRatio = InnerRatio,
        LineFlipped = LineFlipped
    };
}
