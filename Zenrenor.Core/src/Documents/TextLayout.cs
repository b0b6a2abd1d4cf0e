using SkiaSharp;
using Zenrenor.Core.Styles;

namespace Zenrenor.Core.Documents;

/// <summary>
/// Measures and wraps the text that goes inside a text object's box. The same wrapped lines are
/// used for the on-screen measurement and the rendered page.
/// </summary>
public static class TextLayout
{
    public static SKPaint CreateTextPaint(AnnotationStyle style) => new()
    {
        IsAntialias = true,
        TextSize = Math.Max(1f, style.FontSize),
        Color = style.WithOpacity(style.TextColour),
        Typeface = SKTypeface.FromFamilyName(style.FontFamily, style.FontStyle) ?? SKTypeface.CreateDefault(),
        TextAlign = SKTextAlign.Left,
        SubpixelText = true,
    };

    /// <summary>Distance between baselines, in page points — style-driven, never fixed.</summary>
    public static float LineHeight(AnnotationStyle style, SKPaint paint)
    {
        var metrics = paint.FontMetrics;
        // The spacing multiplier is floored at 0.5 so lines never overlap by more than half their
        // height.
        return (metrics.Descent - metrics.Ascent) * Math.Max(0.5f, style.LineSpacing);
    }

    /// <summary>
    /// Word-wraps <paramref name="text"/> to <paramref name="maxWidth"/> page points, preserving
    /// explicit newlines. A word wider than the box is left on its own line rather than split.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, SKPaint paint, float maxWidth)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            // An empty text still yields one empty line, so the box keeps one line of height and
            // the caret has a row.
            return [string.Empty];
        }

        // CRLF and lone CR are turned into LF first so all three break paragraphs the same way.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var paragraph in normalized.Split('\n'))
        {
            // A width of zero or less turns wrapping off, and a paragraph that fits is kept whole
            // with its spacing.
            if (maxWidth <= 0 || paint.MeasureText(paragraph) <= maxWidth)
            {
                lines.Add(paragraph);
                continue;
            }

            var current = string.Empty;
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                // An empty current line always takes the word, so a word too wide for the box
                // still gets a line of its own instead of looping.
                if (paint.MeasureText(candidate) <= maxWidth || current.Length == 0)
                {
                    current = candidate;
                }
                else
                {
                    lines.Add(current);
                    current = word;
                }
            }

            lines.Add(current);
        }

        return lines;
    }

    /// <summary>The width and height the wrapped text block needs (the tight bounding block).</summary>
    public static SKSize Measure(IReadOnlyList<string> lines, AnnotationStyle style, SKPaint paint)
    {
        // An empty line is measured as one space so a blank box is never zero wide.
        const char placeholder = ' ';
        float width = 0;
        foreach (var line in lines)
        {
            width = Math.Max(width, paint.MeasureText(line.Length == 0 ? placeholder.ToString() : line));
        }

        var height = LineHeight(style, paint) * Math.Max(1, lines.Count);
        return new SKSize(width, height);
    }

    /// <summary>Draws wrapped lines into <paramref name="box"/> with the style's horizontal alignment.</summary>
    public static SKRect Draw(SKCanvas canvas, IReadOnlyList<string> lines, SKRect box, AnnotationStyle style, SKPaint paint)
    {
        var lineHeight = LineHeight(style, paint);
        var metrics = paint.FontMetrics;
        // Subtracting the negative ascent sets the first baseline so the glyph tops meet the box's
        // top.
        var baseline = box.Top - metrics.Ascent;
        var bounds = SKRect.Empty;
        var first = true;

        using var outline = style.TextOutline.Alpha > 0 && style.TextOutlineWidth > 0
            ? new SKPaint
            {
                IsAntialias = true,
                TextSize = paint.TextSize,
                Typeface = paint.Typeface,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = style.TextOutlineWidth,
                StrokeJoin = SKStrokeJoin.Round,
                Color = style.WithOpacity(style.TextOutline),
            }
            : null;
        foreach (var line in lines)
        {
            var lineWidth = paint.MeasureText(line);
            float x = style.Align switch
            {
                TextAlign.Centre => box.MidX - (lineWidth / 2f),
                TextAlign.Right => box.Right - lineWidth,
                _ => box.Left,
            };
            // The outline goes down first so the fill draws over its inner half.
            if (outline is not null && line.Length > 0)
            {
                canvas.DrawText(line, x, baseline, outline);
            }

            if (line.Length > 0)
            {
                canvas.DrawText(line, x, baseline, paint);
            }

            var row = new SKRect(x, baseline + metrics.Ascent, x + lineWidth, baseline + metrics.Descent);
            bounds = first ? row : SKRect.Union(bounds, row);
            first = false;
            baseline += lineHeight;
        }

        return bounds;
    }
}
