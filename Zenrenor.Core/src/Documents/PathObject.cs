using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>A freehand stroke: the pen and the highlighter.
///
/// The points are kept rather than only the finished path, so a stroke is still
/// a stroke after it is saved — a colour, a width and somewhere to put it — and
/// can be moved or rewritten afterwards instead of being pixels that happen to
/// look like a pen mark.</summary>
public sealed class PathObject : AnnotationObject
{
    public List<SKPoint> Points { get; set; } = new();

    /// <summary>How much the path is smoothed between raw input points: 0 keeps
    /// every point exactly. This is applied when the path is built rather than
    /// stored back over the points themselves.</summary>
    public float Smoothing { get; set; } = 0.6f;

    public bool Closed { get; set; }

    public override ToolKind Tool => ToolKind.Pen;

    protected override SKRect LocalBounds
    {
        get
        {
            // A stroke with no points has empty bounds, so it is neither drawn nor picked.
            if (Points.Count == 0) return SKRect.Empty;

            SKRect bounds = SKRect.Create(Points[0].X, Points[0].Y, 0, 0);
            foreach (SKPoint point in Points)
                bounds = SKRect.Union(bounds, SKRect.Create(point.X, point.Y, 0, 0));

            // Half the stroke either side of the bounding box, or the stroke is
            // clipped and the shadow and selection ring stop where the path does.
            float inflate = Math.Max(2, Style.StrokeWidth);
            bounds.Inflate(inflate, inflate);
            return bounds;
        }
    }

    /// <summary>The stroke as a path — a polyline, or a single dot when the user
    /// only tapped. Quadratic segments run through the midpoints of the raw
    /// points, the standard way to round off a polyline without losing where the
    /// pointer actually went.</summary>
    public SKPath BuildPath()
    {
        var path = new SKPath();
        if (Points.Count == 0) return path;

        if (Points.Count == 1)
        {
            // The dot's radius is half the stroke width, but never under 0.5, so a zero-width pen
            // still leaves a visible mark.
            path.AddCircle(Points[0].X, Points[0].Y, Math.Max(0.5f, Style.StrokeWidth / 2f));
            return path;
        }

        // The smoothing factor is ignored unless the style turns pen smoothing on. Out-of-range
        // stored values are clamped into 0..1.
        float smoothing = Style.PenSmoothing ? Math.Clamp(Smoothing, 0f, 1f) : 0f;

        path.MoveTo(Points[0]);

        if (smoothing <= 0.001f)
        {
            for (int i = 1; i < Points.Count; i++)
                path.LineTo(Points[i]);
        }
        else
        {
            // Every interior point becomes a control point. The curve ends at the midpoint towards
            // the next point, and the final straight segment reaches the last point exactly. With
            // only two points, this loop does nothing and the path is a single line.
            for (int i = 1; i < Points.Count - 1; i++)
            {
                SKPoint control = Points[i];
                SKPoint end = Points[i + 1];
                SKPoint middle = new(
                    control.X + (end.X - control.X) * 0.5f,
                    control.Y + (end.Y - control.Y) * 0.5f);

                // Smoothing pulls the control point towards the previous one, so
                // a fast direction change rounds off instead of cutting the corner.
                SKPoint damped = new(
                    control.X + (middle.X - control.X) * (1f - smoothing),
                    control.Y + (middle.Y - control.Y) * (1f - smoothing));

                path.QuadTo(damped, middle);
            }

            path.LineTo(Points[Points.Count - 1]);
        }

        if (Closed) path.Close();

        return path;
    }

    // -- calligraphic rendering --------------------------------------------

    /// <summary>Whether this stroke draws as a ribbon that swells on slow sections.
    ///
    /// CRITERION: pressure > 0.01 and at least three points. Below that a stroke
    /// is drawn as an ordinary stroked path.</summary>
    public bool IsCalligraphic => Style.PenPressure > 0.01f && Points.Count >= 3;

    /// <summary>Builds the outline of a filled ribbon whose width follows inverse speed.
    ///
    /// MATHEMATICS:
    ///   distance[i] = |points[i] - points[i-1]| (point distance, not wall-clock time)
    ///   meanDist    = sum(distance[i]) / (N - 1), at least 0.5
    ///
    /// Multiplier per point, clamped to [0.18, 1.7]:
    ///   t          = distance[i] / (meanDist * 2), clamped to [0, 1]
    ///   multiplier = 1 + pressure * (0.55 - 1.35 * t)
    ///
    /// Fast section (t=1): 1 - 0.8 * pressure → narrowest.
    /// Slow section (t=0): 1 + 0.55 * pressure → widest.
    ///
    /// WIDTH SMOOTHING:
    ///   Each point's width = average of itself and its immediate neighbours
    ///   (window radius 1); boundary points use only the neighbours they have.
    ///   This prevents width spikes when a quick direction change immediately
    ///   follows a pause.
    ///
    /// CONSTRUCTION (for each point i, using the smoothed widths):
    ///   tangent   = normalise(points[i+1] - points[i-1])
    ///   normal    = rotate tangent 90° CCW = (-ty, tx)
    ///   halfWidth = width[i] / 2
    ///   left[i]   = points[i] + normal * halfWidth
    ///   right[i]  = points[i] - normal * halfWidth
    ///
    ///   Path: MoveTo(left[0]), straight edges to left[N-1], straight edges back
    ///   to right[N-1] … right[0], Close, then add two circles for end caps.
    /// </summary>
    public SKPath BuildCalligraphicPath()
    {
        var result = new SKPath();
        // Fewer than three points yields an empty path. IsCalligraphic already excludes this case,
        // so the check only matters to outside callers.
        if (Points.Count < 3) return result;

        float pressure = Math.Clamp(Style.PenPressure, 0f, 1f);
        float baseWidth = Math.Max(1f, Style.StrokeWidth);

        // --- Segment distances ---
        float[] segDist = new float[Points.Count];
        float totalDist = 0f;
        for (int i = 1; i < Points.Count; i++)
        {
            float dx = Points[i].X - Points[i - 1].X;
            float dy = Points[i].Y - Points[i - 1].Y;
            segDist[i] = MathF.Sqrt(dx * dx + dy * dy);
            totalDist += segDist[i];
        }
        // Point 0 has no incoming segment, so it borrows the first one. Otherwise point 0 would
        // always count as a dead stop and swell.
        segDist[0] = segDist[1]; // duplicate the first segment for point 0

        // The 0.5 floor keeps a stroke of repeated points from dividing by zero and flagging
        // everything as fast.
        float meanDist = MathF.Max(0.5f, totalDist / MathF.Max(1f, Points.Count - 1));

        // --- Per-point widths ---
        float[] rawWidths = new float[Points.Count];
        for (int i = 0; i < Points.Count; i++)
        {
            // Worked example at pressure 1: with t = 1 the multiplier is 1 − 0.8 = 0.2. With t = 0
            // it is 1.55. A 10px pen therefore ranges from 2px to 15.5px.
            float t = Math.Clamp(segDist[i] / (meanDist * 2f), 0f, 1f);
            float multiplier = 1f + pressure * (0.55f - 1.35f * t);
            rawWidths[i] = baseWidth * Math.Clamp(multiplier, 0.18f, 1.7f);
        }

        // --- 3-point moving average over width array (window radius 1) ---
        // Boundary points use only the available neighbours (no wrap-around).
        float[] widths = new float[Points.Count];
        for (int i = 0; i < Points.Count; i++)
        {
            int from = Math.Max(0, i - 1);
            int to = Math.Min(Points.Count - 1, i + 1);
            float sum = 0f;
            for (int k = from; k <= to; k++)
                sum += rawWidths[k];
            // The end points average two widths and the inner points average three. For example,
            // raw widths 4, 10, 4 give 7, 6, 7.
            widths[i] = sum / (to - from + 1);
        }

        // --- Left and right edge points ---
        SKPoint[] left = new SKPoint[Points.Count];
        SKPoint[] right = new SKPoint[Points.Count];

        for (int i = 0; i < Points.Count; i++)
        {
            // The ends use a one-sided tangent because prev or next clamps onto the point itself.
            SKPoint prev = Points[Math.Max(0, i - 1)];
            SKPoint next = Points[Math.Min(Points.Count - 1, i + 1)];
            float tdx = next.X - prev.X;
            float tdy = next.Y - prev.Y;
            float tLen = MathF.Sqrt(tdx * tdx + tdy * tdy);

            // Normal = tangent rotated 90° counter-clockwise.
            float nx = tLen < 1e-4f ? 0f : -tdy / tLen;
            float ny = tLen < 1e-4f ? 1f : tdx / tLen;

            float half = widths[i] / 2f;
            left[i] = new SKPoint(Points[i].X + nx * half, Points[i].Y + ny * half);
            right[i] = new SKPoint(Points[i].X - nx * half, Points[i].Y - ny * half);
        }

        // --- Assemble closed ribbon path ---
        result.MoveTo(left[0]);
        for (int i = 1; i < left.Length; i++)
            result.LineTo(left[i]);
        for (int i = right.Length - 1; i >= 0; i--)
            result.LineTo(right[i]);
        result.Close();

        // End caps as circles centred on the terminal joints.
        result.AddCircle(Points[0].X, Points[0].Y, widths[0] / 2f, SKPathDirection.CounterClockwise);
        result.AddCircle(Points[^1].X, Points[^1].Y, widths[^1] / 2f, SKPathDirection.CounterClockwise);

        return result;
    }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        if (Points.Count == 0) return;

        // Calligraphic ribbon: drawn as a solid filled outline rather than a
        // stroked path, because the width varies along its length.
        if (IsCalligraphic && !Closed)
        {
            RenderCalligraphic(canvas);
            return;
        }

        using SKPath path = BuildPath();

        // A stroke has no fill, so without this every pen mark and highlight was
        // drawn with no drop shadow at all.
        WithShadow(canvas, (shadowCanvas, paint) =>
        {
            // The shadow pass draws the same stroke geometry, so the shadow matches the mark
            // rather than its bounding box.
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = Style.StrokeWidth;
            paint.StrokeCap = SKStrokeCap.Round;
            paint.StrokeJoin = SKStrokeJoin.Round;
            shadowCanvas.DrawPath(path, paint);
        });

        // The fill is drawn after the shadow and before the stroke, so the stroke sits on top of
        // the fill's edge.
        if (Closed && Style.HasFill)
        {
            using SKPaint fill = CreateFillPaint(LocalBounds);
            canvas.DrawPath(path, fill);
        }

        using SKPaint paint = CreateStrokePaint();

        // A lone tap builds a circle, so it is filled to draw as a dot.
        if (Points.Count == 1)
        {
            // A one-point path is a circle. Stroking it would draw a ring rather than a dot.
            paint.Style = SKPaintStyle.Fill;
            paint.Color = Style.WithOpacity(Style.Stroke);
        }

        canvas.DrawPath(path, paint);
    }

    /// <summary>Renders the calligraphic ribbon as a single solid fill.
    /// Called only when IsCalligraphic is true and Closed is false.</summary>
    private void RenderCalligraphic(SKCanvas canvas)
    {
        using SKPath ribbon = BuildCalligraphicPath();

        // The ribbon is a solid shape; a shadow here uses the path's own geometry.
        WithShadow(canvas, (shadowCanvas, paint) =>
        {
            paint.Style = SKPaintStyle.Fill;
            shadowCanvas.DrawPath(ribbon, paint);
        });

        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = Style.WithOpacity(Style.Stroke),
        };
        canvas.DrawPath(ribbon, paint);
    }

    protected override bool OnHitTest(SKPoint localPoint)
    {
        // Generous, because a 2px stroke is otherwise very hard to click.
        float slop = PickSlop(6);

        for (int i = 1; i < Points.Count; i++)
        {
            if (ArrowObject.DistanceToSegment(localPoint, Points[i - 1], Points[i]) <= slop)
                return true;
        }

        // A single-point stroke has no segments, so distance is measured to the point itself.
        return Points.Count == 1 && ArrowObject.DistanceToSegment(localPoint, Points[0], Points[0]) <= slop;
    }

    public override void Translate(float dx, float dy)
    {
        for (int i = 0; i < Points.Count; i++)
            Points[i] = new SKPoint(Points[i].X + dx, Points[i].Y + dy);
    }

    internal override void MapGeometry(System.Func<SKPoint, SKPoint> map)
    {
        for (int i = 0; i < Points.Count; i++)
            Points[i] = map(Points[i]);
    }

    protected override AnnotationObject CloneCore() => new PathObject
    {
        Points = new List<SKPoint>(Points),
        Smoothing = Smoothing,
        Closed = Closed,
    };
}
