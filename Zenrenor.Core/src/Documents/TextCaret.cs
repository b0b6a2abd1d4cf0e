using SkiaSharp;
using Zenrenor.Core.Styles;

namespace Zenrenor.Core.Documents;

/// <summary>
/// Caret geometry for a wrapped text object: because a line's character count depends on the font
/// it is measured in, this reproduces the wrapper's break positions exactly rather than assuming
/// a fixed width per character.
/// </summary>
public static class TextCaret
{
    /// <summary>Where a caret index sits within the wrapped lines.</summary>
    public readonly record struct Placement(int Line, int Column, int LineStart, int LineLength, int PrefixLength);

    /// <summary>
    /// The line a caret index falls on, its column within that line's content, where the line
    /// starts in the source, how long its content is, and the width of its bullet prefix.
    /// </summary>
    public static Placement Locate(string source, IReadOnlyList<string> lines, int caretIndex, bool bulleted)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(lines);

        // An index outside the text is clamped to its ends rather than rejected.
        var target = Math.Clamp(caretIndex, 0, source.Length);
        var start = 0;
        // The first line always opens a paragraph, so it carries the bullet when the block is
        // bulleted.
        var bullet = true;
        for (var i = 0; i < lines.Count; i++)
        {
            // Only the first wrapped line of a paragraph carries the bullet; continuation lines
            // have no prefix in the lines but none in the source either.
            var prefix = bulleted && bullet ? TextObject.Bullet.Length : 0;
            // The source holds no bullets, so the prefix is taken off to map line characters back
            // to source indices.
            var content = Math.Max(0, lines[i].Length - prefix);
            var contentEnd = start + content;

            var gap = 0;
            var newParagraph = false;
            // The one character the wrapper consumed at a break, a newline or a single space, is
            // skipped between lines. The last line has nothing after it.
            if (i < lines.Count - 1 && contentEnd < source.Length)
            {
                if (source[contentEnd] == '\n')
                {
                    gap = 1;
                    newParagraph = true;
                }
                else if (source[contentEnd] == ' ')
                {
                    gap = 1;
                }
            }

            // An index exactly at a break resolves to the end of the earlier line. Anything left
            // over lands on the last line.
            if (target <= contentEnd || i == lines.Count - 1)
            {
                return new Placement(i, Math.Clamp(target - start, 0, content), start, content, prefix);
            }

            start = contentEnd + gap;
            bullet = newParagraph;
        }

        // Reached only when lines is empty.
        return new Placement(0, 0, 0, 0, 0);
    }

    /// <summary>
    /// The insertion mark for a caret index: a zero-width rectangle one line high, placed after
    /// the characters before the caret on its line.
    /// </summary>
    public static SKRect Rectangle(string source, IReadOnlyList<string> lines, int caretIndex, SKRect inner,
        AnnotationStyle style, SKPaint paint, bool bulleted)
    {
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(paint);

        var at = Locate(source, lines, caretIndex, bulleted);
        var text = lines[at.Line];
        var lineHeight = TextLayout.LineHeight(style, paint);
        var lineLeft = LineLeft(text, inner, style, paint);
        // The bullet is measured as well, so the caret sits after it on a paragraph's first line.
        var x = lineLeft + paint.MeasureText(text[..Math.Min(text.Length, at.PrefixLength + at.Column)]);
        var top = inner.Top + (lineHeight * at.Line);
        return new SKRect(x, top, x, top + lineHeight);
    }

    /// <summary>
    /// The rows holding the selection, from its first character to its last — mid-line ends
    /// falling inside a row, and <c>\n</c> as well as a space making the row before it end where
    /// the wrapper broke it. An ordinary gap carries no ink, but the selection still has to be
    /// visible there, so a gap-only line draws a stub at its left edge.
    /// </summary>
    public static IReadOnlyList<SKRect> SelectionRectangles(string source, IReadOnlyList<string> lines, int start,
        int end, SKRect inner, AnnotationStyle style, SKPaint paint, bool bulleted)
    {
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(paint);

        start = Math.Clamp(start, 0, source.Length);
        end = Math.Clamp(end, 0, source.Length);
        if (end <= start)
        {
            return [];
        }

        var rows = new List<SKRect>();
        var lineHeight = TextLayout.LineHeight(style, paint);
        var cursor = 0;
        var bullet = true;
        // Stops once the walk passes the selection's end, so rows below it are never measured.
        for (var i = 0; i < lines.Count && cursor <= end; i++)
        {
            var text = lines[i];
            var prefix = bulleted && bullet ? TextObject.Bullet.Length : 0;
            var content = Math.Max(0, text.Length - prefix);
            var contentEnd = cursor + content;
            var lo = Math.Max(start, cursor);
            var hi = Math.Min(end, contentEnd);
            if (lo < hi)
            {
                var lineLeft = LineLeft(text, inner, style, paint);
                rows.Add(new SKRect(
                    lineLeft + paint.MeasureText(text[..(prefix + (lo - cursor))]),
                    inner.Top + (lineHeight * i),
                    lineLeft + paint.MeasureText(text[..(prefix + (hi - cursor))]),
                    inner.Top + (lineHeight * (i + 1))));
            }
            else if (content == 0 && start <= cursor && end > contentEnd)
            {
                var lineLeft = LineLeft(text, inner, style, paint);
                rows.Add(new SKRect(lineLeft, inner.Top + (lineHeight * i),
                    lineLeft + (lineHeight * 0.3f), inner.Top + (lineHeight * (i + 1))));
            }

            var gap = 0;
            var newParagraph = false;
            if (i < lines.Count - 1 && contentEnd < source.Length)
            {
                if (source[contentEnd] == '\n')
                {
                    gap = 1;
                    newParagraph = true;
                }
                else if (source[contentEnd] == ' ')
                {
                    gap = 1;
                }
            }

            // Same break accounting as Locate, so rows and caret agree on where each line starts.
            cursor = contentEnd + gap;
            bullet = newParagraph;
        }

        return rows;
    }

    /// <summary>
    /// A caret index for a point: the row beneath it, then whichever character edge is nearest —
    /// which is the same rule a click on the canvas uses.
    /// </summary>
    public static int IndexAt(string source, IReadOnlyList<string> lines, SKPoint local, SKRect inner,
        AnnotationStyle style, SKPaint paint, bool bulleted)
    {
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(paint);

        var lineHeight = TextLayout.LineHeight(style, paint);
        // The divisor is floored at 1 so a tiny or zero line height cannot blow the row up. Clicks
        // above or below the text clamp to the first or last row.
        var row = Math.Clamp((int)MathF.Floor((local.Y - inner.Top) / Math.Max(1f, lineHeight)), 0, lines.Count - 1);
        var (start, length, prefix) = WalkTo(source, lines, row, bulleted);
        var text = lines[row];
        var lineLeft = LineLeft(text, inner, style, paint);
        var best = 0;
        var bestDelta = float.MaxValue;
        // Tests every edge from before the first character to after the last, so a click past the
        // line's end gives its end.
        for (var i = 0; i <= length; i++)
        {
            var delta = Math.Abs(lineLeft + paint.MeasureText(text[..(prefix + i)]) - local.X);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = i;
            }
        }

        return start + best;
    }

    /// <summary>The index on the line above or below, at the nearest character to where the caret sits now.</summary>
    public static int MoveVertically(string source, IReadOnlyList<string> lines, int caretIndex, int delta, bool bulleted)
    {
        var at = Locate(source, lines, caretIndex, bulleted);
        var target = at.Line + delta;
        // Moving up from the first line goes to the start of the text; moving down from the last
        // goes to its end.
        if (target < 0)
        {
            return 0;
        }

        if (target >= lines.Count)
        {
            return source.Length;
        }

        var (start, length, _) = WalkTo(source, lines, target, bulleted);
        // The column is kept, but cut to the target line's length when that line is shorter.
        return start + Math.Min(at.Column, length);
    }

    /// <summary>
    /// Assumes lineIndex is within lines.
    /// </summary>
    private static (int start, int length, int prefix) WalkTo(string source, IReadOnlyList<string> lines,
        int lineIndex, bool bulleted)
    {
        var start = 0;
        var bullet = true;
        var i = 0;
        while (true)
        {
            var prefix = bulleted && bullet ? TextObject.Bullet.Length : 0;
            var content = Math.Max(0, lines[i].Length - prefix);
            if (i == lineIndex)
            {
                return (start, content, prefix);
            }

            var contentEnd = start + content;
            var gap = 0;
            var newParagraph = false;
            // Unlike Locate, there is no last-line guard here, because the loop returns on
            // reaching lineIndex first.
            if (contentEnd < source.Length)
            {
                if (source[contentEnd] == '\n')
                {
                    gap = 1;
                    newParagraph = true;
                }
                else if (source[contentEnd] == ' ')
                {
                    gap = 1;
                }
            }

            start = contentEnd + gap;
            bullet = newParagraph;
            i++;
        }
    }

    private static float LineLeft(string line, SKRect inner, AnnotationStyle style, SKPaint paint)
    {
        // Measured with the bullet included, so aligned lines place the same way TextLayout.Draw
        // places them.
        var width = paint.MeasureText(line);
        return style.Align switch
        {
            TextAlign.Centre => inner.MidX - (width / 2f),
            TextAlign.Right => inner.Right - width,
            _ => inner.Left,
        };
    }
}
