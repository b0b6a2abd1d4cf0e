using System;
using System.Text.Json.Serialization;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;
using SkiaSharp;

namespace Zenrenor.Core.Documents;

public sealed class ArrowObject : AnnotationObject
{
	public override ToolKind Tool => Curved ? ToolKind.CurvedArrow : ToolKind.Arrow;

	public SKPoint Start { get; set; }
	public SKPoint End { get; set; }

	/// <summary>Control point of the quadratic curve.</summary>
	public SKPoint Control { get; set; }

	public bool Curved { get; set; }

	public const float MinimumHeadScale = 1.2f;

	/// <summary>The arrowhead, scaled by head scale (read back off the style).</summary>
	private float HeadLength => Style.StrokeWidth * MathF.Max(Style.HeadScale, MinimumHeadScale);

	protected override SKRect LocalBounds
	{
		get
		{
			// Unlike CanvasBounds, this uses the raw control point, so the handle stays inside the
			// bounds even though the curve never reaches it.
			var rect = SKRect.Create(Start.X, Start.Y, 0, 0);
			rect = SKRect.Union(rect, SKRect.Create(End.X, End.Y, 0, 0));
			if (Curved) rect = SKRect.Union(rect, SKRect.Create(Control.X, Control.Y, 0, 0));

			// The margin is at least twice the stroke width, so thin arrows with small heads still
			// get room around them.
			var margin = Math.Max(HeadLength, Style.StrokeWidth * 2f);
			rect.Inflate(margin, margin);
			return rect;
		}
	}

	/// <summary>
	/// Where the geometry (chord, stroke and heads) falls on screen.
	/// </summary>
	public override SKRect CanvasBounds
	{
		get
		{
			var bounds = SKRect.Create(Start.X, Start.Y, 0, 0);
			bounds = SKRect.Union(bounds, SKRect.Create(End.X, End.Y, 0, 0));
			if (Curved) bounds = SKRect.Union(bounds, SKRect.Create(ExtremumX(), ExtremumY(), 0, 0));

			// The stroke caps and heads reach the endpoints, not just the handles.
			bounds.Inflate(InkPadding, InkPadding);

			// A non-identity transform is applied after padding, so the padding is scaled and
			// rotated along with the geometry.
			return Transform.IsIdentity ? bounds : Matrix.MapRect(bounds);
		}
	}

	/// <summary>
	/// How far the stroke, the heads and the shadow spread beyond the chord.
	/// </summary>
	private float InkPadding
	{
		get
		{
			var headLength = HeadLength;
			// The factor 0.45 matches the wing half-width used in DrawEnd, so the padding covers
			// how far a head spreads sideways.
			var tailLength = Style.Head == ArrowEnd.None ? 0f : headLength * 0.45f;
			var headEnd = Style.Tail == ArrowEnd.None ? 0f : headLength * 0.45f;
			var padding = MathF.Max(Style.StrokeWidth / 2f, MathF.Max(tailLength, headEnd)) + 1f;

			if (!Style.Shadow.Enabled) return padding;

			// A shadow can spread by its largest offset plus twice its blur on every side.
			var shadow = MathF.Max(MathF.Abs(Style.Shadow.OffsetX), MathF.Abs(Style.Shadow.OffsetY)) + Style.Shadow.Blur * 2f;
			return padding + shadow;
		}
	}

	/// <summary>
	/// The chord bulges towards the control point but never reaches it; the extreme a quadratic
	/// reaches on each axis is where its derivative is zero.
	/// </summary>
	private float ExtremumX() => AxisExtremum(Start.X, Control.X, End.X);

	private float ExtremumY() => AxisExtremum(Start.Y, Control.Y, End.Y);

	/// <summary>
	/// Finds the extreme value on one axis of a quadratic Bézier. It returns p0 when there is no
	/// interior extremum, because p0 is already inside the bounds. For example, p0=0, p1=10, p2=0
	/// gives t=0.5 and a peak of 5, half way to the control point.
	/// </summary>
	private static float AxisExtremum(float p0, float p1, float p2)
	{
		var denominator = p0 - 2f * p1 + p2;
		// A near-zero denominator means the derivative is linear with no turning point, so the
		// curve is monotonic on this axis.
		if (MathF.Abs(denominator) < 0.0001f) return p0;

		var t = (p0 - p1) / denominator;
		// A t value outside (0,1) lies beyond the drawn segment, so the endpoints already bound
		// this axis.
		if (t <= 0f || t >= 1f) return p0;

		var inverse = 1f - t;
		return inverse * inverse * p0 + 2f * inverse * t * p1 + t * t * p2;
	}

	/// <summary>A control point that bows the chord gently, used when the curve tool starts with one click-drag.</summary>
	public static SKPoint DefaultControl(SKPoint start, SKPoint end)
	{
		var midpoint = new SKPoint((start.X + end.X) / 2f, (start.Y + end.Y) / 2f);
		var dx = end.X - start.X;
		var dy = end.Y - start.Y;
		var length = MathF.Sqrt(dx * dx + dy * dy);
		// For a zero-length chord there is no direction, so the midpoint is returned instead of
		// dividing by zero.
		if (length < 0.001f) return midpoint;

		// Perpendicular to the chord, a quarter of the chord length away
		var offset = length * 0.25f;
		// This rotates the unit chord direction by 90° and moves a quarter of the length. For
		// example, (0,0) to (100,0) gives the midpoint (50,0) and a control point of (50,25).
		return new SKPoint(midpoint.X - dy / length * offset, midpoint.Y + dx / length * offset);
	}

	public SKPath BuildPath()
	{
		var path = new SKPath();
		path.MoveTo(Start);
		if (Curved) path.QuadTo(Control, End);
		else path.LineTo(End);
		return path;
	}

	/// <summary>Direction the head points, taken from the tangent at the end of the line.</summary>
	public SKPoint HeadDirection()
	{
		// The tangent of a quadratic at its end runs from the control point to the end point,
		// which is why the control point replaces Start when curved.
		var from = Curved ? Control : Start;
		return Normalise(End.X - from.X, End.Y - from.Y);
	}

	public SKPoint TailDirection()
	{
		var from = Curved ? Control : End;
		return Normalise(Start.X - from.X, Start.Y - from.Y);
	}

	private static SKPoint Normalise(float dx, float dy)
	{
		var length = MathF.Sqrt(dx * dx + dy * dy);
		// A degenerate direction falls back to +X, so heads still draw on a zero-length arrow.
		return length < 0.0001f ? new SKPoint(1, 0) : new SKPoint(dx / length, dy / length);
	}

	protected override void OnRender(SKCanvas canvas, RenderContext context)
	{
		using var path = BuildPath();
		using var stroke = CreateStrokePaint();
		var headLength = HeadLength;

		// Shorten the stroke under any filled head so translucent or dashed lines don't show through
		using var line = TrimmedPath(headLength);

		// The shadow is drawn first, then the stroke, then the heads, so the heads sit on top of
		// the line end.
		WithShadow(canvas, (c, paint) =>
		{
			paint.Style = SKPaintStyle.Stroke;
			paint.StrokeWidth = Style.StrokeWidth;
			paint.StrokeCap = SKStrokeCap.Round;
			c.DrawPath(line, paint);

			paint.Style = SKPaintStyle.Fill;
			DrawEnd(c, paint, End, HeadDirection(), Style.Head, headLength);
			DrawEnd(c, paint, Start, TailDirection(), Style.Tail, headLength);
		});

		canvas.DrawPath(line, stroke);

		using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Style.WithOpacity(Style.Stroke) };
		DrawEnd(canvas, fill, End, HeadDirection(), Style.Head, headLength);
		DrawEnd(canvas, fill, Start, TailDirection(), Style.Tail, headLength);
	}

	private SKPath TrimmedPath(float trim)
	{
		var head = Style.Head;
		// Only the End head is trimmed, and only for the filled and diamond styles. Open, bar,
		// circle and square heads leave the full path.
		if ((head != ArrowEnd.Filled && head != ArrowEnd.Diamond) || trim <= 0f) return BuildPath();

		var direction = HeadDirection();
		// Stopping 0.85 of the head length back lands between the filled head's notch (0.75) and
		// its base (1.0), so the line end stays hidden under the fill.
		var stop = new SKPoint(End.X - direction.X * trim * 0.85f, End.Y - direction.Y * trim * 0.85f);

		var path = new SKPath();
		path.MoveTo(Start);
		if (Curved) path.QuadTo(Control, stop);
		else path.LineTo(stop);
		return path;
	}

	private void DrawEnd(SKCanvas canvas, SKPaint paint, SKPoint at, SKPoint direction, ArrowEnd end, float size)
	{
		if (end == ArrowEnd.None || size <= 0f) return;

		// Perpendicular to the line, used for the wings of every head style
		var side = new SKPoint(-direction.Y, direction.X);
		// The wings spread 0.45 of the head length each side. For example, a length of 10 gives a
		// head 9 wide.
		var wing = size * 0.45f;

		switch (end)
		{
			case ArrowEnd.Filled:
			{
				using var arrow = new SKPath();
				arrow.MoveTo(at);
				arrow.LineTo(at.X - direction.X * size + side.X * wing, at.Y - direction.Y * size + side.Y * wing);
				// The fill is notched back to 0.75 of the length, which gives a swept-back
				// arrowhead instead of a plain triangle.
				arrow.LineTo(at.X - direction.X * size * 0.75f, at.Y - direction.Y * size * 0.75f);
				arrow.LineTo(at.X - direction.X * size - side.X * wing, at.Y - direction.Y * size - side.Y * wing);
				arrow.Close();
				canvas.DrawPath(arrow, paint);
				break;
			}
			case ArrowEnd.Diamond:
			{
				using var diamond = new SKPath();
				diamond.MoveTo(at);
				diamond.LineTo(at.X - direction.X * wing + side.X * wing, at.Y - direction.Y * wing + side.Y * wing);
				// The diamond spans twice the wing back from the tip, so its point sits on the
				// endpoint.
				diamond.LineTo(at.X - direction.X * wing * 2f, at.Y - direction.Y * wing * 2f);
				diamond.LineTo(at.X - direction.X * wing - side.X * wing, at.Y - direction.Y * wing - side.Y * wing);
				diamond.Close();
				canvas.DrawPath(diamond, paint);
				break;
			}
			case ArrowEnd.Open:
			{
				using var barb = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Style.StrokeWidth, StrokeCap = SKStrokeCap.Round, Color = paint.Color };
				canvas.DrawLine(at.X, at.Y, at.X - direction.X * size + side.X * wing, at.Y - direction.Y * size + side.Y * wing, barb);
				canvas.DrawLine(at.X, at.Y, at.X - direction.X * size - side.X * wing, at.Y - direction.Y * size - side.Y * wing, barb);
				break;
			}
			case ArrowEnd.Circle:
				// The circle is centred one radius back, so its edge touches the endpoint instead
				// of overlapping past it.
				canvas.DrawCircle(at.X - direction.X * wing, at.Y - direction.Y * wing, wing, paint);
				break;

			case ArrowEnd.Square:
				canvas.DrawRect(SKRect.Create(at.X - direction.X * wing - wing, at.Y - direction.Y * wing - wing, wing * 2f, wing * 2f), paint);
				break;

			case ArrowEnd.Bar:
			{
				using var bar = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Style.StrokeWidth, StrokeCap = SKStrokeCap.Butt, Color = paint.Color };
				canvas.DrawLine(at.X + side.X * wing, at.Y + side.Y * wing, at.X - side.X * wing, at.Y - side.Y * wing, bar);
				break;
			}
		}
	}

	protected override bool OnHitTest(SKPoint localPoint)
	{
		var slop = PickSlop(6f);

		if (!Curved)
		{
			return DistanceToSegment(localPoint, Start, End) <= slop;
		}

		// Flatten the curve into short segments and test those
		const int steps = 24;
		var previous = Start;
		for (var i = 1; i <= steps; i++)
		{
			var t = i / (float)steps;
			var current = QuadraticAt(t);
			if (DistanceToSegment(localPoint, previous, current) <= slop) return true;
			previous = current;
		}

		return false;
	}

	public SKPoint QuadraticAt(float t)
	{
		var inverse = 1f - t;
		return new SKPoint(
			inverse * inverse * Start.X + 2f * inverse * t * Control.X + t * t * End.X,
			inverse * inverse * Start.Y + 2f * inverse * t * Control.Y + t * t * End.Y);
	}

	internal static float DistanceToSegment(SKPoint point, SKPoint a, SKPoint b)
	{
		var abX = b.X - a.X;
		var abY = b.Y - a.Y;
		var lengthSquared = abX * abX + abY * abY;
		// When a and b coincide, the segment is a point, and this avoids dividing by a near-zero
		// length.
		if (lengthSquared < 0.0001f) return MathF.Sqrt((point.X - a.X) * (point.X - a.X) + (point.Y - a.Y) * (point.Y - a.Y));

		// Clamping t to [0,1] makes the nearest point stay on the segment instead of on the
		// infinite line.
		var t = Math.Clamp(((point.X - a.X) * abX + (point.Y - a.Y) * abY) / lengthSquared, 0f, 1f);
		var nearestX = a.X + t * abX;
		var nearestY = a.Y + t * abY;
		return MathF.Sqrt((point.X - nearestX) * (point.X - nearestX) + (point.Y - nearestY) * (point.Y - nearestY));
	}

	public override void Translate(float dx, float dy)
	{
		Start = new SKPoint(Start.X + dx, Start.Y + dy);
		End = new SKPoint(End.X + dx, End.Y + dy);
		// Control moves even for straight arrows, so turning Curved back on keeps the bend in the
		// same place.
		Control = new SKPoint(Control.X + dx, Control.Y + dy);
	}

	internal override void MapGeometry(Func<SKPoint, SKPoint> map)
	{
		Start = map(Start);
		End = map(End);
		Control = map(Control);
	}

	protected override AnnotationObject CloneCore() => new ArrowObject { Start = Start, End = End, Control = Control, Curved = Curved };
}

/// <summary>
/// Hides part of the backdrop by blurring, pixelating or covering it.
/// </summary>
public sealed class BlurObject : RectAnnotationObject
{
	public override ToolKind Tool => Mode switch
	{
		ObscureMode.Pixelate => ToolKind.Pixelate,
		ObscureMode.Redact => ToolKind.Redact,
		_ => ToolKind.Blur,
	};

	public ObscureMode Mode { get; set; }

	public float Radius { get; set; } = 18f;

	/// <summary>Side length of a pixelation block.</summary>
	public float CellSize { get; set; } = 12f;

	/// <summary>Marks an area placed by automatic detection so it can be told from one drawn by hand.</summary>
	public bool FromDetection { get; set; }

	/// <summary>Which detector produced it.</summary>
	public string? DetectionKind { get; set; }

	public override bool ExpandsCanvas => false;

	[JsonIgnore]
	public override bool ReadsBackdrop => true;

	[JsonIgnore]
	public override bool HidesOriginalContent => true;

	[JsonIgnore]
	public override string HiddenContentDescription => Mode switch
	{
		ObscureMode.Pixelate => "pixelated area",
		ObscureMode.Redact => "redaction",
		_ => "blurred area",
	};

	protected override void OnRender(SKCanvas canvas, RenderContext context)
	{
		if (Rect.Width <= 0 || Rect.Height <= 0) return;

		if (Mode == ObscureMode.Redact)
		{
			using var paint = new SKPaint
			{
				IsAntialias = false,
				Style = SKPaintStyle.Fill,
				// A transparent fill would leak the pixels; black wins when there is no colour.
				Color = Style.Fill.Alpha > 0 ? Style.Fill.WithAlpha(255) : SKColors.Black,
				BlendMode = SKBlendMode.Src,
			};
			canvas.DrawRect(Rect, paint);
			DrawEdge(canvas);
			return;
		}

		var device = context.ClampedDevice(Rect);
		// With no backdrop or an empty device area, the area is blacked out rather than left
		// showing.
		if (context.Backdrop is null || device.Width <= 0 || device.Height <= 0)
		{
			using var fallback = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.Black, BlendMode = SKBlendMode.Src };
			canvas.DrawRect(Rect, fallback);
			DrawEdge(canvas);
			return;
		}

		using var region = ImageEffects.CropRegion(context.Backdrop, device);
		using var obscured = Mode == ObscureMode.Pixelate
			? ImageEffects.Pixelate(region, CellSize * context.Scale)
			: ImageEffects.Blur(region, Radius * context.Scale);

		// What was actually read, back in document space: only the part of Rect on the backdrop.
		var read = new SKRect(
			(device.Left - context.OriginX) / context.Scale, (device.Top - context.OriginY) / context.Scale,
			(device.Right - context.OriginX) / context.Scale, (device.Bottom - context.OriginY) / context.Scale);
		// Nearest-neighbour sampling keeps the pixelation cells hard-edged when they are stretched
		// into the area read.
		using var blit = new SKPaint { BlendMode = SKBlendMode.Src, FilterQuality = SKFilterQuality.None, IsAntialias = false };
		canvas.DrawBitmap(obscured, read, blit);

		canvas.Flush();
		DrawEdge(canvas);
	}

	private void DrawEdge(SKCanvas canvas)
	{
		if (!Style.HasStroke) return;
		using var edge = CreateStrokePaint();
		canvas.DrawRect(Rect, edge);
	}

	protected override bool OnHitTest(SKPoint localPoint) => WithinGrabDistance(Rect, localPoint, 0f);

	protected override AnnotationObject CloneCore() => new BlurObject { Rect = Rect, Mode = Mode, Radius = Radius, CellSize = CellSize, FromDetection = FromDetection, DetectionKind = DetectionKind };
}
