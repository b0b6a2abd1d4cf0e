using SkiaSharp;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>A stamp in a rectangle: the picture at <see cref="ImagePath"/> when there is one,
/// otherwise the built-in <see cref="Glyph"/> on a badge in the style's fill.</summary>
public sealed class StampObject : RectAnnotationObject
{
    private SKBitmap? _image;
    private string? _imageFor;

    public override ToolKind Tool => ToolKind.Stamp;

    public StampGlyph Glyph { get; set; }

    /// <summary>The <see cref="StampArt"/> entry the stamp was chosen from.</summary>
    public string? ArtId { get; set; }

    /// <summary>The artwork file drawn in the rectangle.</summary>
    public string? ImagePath { get; set; }

    /// <summary>The name of the set the artwork came from.</summary>
    public string? SetName { get; set; }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        if (Rect.Width <= 0 || Rect.Height <= 0) return;
        if (Picture() is { } picture)
        {
            // Fitted inside the rectangle, keeping the artwork's proportions.
            float scale = MathF.Min(Rect.Width / picture.Width, Rect.Height / picture.Height);
            var into = SKRect.Create(Rect.MidX - picture.Width * scale / 2f, Rect.MidY - picture.Height * scale / 2f,
                picture.Width * scale, picture.Height * scale);
            using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true, Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Style.EffectiveOpacity)) };
            canvas.DrawBitmap(picture, into, paint);
            return;
        }

        float side = MathF.Min(Rect.Width, Rect.Height);
        var badge = SKRect.Create(Rect.MidX - side / 2f, Rect.MidY - side / 2f, side, side);
        using var tick = new SKPath();
        tick.MoveTo(badge.Left + side * 0.26f, badge.Top + side * 0.52f);
        tick.LineTo(badge.Left + side * 0.43f, badge.Top + side * 0.69f);
        tick.LineTo(badge.Left + side * 0.75f, badge.Top + side * 0.34f);

        WithShadow(canvas, (c, paint) =>
        {
            if (Style.HasFill) c.DrawOval(badge, paint);
            else
            {
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = side * 0.12f;
                c.DrawPath(tick, paint);
            }
        });

        if (Style.HasFill)
        {
            using var fill = CreateFillPaint(badge);
            canvas.DrawOval(badge, fill);
        }

        using var mark = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = side * 0.12f,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = Style.WithOpacity(Style.HasFill ? Style.TextColour : Style.Stroke),
        };
        canvas.DrawPath(tick, mark);
    }

    /// <summary>The artwork, decoded once per path; null when there is none or it cannot be read.</summary>
    private SKBitmap? Picture()
    {
        if (string.IsNullOrWhiteSpace(ImagePath)) return null;
        if (_imageFor == ImagePath) return _image;
        _image?.Dispose();
        _image = File.Exists(ImagePath) ? SKBitmap.Decode(ImagePath) : null;
        _imageFor = ImagePath;
        return _image;
    }

    protected override bool OnHitTest(SKPoint localPoint) => WithinGrabDistance(Rect, localPoint, 0f);

    protected override AnnotationObject CloneCore() => new StampObject
    {
        Rect = Rect,
        Glyph = Glyph,
        ArtId = ArtId,
        ImagePath = ImagePath,
        SetName = SetName,
    };
}
