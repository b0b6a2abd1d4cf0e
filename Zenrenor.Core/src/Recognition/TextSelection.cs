using System.Text;

using SkiaSharp;

namespace Zenrenor.Core.Recognition;

/// <summary>
/// One hit-test result: a span of the layer's text and the box(es) it occupies on the image.
/// A span may be a single word or a flowing run of words spanning several
/// <see cref="RecognisedLine"/>s, each of which contributes one box — which is the shape
/// <see cref="Boxes"/> has, so callers never have to change.
/// </summary>
public sealed record TextSpan
{
    /// <summary>The empty span — no text under the point.</summary>
    public static readonly TextSpan Empty = new()
    {
        Start = 0,
        Length = 0,
        Text = string.Empty,
        Boxes = [],
        Words = [],
    };

    /// <summary>Offset of the span within the layer text.</summary>
    public required int Start { get; init; }

    /// <summary>The span's own length (its <see cref="Text"/> equals the layer text's
    /// substring here — never trailing separators, so copying a word copies the word).</summary>
    public required int Length { get; init; }

    /// <summary>The spanned text.</summary>
    public required string Text { get; init; }

    /// <summary>The spanned text's boxes in image pixels, in reading order — several when the
    /// span crosses a wrap (which it can, once selection runs between two hit points over
    /// reflowed text), one per line it crosses, exactly as <see cref="RecognisedText.BoxesFor"/>
    /// computes them.</summary>
    public required IReadOnlyList<SKRectI> Boxes { get; init; }

    /// <summary>The recognised words covered, in reading order — what a panel would list.</summary>
    public required IReadOnlyList<RecognisedWord> Words { get; init; }

    /// <summary>True when there is nothing under the point.</summary>
    public bool IsEmpty => Length == 0;
}

/// <summary>
/// Hit-testing over the recognised layer — the read-only half of "text on a layer": map a
/// point on the screenshot back to the text under it, for highlighting, tooltips and copy. This
/// rides alongside the annotation model as its own layer (a recognised layer index makes no
/// edits).
///
/// Everything here is pure: it answers "which words are at this point" and leaves painting the
/// highlight to the host, which aims any <see cref="Markup.MarkupStyle{TAnchor, TContribution}"/>
/// that suits the moment — the annotation <c>Highlit</c> style for translucent pen-marker feel,
/// the canvas backdrop for a tooltip at the pointer; what the library must not do is pick either.
/// </summary>
/// <remarks>
/// <para>
/// Selection runs between two hit points — <see cref="Between"/> over reflowed text exactly as
/// over literal — and <see cref="WordsIn"/> reports a rubber band (words whose box it
/// intersects).
/// </para>
/// </remarks>
public static class TextSelection
{
    /// <summary>
    /// The word under <paramref name="point"/> (image pixels), or null when none is. Where words
    /// overlap at that point — OCR boxes can touch — the tightest word wins: the most specific
    /// reading is the one the user is pointing at. A few pixels' slop either side of every box
    /// keeps the hit forgiving of a fingertip's worth of imprecision.
    /// </summary>
    public static RecognisedWord WordAt(RecognisedText text, SKPointI point, int slop = 2)
    {
        ArgumentNullException.ThrowIfNull(text);

        RecognisedWord best = null;
        // Starting at int.MaxValue lets the first word that contains the point win outright.
        var bestArea = int.MaxValue;
        foreach (var word in text.Words)
        {
            if (!Inflate(word.Bounds, slop).Contains(point.X, point.Y))
            {
                continue;
            }
            // Area is measured on the uninflated box, so the slop widens the hit zone without
            // changing which overlapping word counts as tightest; on a tie the earlier word in
            // Words order stays.
            var area = word.Bounds.Width * word.Bounds.Height;
            if (area < bestArea)
            {
                best = word;
                bestArea = area;
            }
        }
        return best;
    }

    /// <summary>
    /// Every word whose box intersects <paramref name="region"/> — the hit test for a marquee
    /// drag, in reading order.
    /// </summary>
    public static TextSpan WordsIn(RecognisedText text, SKRectI region)
    {
        ArgumentNullException.ThrowIfNull(text);

        var hit = new List<RecognisedWord>();
        foreach (var word in text.Words)
        {
            // Words stay in layer order here; Build puts them in text-offset order afterwards.
            if (Intersects(word.Bounds, region))
            {
                hit.Add(word);
            }
        }
        return Build(text, hit);
    }

    /// <summary>
    /// The contiguous run of the reading-order text between two hit points — from the word
    /// under (or nearest) the first point to the word under (or nearest) the second, inclusive:
    /// the drag-selection the canvas turns into anchors. <see cref="TextSpan.Empty"/> when the
    /// layer has no words at all; a point with no word under or near it snaps to the nearest
    /// one.
    /// </summary>
    public static TextSpan Between(RecognisedText text, SKPointI from, SKPointI to)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Each end resolves to the word under the point (6 px of the same forgiving slop the
        // word hit-test uses) or failing that the word nearest it; whichever of the two ends
        // the reading order first and last is the run.
        var first = WordAt(text, from, slop: 6) ?? Nearest(text, from);
        var last = WordAt(text, to, slop: 6) ?? Nearest(text, to);
        // Both ends resolve to null only when the layer has no words, because Nearest returns some
        // word whenever one exists.
        if (first is null || last is null)
        {
            return TextSpan.Empty;
        }

        var low = Math.Min(first.TextOffset, last.TextOffset);
        var high = Math.Max(first.TextEnd, last.TextEnd);
        // The filter uses both ends' full extents, so a backwards drag (second point earlier in
        // the text) selects the same run as a forward one; any word lying wholly inside the range
        // is kept, even if it was never under either point.
        var hit = text.Words
            .Where(w => w.TextOffset >= low && w.TextEnd <= high)
            .OrderBy(w => w.TextOffset)
            .ToList();
        return Build(text, hit);
    }

    /// <summary>
    /// The whole layer as a span — used by the "All text" ribbon action to give a click
    /// with nothing selected something to act on. <see cref="TextSpan.Empty"/> when the layer
    /// has no words at all.
    /// </summary>
    public static TextSpan All(RecognisedText text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return Build(text, text.Words.OrderBy(w => w.TextOffset).ToList());
    }

    /// <summary>
    /// The layer's text in the order a person reads it — top to bottom, then left to right
    /// within a line — rather than the block order the engine happened to report. Words on the
    /// same line are joined by single spaces and lines by newlines.
    /// </summary>
    public static string ReadingOrder(RecognisedText text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (text.Words.Count == 0)
        {
            return string.Empty;
        }

        // Lines are ordered by their highest top edge, with the leftmost edge breaking ties; words
        // within a line go strictly left to right, whatever order the engine reported them in.
        var lines = text.Words
            .GroupBy(w => w.LineIndex)
            .Select(group => (
                Top: group.Min(w => w.Bounds.Top),
                Left: group.Min(w => w.Bounds.Left),
                Words: group.OrderBy(w => w.Bounds.Left).ToList()))
            .OrderBy(line => line.Top)
            .ThenBy(line => line.Left)
            .ToList();

        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            // A newline goes only between lines, so the result has no leading or trailing newline.
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }
            sb.AppendJoin(' ', line.Words.Select(w => w.Text));
        }
        return sb.ToString();
    }

    /// <summary>The word whose box lies nearest to the point — the fallback
    /// <see cref="Between"/> uses when an endpoint misses every box.</summary>
    private static RecognisedWord Nearest(RecognisedText text, SKPointI point)
    {
        RecognisedWord best = null;
        var bestDist = long.MaxValue;
        foreach (var word in text.Words)
        {
            var b = word.Bounds;
            // The distance is zero along an axis where the point lies within the box's span, so
            // for a point beside a line only the horizontal gap counts.
            var dx = point.X < b.Left ? b.Left - point.X : point.X > b.Right ? point.X - b.Right : 0;
            var dy = point.Y < b.Top ? b.Top - point.Y : point.Y > b.Bottom ? point.Y - b.Bottom : 0;
            // Squared distance is compared without a square root, and the long math keeps dx*dx
            // from overflowing int on far-off points; a point inside a box scores 0 and that word
            // wins at once.
            var dist = (long)dx * dx + (long)dy * dy;
            if (dist < bestDist)
            {
                best = word;
                bestDist = dist;
            }
        }
        return best;
    }

    /// <summary>Assembles a span from a set of words: the text between the first and last
    /// words' offsets, plus the per-line boxes for that range.</summary>
    private static TextSpan Build(RecognisedText text, List<RecognisedWord> words)
    {
        if (words.Count == 0)
        {
            return TextSpan.Empty;
        }

        // Build sorts again, so callers may pass words in any order, as WordsIn does.
        var ordered = words.OrderBy(w => w.TextOffset).ToList();
        var start = ordered[0].TextOffset;
        // The end comes from the largest TextEnd rather than the last word's, in case an
        // earlier-starting word runs further.
        var end = ordered.Max(w => w.TextEnd);
        // The end is clamped to the layer text length so a word whose TextEnd overruns the text
        // cannot make Substring throw; Length then follows the clamped text, not the raw word
        // range.
        var spanText = text.Text.Substring(start, Math.Min(end, text.Text.Length) - start);

        return new TextSpan
        {
            Start = start,
            Length = spanText.Length,
            Text = spanText,
            Boxes = text.BoxesFor(start, spanText.Length),
            Words = ordered,
        };
    }

    private static SKRectI Inflate(SKRectI rect, int by) =>
        new(rect.Left - by, rect.Top - by, rect.Right + by, rect.Bottom + by);

    private static bool Intersects(SKRectI a, SKRectI b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;
}
