/*
 * Draws a text bubble: a shape scaled to `Rect`, with an optional pointer that ends at `Tail`.
 * `BuildPath` joins the outline and the tail wedge into one path. The outline comes from
 * `BubbleArt` data when a shape has any, otherwise from built-in geometry. `OnRender` shadows,
 * fills and strokes that path, adds the circle trail for thought bubbles, then draws the text.
 * Each caret and selection query repeats `LayoutText` with a new paint, so editing follows the
 * same wrapping as drawing. `Tail` is in document coordinates, so `Translate` and `MapGeometry`
 * move it along with the base geometry.
 */
using SkiaSharp;

namespace Zenrenor.Core.Documents;

/// <summary>
/// A speech/thought bubble or tagged panel — Snagit's "callout". A shape filled with text, with an
/// optional pointer that ends wherever it is dragged (for a speech bubble: near the speaker) and that
/// thickens at the join so it reads as a natural extension of the bubble. The shape can be swapped
/// later without losing the text, and the tail can be moved by grabbing its end handle.
/// </summary>
public sealed class CalloutObject : RectAnnotationObject
{
    public override Zenrenor.Core.Tools.ToolKind Tool => Zenrenor.Core.Tools.ToolKind.Callout;

    public string Text { get; set; } = string.Empty;
    public CalloutShape Shape { get; set; }

    /// <summary>Where the pointer ends, in document coordinates.</summary>
    public SKPoint Tail { get; set; }

    public bool HasTail { get; set; } = true;
    public float TailWidth { get; set; } = 22f;

    protected override SKRect LocalBounds
    {
        get
        {
            SKRect bounds = base.LocalBounds;
            // A zero-size rectangle at the tip stretches the bounds to reach the tail end,
            // wherever it was dragged.
            if (HasTail) bounds = SKRect.Union(bounds, SKRect.Create(Tail.X, Tail.Y, 0f, 0f));
            return bounds;
        }
    }

    /// <summary>Default place for a newly drawn bubble's tail.</summary>
    public static SKPoint DefaultTail(SKRect rect)
        => new(rect.MidX - rect.Width * 0.2f, rect.Bottom + Math.Max(30f, rect.Height * 0.6f));

    /// <summary>Grows the bubble so its text fits, keeping its top-left corner.</summary>
    public void FitToText()
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        // Wraps at the current inner width (rectangle minus padding on both sides, clamped at
        // zero), so the bubble can grow taller but keeps the line breaks of its present width.
        var wrapped = TextLayout.Wrap(Text, paint, Math.Max(0f, Rect.Width - Style.Padding * 2f));
        var measured = TextLayout.Measure(wrapped, Style, paint);
        // Ovals need more room than their bounding rectangle suggests — text only fills the middle.
        float ovalness = Shape switch
        {
            CalloutShape.ThoughtBubble or CalloutShape.Cloud => 1.35f,
            CalloutShape.Ellipse or CalloutShape.Star => 1.25f,
            CalloutShape.Shout => 1.75f,
            CalloutShape.Heart => 1.7f,
            CalloutShape.CloudSpeech or CalloutShape.TallCloud or CalloutShape.Thought => 1.5f,
            CalloutShape.RoundSpeech or CalloutShape.WideSpeech or CalloutShape.Stitched => 1.35f,
            CalloutShape.Spiked => 1.2f,
            _ => 1f,
        };
        // Example: text measured 100×40 with padding 8 in an Ellipse gives (116×1.25, 56×1.25) =
        // 145×70.
        var wanted = new SKSize((measured.Width + Style.Padding * 2f) * ovalness,
            (measured.Height + Style.Padding * 2f) * ovalness);

        var rect = Rect;
        // Each side only grows, taking the larger of the current and wanted size, so calling this
        // never shrinks the bubble.
        Rect = new SKRect(rect.Left, rect.Top,
            rect.Left + Math.Max(rect.Width, wanted.Width),
            rect.Top + Math.Max(rect.Height, wanted.Height));
    }

    /// <summary>The text layout for the bubble's current shape, size and font.</summary>
    private (IReadOnlyList<string> Lines, SKRect Area) LayoutText(SKPaint paint)
    {
        var rect = Rect;
        var inner = new SKRect(rect.Left + Style.Padding, rect.Top + Style.Padding,
            rect.Right - Style.Padding, rect.Bottom - Style.Padding);
        var lines = TextLayout.Wrap(Text, paint, Math.Max(0f, inner.Width));
        var size = TextLayout.Measure(lines, Style, paint);
        // Centres the text block vertically. For example, a 100-high inner area with 40 of text
        // starts 30 down. Text taller than the area starts at the top and runs past the bottom.
        float top = inner.Top + Math.Max(0f, (inner.Height - size.Height) / 2f);
        // The area runs from the centred top to the inner bottom, and every caret and selection
        // call measures against this same rectangle.
        return (lines, new SKRect(inner.Left, top, inner.Right, inner.Bottom));
    }

    /// <summary>The caret's position inside the bubble, in document coordinates.</summary>
    public SKRect CaretRectangle(int caretIndex)
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        var (lines, area) = LayoutText(paint);
        return TextCaret.Rectangle(Text, lines, caretIndex, area, Style, paint, bulleted: false);
    }

    public int CaretIndexAt(SKPoint local)
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        var (lines, area) = LayoutText(paint);
        // The point is compared against the layout area, which is in the same coordinates as
        // `Rect`.
        return TextCaret.IndexAt(Text, lines, local, area, Style, paint, bulleted: false);
    }

    /// <summary>An Up/Down arrow's target, within the bubble's own wrapping.</summary>
    public int CaretMove(int caretIndex, int delta)
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        var (lines, _) = LayoutText(paint);
        return TextCaret.MoveVertically(Text, lines, caretIndex, delta, bulleted: false);
    }

    public IReadOnlyList<SKRect> SelectionRectangles(int start, int end)
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        var (lines, area) = LayoutText(paint);
        return TextCaret.SelectionRectangles(Text, lines, start, end, area, Style, paint, bulleted: false);
    }

    /// <summary>The bubble as one closed path — the shape and its tail combined.</summary>
    public SKPath BuildPath()
    {
        var path = new SKPath();
        var rect = Rect;
        // Caps the radius at half the shorter side. For example, radius 20 on a 30×100 rectangle
        // becomes 15.
        float corner = Math.Min(Style.CornerRadius, Math.Min(rect.Width, rect.Height) / 2f);

        // A shape with its own artwork carries its own outline: scale it into our rectangle first, so
        // everything generic — background, frame, shadow, tail, hit testing — still applies.
        string? art = BubbleArt.DataFor(Shape);
        if (art is not null)
        {
            // If the data does not parse, or its bounds are empty, the code falls back to the
            // rounded rectangle below.
            var outline = SKPath.ParseSvgPathData(art);
            if (outline is not null)
            {
                var shape = outline.Bounds;
                if (shape.Width > 0f && shape.Height > 0f)
                {
                    // Maps the artwork's bounds onto `Rect` with separate X and Y scales, so the
                    // art stretches to fit. For example, art bounds (0,0)–(50,25) into
                    // (100,200)–(300,300) scale by 4 and then shift by (100,200).
                    var fit = SKMatrix.CreateScaleTranslation(
                        rect.Width / shape.Width, rect.Height / shape.Height,
                        rect.Left - shape.Left * (rect.Width / shape.Width),
                        rect.Top - shape.Top * (rect.Height / shape.Height));
                    outline.Transform(fit);
                    path.AddPath(outline, SKPathAddMode.Append);
                    // Shapes that `BubbleArt` marks as taking no generic tail get no wedge.
                    if (HasTail && !BubbleArt.TakesNoGenericTail(Shape)) AddTail(path);
                    return path;
                }
            }
            // The fallback adds the tail whenever `HasTail` is set, without the
            // `TakesNoGenericTail` check.
            path.AddRoundRect(new SKRoundRect(rect, Math.Max(0f, corner), Math.Max(0f, corner)));
            if (HasTail) AddTail(path);
            return path;
        }

        switch (Shape)
        {
            case CalloutShape.Rectangle:
                path.AddRect(rect);
                break;
            case CalloutShape.Ellipse:
                path.AddOval(rect);
                break;
            case CalloutShape.Cloud:
                // Clouds get more and deeper bumps than thought bubbles, whose pointer is drawn
                // separately.
                AddBumps(path, rect, 11, 0.30f);
                break;
            case CalloutShape.ThoughtBubble:
                AddBumps(path, rect, 9, 0.24f);
                break;
            case CalloutShape.Banner:
                // The notch depth is 12% of the width, capped at 28. For example, a width of 300
                // gives 36, capped to 28.
                float notch = Math.Min(rect.Width * 0.12f, 28f);
                path.MoveTo(rect.Left, rect.Top);
                path.LineTo(rect.Right, rect.Top);
                path.LineTo(rect.Right - notch, rect.MidY);
                path.LineTo(rect.Right, rect.Bottom);
                path.LineTo(rect.Left, rect.Bottom);
                path.LineTo(rect.Left + notch, rect.MidY);
                path.Close();
                break;
            case CalloutShape.Star:
                AddStar(path, rect, 5, 0.45f);
                break;
            case CalloutShape.ArrowCallout:
                // The arrow head takes 28% of the width, at most 60. The shaft is the middle half
                // of the height.
                float arrowWidth = Math.Min(rect.Width * 0.28f, 60f);
                path.MoveTo(rect.Left, rect.MidY);
                path.LineTo(rect.Left + arrowWidth, rect.Top);
                path.LineTo(rect.Left + arrowWidth, rect.Top + rect.Height * 0.25f);
                path.LineTo(rect.Right, rect.Top + rect.Height * 0.25f);
                path.LineTo(rect.Right, rect.Bottom - rect.Height * 0.25f);
                path.LineTo(rect.Left + arrowWidth, rect.Bottom - rect.Height * 0.25f);
                path.LineTo(rect.Left + arrowWidth, rect.Bottom);
                path.Close();
                break;
            default:
                path.AddRoundRect(new SKRoundRect(rect, Math.Max(0f, corner), Math.Max(0f, corner)));
                break;
        }

        // A thought bubble's pointer is the circle trail drawn in `OnRender`, so it gets no wedge
        // here.
        if (HasTail && Shape != CalloutShape.ThoughtBubble) AddTail(path);
        return path;
    }

    private void AddTail(SKPath path)
    {
        var rect = Rect;
        var origin = new SKPoint(rect.MidX, rect.MidY);
        float dx = Tail.X - origin.X, dy = Tail.Y - origin.Y;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        // A tip within one unit of the centre has no direction to point in, so no tail is drawn.
        if (length < 1f) return;

        // The unit vector perpendicular to the centre-to-tip direction sets the two base corners
        // either side.
        var normalX = -dy / length;
        var normalY = dx / length;
        // The base is at least 4 wide, even when `TailWidth` is smaller.
        float half = Math.Max(4f, TailWidth) / 2f;

        // Pull the tail's base onto the bubble's own edge, so it clearly belongs to it rather than
        // floating on top.
        float halfWidth = rect.Width / 2f, halfHeight = rect.Height / 2f;
        float toEdge = float.MaxValue;
        // Distance from the centre to the rectangle's edge along the tail direction: the smaller
        // of the two axis limits.
        if (Math.Abs(dx) > 0.0001f) toEdge = Math.Min(toEdge, halfWidth / Math.Abs(dx / length));
        // Example: a 200×100 bubble with its tail straight down gives 50, and the base then sits
        // at 45.
        if (Math.Abs(dy) > 0.0001f) toEdge = Math.Min(toEdge, halfHeight / Math.Abs(dy / length));
        if (float.IsInfinity(toEdge) || toEdge == float.MaxValue) return;   // zero-sized bubble
        // The base sits at 90% of the distance to the edge, just inside the outline, so the wedge
        // overlaps the shape. It never goes further than one unit short of the tip.
        float baseDistance = Math.Min(toEdge * 0.9f, Math.Max(0f, length - 1f));

        var baseCenter = new SKPoint(origin.X + dx / length * baseDistance,
                                     origin.Y + dy / length * baseDistance);
        var baseA = new SKPoint(baseCenter.X + normalX * half, baseCenter.Y + normalY * half);
        var baseB = new SKPoint(baseCenter.X - normalX * half, baseCenter.Y - normalY * half);
        var tip = Tail;

        using var tail = new SKPath();
        tail.MoveTo(baseA);
        // Bulging towards the tip before it tapers makes the join look seamless instead of pinched.
        float bulge = Math.Min(half * 1.6f, (length - baseDistance) * 0.6f);
        tail.QuadTo(baseA.X + normalX * bulge + dx / length * bulge,
                    baseA.Y + normalY * bulge + dy / length * bulge, tip.X, tip.Y);
        tail.QuadTo(baseB.X - normalX * bulge + dx / length * bulge,
                    baseB.Y - normalY * bulge + dy / length * bulge, baseB.X, baseB.Y);
        tail.Close();
        // The wedge is appended as its own closed contour, so fill, stroke and shadow treat it as
        // part of the bubble.
        path.AddPath(tail);
    }

    private static void AddBumps(SKPath path, SKRect rect, int bumps, float depth)
    {
        float cx = rect.MidX, cy = rect.MidY;
        float rx = rect.Width / 2f, ry = rect.Height / 2f;
        // Example: on a 200×100 cloud at depth 0.30 the bump radius is 15. The centres then lie on
        // an ellipse of radii 85 by 35.
        float bump = Math.Min(rx, ry) * depth;
        for (int i = 0; i < bumps; i++)
        {
            float angle = MathF.Tau * i / bumps;
            float x = cx + MathF.Cos(angle) * (rx - bump);
            float y = cy + MathF.Sin(angle) * (ry - bump);
            path.AddCircle(x, y, bump);
        }
        // The central oval fills the gap between the bumps, so the middle is solid.
        path.AddOval(new SKRect(cx - (rx - bump), cy - (ry - bump), cx + (rx - bump), cy + (ry - bump)));
    }

    private static void AddStar(SKPath path, SKRect rect, int points, float inner)
    {
        float cx = rect.MidX, cy = rect.MidY;
        float rx = rect.Width / 2f, ry = rect.Height / 2f;
        for (int i = 0; i < points * 2; i++)
        {
            // Vertices alternate between the outer radius and the inner fraction, starting at the
            // top. For 5 points that is 10 vertices.
            float angle = MathF.PI * i / points - MathF.PI / 2f;
            float scale = i % 2 == 0 ? 1f : inner;
            float x = cx + MathF.Cos(angle) * rx * scale;
            float y = cy + MathF.Sin(angle) * ry * scale;
            if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
        }
        path.Close();
    }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        using var path = BuildPath();
        // The shadow goes first so that the fill and stroke cover it.
        WithShadow(canvas, (c, paint) => c.DrawPath(path, paint));
        if (Style.HasFill)
        {
            using var fill = CreateFillPaint(Rect);
            canvas.DrawPath(path, fill);
        }
        if (Style.HasStroke)
        {
            using var outline = CreateStrokePaint();
            canvas.DrawPath(path, outline);
        }

        // A thought bubble's pointer is a trail of descending circles, not one solid wedge.
        if (HasTail && Shape == CalloutShape.ThoughtBubble) DrawThoughtTrail(canvas);
        if (Text.Length > 0)
        {
            using var paint = TextLayout.CreateTextPaint(Style);
            var (lines, area) = LayoutText(paint);
            TextLayout.Draw(canvas, lines, area, Style, paint);
        }
    }

    /// <summary>A few progressively smaller circles between the bubble and its tip.</summary>
    private void DrawThoughtTrail(SKCanvas canvas)
    {
        var origin = new SKPoint(Rect.MidX, Rect.MidY);
        // The trail uses the fill colour when there is one, otherwise the stroke colour, with the
        // style's opacity.
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = Style.WithOpacity(Style.HasFill ? Style.Fill : Style.Stroke),
        };
        const int trailCount = 3;
        for (int i = 1; i <= trailCount; i++)
        {
            // The positions are 0.70, 0.85 and 1.0 of the way to the tip, so the last circle is
            // centred on `Tail`. The radii scale by 0.78, 0.56 and 0.34; with a width of 22 that
            // gives 8.58, 6.16 and 3.74.
            float t = 0.55f + i * 0.15f;
            float x = origin.X + (Tail.X - origin.X) * t;
            float y = origin.Y + (Tail.Y - origin.Y) * t;
            canvas.DrawCircle(x, y, TailWidth / 2f * (1f - i * 0.22f), paint);
        }
    }

    protected override bool OnHitTest(SKPoint localPoint)
    {
        var rect = Rect;
        // The rectangle test widens by the pick tolerance, so clicks just outside the edge still
        // select the bubble.
        rect.Inflate(PickTolerance, PickTolerance);
        if (rect.Contains(localPoint)) return true;

        // The tail counts too, so a whole speech bubble is one click target.
        if (!HasTail) return false;
        // The tail is tested as a straight segment from the centre, with a reach of at least 8
        // plus tolerance, rather than as the curved wedge.
        return ArrowObject.DistanceToSegment(localPoint, new SKPoint(Rect.MidX, Rect.MidY), Tail)
               <= Math.Max(8f, TailWidth / 2f) + PickTolerance;
    }

    public override void Translate(float dx, float dy)
    {
        base.Translate(dx, dy);
        // `Tail` is absolute, so it must move with `Rect` or the pointer would stay behind.
        Tail = new SKPoint(Tail.X + dx, Tail.Y + dy);
    }

    internal override void MapGeometry(Func<SKPoint, SKPoint> map)
    {
        base.MapGeometry(map);
        // The same mapping is applied to the tip, so the pointer follows any transform of the
        // bubble.
        Tail = map(Tail);
    }

    /// <summary>
    /// Copies the callout's own geometry, shape, text and tail settings into a new object.
    /// </summary>
    protected override AnnotationObject CloneCore() => new CalloutObject
    {
        Rect = Rect,
        Shape = Shape,
        Text = Text,
        Tail = Tail,
        HasTail = HasTail,
        TailWidth = TailWidth,
    };
}
