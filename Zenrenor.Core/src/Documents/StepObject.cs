using SkiaSharp;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>
/// A numbered step marker: a circle, rounded square or teardrop around <see cref="Centre"/> with its
/// label inside. The label is given by the <see cref="StepSequence"/> the step belongs to.
/// </summary>
public sealed class StepObject : AnnotationObject
{
    /// <summary>How far a teardrop's point reaches from the centre, in radii.</summary>
    private const float TipReach = 1.41421356f;

    public override ToolKind Tool => ToolKind.Step;

    public string? SequenceId { get; set; }

    public int Ordinal { get; set; } = 1;

    public string Label { get; set; } = "1";

    /// <summary>The centre of the round part of the marker.</summary>
    public SKPoint Centre { get; set; }

    public StepShape Shape { get; set; }

    public float Diameter { get; set; } = 36f;

    /// <summary>A teardrop points left; flipped, it points right.</summary>
    public bool Flipped { get; set; }

    /// <summary>Whether the shape has a point that can be flipped.</summary>
    public static bool Points(StepShape shape) => shape == StepShape.Teardrop;

    /// <summary>The default marker size: readable on the image and on screen at this zoom.</summary>
    public static float DefaultDiameter(int width, int height, float viewZoom)
    {
        float fromImage = Math.Clamp(Math.Max(width, height) * 0.025f, 28f, 120f);
        return MathF.Max(fromImage, 28f / MathF.Max(viewZoom, 0.05f));
    }

    /// <summary>The smallest size a step may take over from the step it follows, so a chain of steps
    /// never shrinks below what can be read at this zoom.</summary>
    public static float MinimumInheritedDiameter(int width, int height, float viewZoom)
        => MathF.Max(18f, DefaultDiameter(width, height, viewZoom) * 0.5f);

    /// <summary>The top of the marker-size slider for this image, never below the current size.</summary>
    public static float MarkerSizeMaximum(int width, int height, float current)
        => MathF.Max(current, MathF.Max(96f, Math.Min(width, height) * 0.25f));

    /// <summary>The centre and diameter that fit the marker, stroke included, into a square of side
    /// <paramref name="square"/> less <paramref name="margin"/> on each side.</summary>
    public static (SKPoint Centre, float Diameter) FitInSquare(StepShape shape, float square, float margin, float strokeWidth)
    {
        float available = MathF.Max(1f, square - margin * 2f - strokeWidth);
        float middle = square / 2f;
        if (!Points(shape)) return (new SKPoint(middle, middle), available);

        // The teardrop is (1 + TipReach) radii wide; the circle part is shifted away from the point.
        float radius = available / (1f + TipReach);
        return (new SKPoint(middle + radius * (TipReach - 1f) / 2f, middle), radius * 2f);
    }

    /// <summary>Takes the size, shape and pointing of the step this one follows.</summary>
    public void MatchSizeAndShapeOf(StepObject reference, float minimumDiameter)
    {
        ArgumentNullException.ThrowIfNull(reference);
        Diameter = MathF.Max(reference.Diameter, minimumDiameter);
        Shape = reference.Shape;
        Flipped = reference.Flipped;
    }

    protected override SKRect LocalBounds
    {
        get
        {
            float radius = Diameter / 2f;
            var bounds = new SKRect(Centre.X - radius, Centre.Y - radius, Centre.X + radius, Centre.Y + radius);
            if (Points(Shape))
            {
                if (Flipped) bounds.Right = Centre.X + radius * TipReach;
                else bounds.Left = Centre.X - radius * TipReach;
            }
            if (Style.HasStroke) bounds.Inflate(Style.StrokeWidth / 2f, Style.StrokeWidth / 2f);
            return bounds;
        }
    }

    public SKPath BuildPath()
    {
        var path = new SKPath();
        float radius = Diameter / 2f;
        switch (Shape)
        {
            case StepShape.RoundedSquare:
                path.AddRoundRect(new SKRoundRect(
                    new SKRect(Centre.X - radius, Centre.Y - radius, Centre.X + radius, Centre.Y + radius),
                    radius * 0.3f, radius * 0.3f));
                break;
            case StepShape.Teardrop:
            {
                // The point sits TipReach radii out, so its two edges meet the circle at right angles
                // to each other (at ±45° from the axis).
                float direction = Flipped ? 1f : -1f;
                float edge = radius * 0.70710678f;
                path.MoveTo(Centre.X + direction * radius * TipReach, Centre.Y);
                path.LineTo(Centre.X + direction * edge, Centre.Y - edge);
                path.ArcTo(new SKRect(Centre.X - radius, Centre.Y - radius, Centre.X + radius, Centre.Y + radius),
                    Flipped ? -45f : 225f, Flipped ? -270f : 270f, false);
                path.Close();
                break;
            }
            default:
                path.AddCircle(Centre.X, Centre.Y, radius);
                break;
        }
        return path;
    }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        if (Diameter <= 0f) return;
        using var path = BuildPath();
        WithShadow(canvas, (c, paint) => c.DrawPath(path, paint));

        using (var fill = CreateFillPaint(LocalBounds))
        {
            if (!Style.HasFill) fill.Color = Style.WithOpacity(Style.Stroke);
            canvas.DrawPath(path, fill);
        }

        if (Style.HasStroke && Style.HasFill)
        {
            using var ring = CreateStrokePaint();
            ring.StrokeWidth = MathF.Min(Style.StrokeWidth, Diameter * 0.12f);
            canvas.DrawPath(path, ring);
        }

        if (Label.Length == 0) return;
        using var text = TextLayout.CreateTextPaint(Style with { Bold = true });
        text.TextAlign = SKTextAlign.Center;
        text.TextSize = Diameter * (Label.Length switch { 1 => 0.56f, 2 => 0.46f, _ => 0.36f });
        var metrics = text.FontMetrics;
        // The baseline is placed so the cap height sits centred on the round part.
        float baseline = Centre.Y - (metrics.Ascent + metrics.Descent) / 2f;
        canvas.DrawText(Label, Centre.X, baseline, text);
    }

    protected override bool OnHitTest(SKPoint localPoint)
    {
        using var path = BuildPath();
        if (path.Contains(localPoint.X, localPoint.Y)) return true;
        float reach = Diameter / 2f + PickTolerance;
        float dx = localPoint.X - Centre.X, dy = localPoint.Y - Centre.Y;
        return dx * dx + dy * dy <= reach * reach;
    }

    public override void Translate(float dx, float dy) => Centre = new SKPoint(Centre.X + dx, Centre.Y + dy);

    internal override void MapGeometry(Func<SKPoint, SKPoint> map) => Centre = map(Centre);

    protected override AnnotationObject CloneCore() => new StepObject
    {
        SequenceId = SequenceId,
        Ordinal = Ordinal,
        Label = Label,
        Centre = Centre,
        Shape = Shape,
        Diameter = Diameter,
        Flipped = Flipped,
    };
}
