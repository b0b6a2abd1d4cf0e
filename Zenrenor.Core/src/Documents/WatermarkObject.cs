using SkiaSharp;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>
/// A watermark: repeated text or an imported logo behind the page content.
///
/// It lives in the same stacking order as everything else, so "Send to Back"
/// on an image means every note and blur sits on top of it.
///
/// The image is loaded lazily and kept across renders — decoding a multi-megapixel
/// logo on every Skia pass would dominate the cost.
/// </summary>
public sealed class WatermarkObject : AnnotationObject
{
    private string _text = string.Empty;

    /// <summary>A limit decided once, consulted where text enters the object.</summary>
    public const int MaximumTextLength = 2000;
    private SKBitmap? _cached;
    private string? _cachedFor;

    public override ToolKind Tool => ToolKind.Watermark;

    public string Text
    {
        get => _text;
        // A watermark repeats across the page; a megabyte of text would stall it.
        set => _text = value is { Length: > MaximumTextLength }? value[..MaximumTextLength] : value ?? string.Empty;
    }
    public string? ImagePath { get; set; }

    /// <summary>Pixel offset from the anchor, so a user can nudge it off-centre.</summary>
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }

    /// <summary>Clockwise degrees.</summary>
    public float Angle { get; set; }

    /// <summary>Repeat the item across the whole page instead of printing one copy.</summary>
    public bool Tiled { get; set; }

    /// <summary>
    /// Watermarks overlay the document; they don't grow it.
    /// </summary>
    public override bool ExpandsCanvas => false;

    protected override SKRect LocalBounds
    {
        get
        {
            SKSize size = NaturalSize();
            // Before the first render the page is unknown; the copy plus a margin on each side
            // stands in as the page.
            SKRect page = CanvasSize.Width > 0 ? new SKRect(0, 0, CanvasSize.Width, CanvasSize.Height) : new SKRect(0, 0, size.Width + Margin * 2, size.Height + Margin * 2);

            if (!Tiled)
            {
                return PlaceIn(page, size);
            }

            // A tiled watermark covers the page, so its bounds are the page.
            return page;
        }
    }

    /// <summary>
    /// False when the watermark would draw nothing — an image that failed to load,
    /// or an empty text.
    /// </summary>
    public bool WouldDrawSomething => ImagePath == null ? Text.Length > 0 : Load() != null;

    /// <summary>
    /// Size of one copy, before repeating. An image watermark keeps its pixel size;
    /// a text watermark takes its measured size.
    /// </summary>
    private SKSize NaturalSize()
    {
        if (ImagePath != null)
        {
            SKBitmap? bitmap = Load();
            // A logo that can't be loaded still reserves a 120-pixel square per Scale, so
            // placement and hit-testing keep working.
            return bitmap == null ? new SKSize(120 * Scale, 120 * Scale) : new SKSize(bitmap.Width * Scale, bitmap.Height * Scale);
        }

        using SKPaint paint = TextLayout.CreateTextPaint(Style with { FontSize = Style.FontSize * Scale });
        var lines = TextLayout.Wrap(Text, paint, 0);
        SKSize measured = TextLayout.Measure(lines, Style, paint);
        return new SKSize(measured.Width, measured.Height);
    }

    private SKRect PlaceIn(SKRect canvas, SKSize size)
    {
        // Anchors are expressed from the user's point of view — "Bottom Right" means
        // the copy's bottom-right corner sits at the bottom-right margin.
        float left = Anchor switch
        {
            CanvasAnchor.TopLeft or CanvasAnchor.MiddleLeft or CanvasAnchor.BottomLeft => canvas.Left + Margin,
            CanvasAnchor.TopRight or CanvasAnchor.MiddleRight or CanvasAnchor.BottomRight => canvas.Right - Margin - size.Width,
            _ => canvas.MidX - size.Width / 2,
        };

        float top = Anchor switch
        {
            CanvasAnchor.TopLeft or CanvasAnchor.TopCenter or CanvasAnchor.TopRight => canvas.Top + Margin,
            CanvasAnchor.BottomLeft or CanvasAnchor.BottomCenter or CanvasAnchor.BottomRight => canvas.Bottom - Margin - size.Height,
            _ => canvas.MidY - size.Height / 2,
        };

        // The nudge is added after anchoring, so it moves the copy in page pixels whichever corner
        // it sits in.
        left += OffsetX;
        top += OffsetY;
        return new SKRect(left, top, left + size.Width, top + size.Height);
    }

    public override void Translate(float dx, float dy)
    {
        // Moving a watermark nudges its offset from the anchor.
        OffsetX += dx;
        OffsetY += dy;
    }

    // -- Loading ---------------------------------------------------------------

    private SKBitmap? Load()
    {
        // The cache key is the path alone, so replacing a file under the same path keeps the old
        // pixels until ImagePath changes.
        if (_cachedFor == ImagePath)
        {
            return _cached;
        }

        // The old bitmap is disposed before any new decode, so a bitmap returned earlier must not
        // be used after the path changes.
        _cached?.Dispose();
        _cached = null;

        try
        {
            if (ImagePath != null && File.Exists(ImagePath))
            {
                _cached = SKBitmap.Decode(ImagePath);
            }
        }
        catch (Exception)
        {
            _cached = null;
        }

        // A failed or missing file is cached as null for this path too, so a bad path is not
        // retried on every render.
        _cachedFor = ImagePath;
        return _cached;
    }

    // -- Rendering -------------------------------------------------------------

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        if (context.DocumentSize.Width > 0)
        {
            CanvasSize = context.DocumentSize;
        }

        // Falls back to an 800x600 page when no size has ever been known.
        SKRect page = CanvasSize.Width > 0 ? new SKRect(0, 0, CanvasSize.Width, CanvasSize.Height) : SKRect.Create(0, 0, 800, 600);
        SKSize size = NaturalSize();

        // An empty text measures to zero, which would give a zero pitch and an empty copy.
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        if (!Tiled)
        {
            DrawOne(canvas, PlaceIn(page, size));
            return;
        }

        // Spaced by the size of the copy, so tiling a large logo does not glue its
        // copies together.
        float pitchX = size.Width * 1.6f;
        float pitchY = size.Height * 2.4f;

        // A pitch at or under one pixel would make the loops below crawl or never advance, so
        // nothing is drawn.
        if (pitchX <= 1 || pitchY <= 1)
        {
            return;
        }

        // Count before drawing. The pitch is size-relative, so a watermark whose copies
        // are one or two pixels apart would put tens of millions of copies on the canvas
        // and hang the interface on a single frame. 10 000 copies is far more than any
        // real page needs and it bounds the work rather than trusting the geometry.
        const int maximumCopies = 10_000;

        // Ceiling counts a partial copy at the right or bottom edge, matching the loops, which
        // start a copy at any x or y still inside the page.
        int columns = (int)Math.Ceiling(page.Width / pitchX);
        int rows = (int)Math.Ceiling(page.Height / pitchY);

        // Two pitches that are size-relative can still yield a huge grid. Widening both by
        // sqrt(columns*rows/limit) keeps the aspect and brings the count to about the limit:
        // 200x300 = 60 000 copies gives factor sqrt(6) ≈ 2.45, roughly 82x123.
        if ((long)columns * rows > maximumCopies)
        {
            double factor = Math.Sqrt((double)columns * rows / maximumCopies);
            pitchX = (float)(pitchX * factor);
            pitchY = (float)(pitchY * factor);
        }

        // Copies start at the page's top-left and are not shifted by Anchor or the offsets; Margin
        // plays no part in tiling.
        for (float y = page.Top; y < page.Bottom; y += pitchY)
        {
            for (float x = page.Left; x < page.Right; x += pitchX)
            {
                DrawOne(canvas, new SKRect(x, y, x + size.Width, y + size.Height));
            }
        }
    }

    private void DrawOne(SKCanvas canvas, SKRect target)
    {
        // The rotation must not leak into the next copy or into later annotations.
        int save = canvas.Save();

        if (Angle != 0)
        {
            canvas.RotateDegrees(Angle, target.MidX, target.MidY);
        }

        if (ImagePath != null)
        {
            SKBitmap? bitmap = Load();
            if (bitmap != null)
            {
                // Only the alpha of the paint colour matters for a bitmap; white keeps the logo's
                // own colours while applying the style opacity.
                using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High, BlendMode = Blend, Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Style.EffectiveOpacity)) };
                canvas.DrawBitmap(bitmap, target, paint);
            }
        }
        else if (Text.Length > 0)
        {
            AnnotationStyle scaled = Style with { FontSize = Style.FontSize * Scale };
            using SKPaint paint = TextLayout.CreateTextPaint(scaled);
            paint.BlendMode = Blend;

            var lines = TextLayout.Wrap(Text, paint, 0);
            TextLayout.Draw(canvas, lines, target, scaled, paint);
        }

        canvas.RestoreToCount(save);
    }

    protected override bool OnHitTest(SKPoint localPoint)
    {
        // A tiled watermark answers hits anywhere on the page, since its bounds are the page.
        return LocalBounds.Contains(localPoint);
    }

    internal override void OnImageRotated(int quarterTurns)
    {
        // The watermark turns with the image.
        float next = (Angle + quarterTurns * 90) % 360;
        Angle = next < 0 ? next + 360 : next;

        // And the nudge offset was measured in the old frame.
        OffsetX = 0;
        OffsetY = 0;
    }

    protected override AnnotationObject CloneCore()
    {
        return new WatermarkObject
        {
            Text = Text,
            ImagePath = ImagePath,
            Anchor = Anchor,
            Margin = Margin,
            OffsetX = OffsetX,
            OffsetY = OffsetY,
            Scale = Scale,
            Angle = Angle,
            Blend = Blend,
            Tiled = Tiled,

            CanvasSize = CanvasSize,
        };
    }

    public CanvasAnchor Anchor { get; set; } = CanvasAnchor.BottomRight;
    public float Margin { get; set; } = 24;

    /// <summary>Multiplier applied on top of the style's font size and any image size.</summary>
    public float Scale { get; set; } = 1;

    public SKBlendMode Blend { get; set; } = SKBlendMode.SrcOver;

    /// <summary>
    /// The logical document size, taken from the last render; zero until then.
    /// </summary>
    public SKSize CanvasSize { get; set; } = new(0, 0);
}
