using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Styles;

namespace Zenrenor.Core.Templates;

/// <summary>
/// Draws a filled <see cref="CaptureTemplate"/> to a single image.
///
/// <para>
/// Each capture is scaled to fit its slot's frame, keeping its aspect ratio. An empty slot is still
/// drawn, with a dashed border and a hint, and a capture whose file cannot be read is noted in its
/// frame instead of being drawn.
/// </para>
/// </summary>
public static class TemplateRenderer
{
    /// <summary>Renders <paramref name="template"/> to a bitmap of its nominal size.</summary>
    public static SKBitmap Render(CaptureTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        // Reflow comes before any drawing because every helper below positions itself from
        // slot.Bounds.
        template.Reflow();
        TemplateStyle style = template.Style;

        // Each side is clamped to at least 1, so a template with zero or negative size still
        // yields a valid 1×1 bitmap.
        var bitmap = new SKBitmap(new SKImageInfo(
            Math.Max(1, template.Width), Math.Max(1, template.Height),
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using SKCanvas canvas = new(bitmap);

        canvas.Clear(style.Background);

        DrawTitle(canvas, template);
        if (template.Kind is TemplateKind.Timeline)
        {
            DrawSpine(canvas, template);
        }

        // The per-slot order matters: the panel is painted first, then the capture, then heading,
        // caption and marker on top. Later slots paint over earlier ones where they overlap.
        foreach (TemplateSlot slot in template.Slots)
        {
            DrawSlotFrame(canvas, template, slot);
            DrawSlotImage(canvas, slot, style);
            DrawSlotText(canvas, template, slot);
        }

        canvas.Flush();
        return bitmap;
    }

    /// <summary>Renders straight to a <see cref="CaptureDocument"/>, ready for the existing encoders.</summary>
    public static CaptureDocument ToDocument(CaptureTemplate template) => new(Render(template), null);

    private static void DrawTitle(SKCanvas canvas, CaptureTemplate template)
    {
        if (string.IsNullOrWhiteSpace(template.Title))
        {
            return;
        }

        TemplateStyle style = template.Style;
        using SKPaint paint = TextPaint(style, style.HeadingSize * 1.5f, style.Ink, bold: true);
        // The title is drawn at 1.5 times the heading size, with its baseline at padding plus 1.4
        // heading sizes. For example, padding 24 and heading 20 give 30-pixel text with its
        // baseline at y = 52.
        canvas.DrawText(template.Title, style.Padding, style.Padding + (style.HeadingSize * 1.4f), paint);
    }

    private static void DrawSpine(SKCanvas canvas, CaptureTemplate template)
    {
        TemplateStyle style = template.Style;
        IReadOnlyList<TemplateSlot> slots = template.Slots;
        if (slots.Count == 0)
        {
            return;
        }

        // This x matches the timeline marker centre in DrawMarker, so the discs sit on the line;
        // change both together.
        float x = style.Padding + 48;
        // The line runs from the top of the first slot in list order to the bottom of the last
        // one.
        float top = slots[0].Bounds.Top;
        float bottom = slots[^1].Bounds.Bottom;

        using SKPaint paint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3,
            Color = style.Muted.WithAlpha((byte)0x60),
        };
        canvas.DrawLine(x, top, x, bottom, paint);
    }

    private static void DrawSlotFrame(SKCanvas canvas, CaptureTemplate template, TemplateSlot slot)
    {
        TemplateStyle style = template.Style;
        SKRect frame = slot.Bounds;
        // A zero-width or zero-height frame is skipped entirely, so it gets no panel, border or
        // hint.
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            return;
        }

        using SKPaint panel = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = style.Panel };
        canvas.DrawRoundRect(new SKRoundRect(frame, style.CornerRadius, style.CornerRadius), panel);

        // An empty slot is still drawn: it's the invitation, and it keeps the layout readable
        // before every slot is filled.
        using SKPaint border = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = style.BorderWidth,
            Color = style.Muted.WithAlpha((byte)0x50),
        };
        if (!slot.IsFilled)
        {
            // Empty slots get a dash pattern of 8 pixels on and 6 off, while filled slots keep a
            // solid border.
            border.PathEffect = SKPathEffect.CreateDash([8f, 6f], 0);
        }

        // The border is stroked after the fill so the panel does not hide it.
        canvas.DrawRoundRect(new SKRoundRect(frame, style.CornerRadius, style.CornerRadius), border);

        if (!slot.IsFilled)
        {
            using SKPaint prompt = TextPaint(style, style.CaptionSize, style.Muted, bold: false);
            string hint = "Drag a capture here";
            float w = prompt.MeasureText(hint);
            // The hint is centred horizontally by its measured width. The y value is its baseline,
            // so the text sits just above the frame's middle.
            canvas.DrawText(hint, frame.MidX - (w / 2), frame.MidY, prompt);
        }
    }

    private static void DrawSlotImage(SKCanvas canvas, TemplateSlot slot, TemplateStyle style)
    {
        if (!slot.IsFilled)
        {
            return;
        }

        SKBitmap? bitmap = null;
        try
        {
            // A missing file, data that Decode cannot read (which gives null), or an IO or
            // permission error all end in the "Capture not found" note.
            if (File.Exists(slot.ImagePath))
            {
                bitmap = SKBitmap.Decode(slot.ImagePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leave the slot's frame, and say what is missing.
            bitmap = null;
        }

        if (bitmap is null)
        {
            using SKPaint missing = TextPaint(style, style.CaptionSize, style.Muted, bold: false);
            string note = "Capture not found";
            float w = missing.MeasureText(note);
            canvas.DrawText(note, slot.Bounds.MidX - (w / 2), slot.Bounds.MidY, missing);
            return;
        }

        try
        {
            // Fit, keeping the aspect ratio, centred in the frame.
            float scale = Math.Min(slot.Bounds.Width / bitmap.Width, slot.Bounds.Height / bitmap.Height);
            float w = bitmap.Width * scale;
            float h = bitmap.Height * scale;
            var dest = new SKRect(slot.Bounds.MidX - (w / 2), slot.Bounds.MidY - (h / 2),
                slot.Bounds.MidX + (w / 2), slot.Bounds.MidY + (h / 2));

            using SKPaint paint = new() { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            canvas.DrawBitmap(bitmap, dest, paint);
        }
        finally
        {
            // The decoded bitmap is disposed even if drawing throws.
            bitmap.Dispose();
        }
    }

    private static void DrawSlotText(SKCanvas canvas, CaptureTemplate template, TemplateSlot slot)
    {
        TemplateStyle style = template.Style;
        SKRect frame = slot.Bounds;

        // Markers are only drawn for the layouts that have a gutter to hold them.
        bool spineGutter = template.Kind is TemplateKind.Grid or TemplateKind.Timeline;
        if (spineGutter && slot.Marker is not null)
        {
            DrawMarker(canvas, template, slot);
        }

        if (!string.IsNullOrWhiteSpace(slot.Heading))
        {
            using SKPaint heading = TextPaint(style, style.HeadingSize, style.Ink, bold: true);
            // The heading baseline sits half a heading size above the frame, so the text lies
            // outside it. The caption baseline sits 1.5 caption sizes below the frame.
            canvas.DrawText(slot.Heading, frame.Left, frame.Top - (style.HeadingSize * 0.5f), heading);
        }

        if (!string.IsNullOrWhiteSpace(slot.Caption))
        {
            using SKPaint caption = TextPaint(style, style.CaptionSize, style.Muted, bold: false);
            canvas.DrawText(slot.Caption, frame.Left, frame.Bottom + (style.CaptionSize * 1.5f), caption);
        }
    }

    private static void DrawMarker(SKCanvas canvas, CaptureTemplate template, TemplateSlot slot)
    {
        TemplateStyle style = template.Style;
        float radius = 18;
        // On a timeline the disc sits on the spine, dropped by its radius so its top meets the
        // frame top. In a grid it sits at padding + 28, just above the frame top.
        SKPoint centre = template.Kind == TemplateKind.Timeline
            ? new SKPoint(style.Padding + 48, slot.Bounds.Top + radius)
            : new SKPoint(style.Padding + 28, slot.Bounds.Top - (style.HeadingSize * 0.3f));

        using SKPaint disc = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = style.Accent };
        canvas.DrawCircle(centre, radius, disc);

        using SKPaint digit = TextPaint(style, radius * 1.05f, style.OnAccent, bold: true);
        float w = digit.MeasureText(slot.Marker);
        SKFontMetrics metrics = digit.FontMetrics;
        // Ascent is negative and Descent positive, so subtracting half their sum lowers the
        // baseline until the glyphs are centred on centre.Y. For example, ascent −17 and descent 4
        // put the baseline at centre.Y + 6.5.
        canvas.DrawText(slot.Marker, centre.X - (w / 2), centre.Y - ((metrics.Ascent + metrics.Descent) / 2), digit);
    }

    private static SKPaint TextPaint(TemplateStyle style, float size, SKColor colour, bool bold) =>
        new()
        {
            IsAntialias = true,
            TextSize = size,
            Color = colour,
            Typeface = SKTypeface.FromFamilyName(style.FontFamily, bold ? SKFontStyle.Bold : SKFontStyle.Normal)
                       ?? SKTypeface.CreateDefault(),
            SubpixelText = true,
        };

    /// <summary>
    /// Derives a render style from an Zenrenor theme: the theme's first palette colour becomes the
    /// accent of the markers, with black or white marker text chosen by its luminance.
    /// </summary>
    public static TemplateStyle StyleFrom(Theme theme, bool dark = false)
    {
        ArgumentNullException.ThrowIfNull(theme);
        // An empty palette falls back to a fixed accent colour.
        SKColor accent = theme.Palette.Count > 0 ? theme.Palette[0] : new SKColor(0xE5, 0x48, 0x4A);

        TemplateStyle baseStyle = dark ? TemplateStyle.Dark : TemplateStyle.Default;
        // The with expression copies the base style and changes only Accent and OnAccent.
        return baseStyle with
        {
            Accent = accent,
            OnAccent = Luminance(accent) > 0.55 ? SKColors.Black : SKColors.White,
        };
    }

    private static double Luminance(SKColor colour) =>
        ((0.2126 * colour.Red) + (0.7152 * colour.Green) + (0.0722 * colour.Blue)) / 255;
}
