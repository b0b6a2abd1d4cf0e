using System.Text;

namespace Zenrenor.Core.Recognition;

/// <summary>
/// Turns a flat list of recognised words back into text that reads the way the page did.
/// </summary>
/// <remarks>
/// <para>
/// Either engine hands us words and their rectangles, and nothing more. Joining them with a space
/// is right for prose and wrong for everything else. A table becomes one long line of numbers, a
/// code sample loses every newline, and a heading set far to the right gets glued onto the paragraph
/// above it.
/// </para>
/// <para>
/// Nothing here recognises anything. Every decision is a comparison between rectangles the engine
/// already gave us, so this cannot be wrong about where a word is, only about how to space it, and
/// the result is deterministic and testable without either engine installed.
/// </para>
/// <para>
/// Every word's offset is rebuilt against the text produced here, so the offsets always agree with
/// the string they are returned with.
/// </para>
/// </remarks>
public static class TextFormatter
{
    /// <summary>
    /// A gap between words wider than twice the median line height splits a line into separate
    /// cells.
    /// </summary>
    private const double ColumnGapMultiplier = 2.0;
    /// <summary>
    /// Lines further apart than one and a half median line heights start a new paragraph.
    /// </summary>
    private const double ParagraphGapMultiplier = 1.5;
    /// <summary>
    /// Cell left edges are rounded to the nearest multiple of this, so edges within about five
    /// pixels share a bucket.
    /// </summary>
    private const int ColumnToleranceX = 10;

    /// <summary>
    /// Lays the text out the way it reads.
    /// </summary>
    public static RecognisedText Format(RecognisedText text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.IsEmpty) return RecognisedText.Empty;

        // Lines are ordered top to bottom, then left to right, so two lines at the same height
        // read left first.
        var lines = text.Words
            .GroupBy(w => w.LineIndex)
            .Select(g => new Line(g.OrderBy(w => w.Bounds.Left).ToList()))
            .OrderBy(l => l.Top)
            .ThenBy(l => l.Left)
            .ToList();
        // Only reached if grouping produced no lines, which a non-empty input should not do.
        if (lines.Count == 0) return RecognisedText.Empty;

        // Measure gaps against the text's own scale, so a page photographed at twice the size reads
        // exactly the same as a screenshot of it.
        var baseline = Median(lines.Select(l => (double)l.Height));
        // With a median line height of 20, words more than 40 apart start a new cell and lines
        // more than 30 apart start a new paragraph.
        var columnGap = baseline * ColumnGapMultiplier;
        var paragraphGap = baseline * ParagraphGapMultiplier;

        // Cells have to exist for every line before any bucket is counted, since the counts are
        // taken across the whole page.
        foreach (var line in lines) line.BuildCells(columnGap);

        // Which left edges repeat down the page is what makes a set of columns a table. Doing it per
        // line would mean two boxes that happen to sit under one another make a table of a paragraph.
        var buckets = new Dictionary<int, HashSet<int>>();
        for (var i = 0; i < lines.Count; i++)
            foreach (var cell in lines[i].Cells)
            {
                if (!buckets.TryGetValue(Bucket(cell.Left), out var rows))
                {
                    rows = [];
                    buckets[Bucket(cell.Left)] = rows;
                }
                // A set of row indexes, so a line with two cells in one bucket still counts once.
                rows.Add(i);
            }

        // The first cell is skipped because every line has a left margin, and a shared margin
        // alone does not make a table.
        foreach (var line in lines)
            line.IsColumnRow = line.Cells.Count >= 2 &&
                               line.Cells.Skip(1).All(c => buckets[Bucket(c.Left)].Count >= 2);

        var builder = new StringBuilder();
        var words = new List<RecognisedWord>();

        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0)
            {
                var above = lines[i - 1];
                var here = lines[i];
                var separation = here.Top - above.Bottom;

                // Two table rows in a row keep a single newline so the rows stay adjacent,
                // whatever the gap between them.
                if (above.IsColumnRow && here.IsColumnRow) builder.Append('\n');
                else if (separation > paragraphGap) builder.Append("\n\n");
                else builder.Append(' ');
            }

            lines[i].Append(builder, words);
        }

        return new RecognisedText
        {
            Text = builder.ToString(),
            Words = words,
            Language = text.Language,
        };
    }

    /// <summary>
    /// For example, left edges 96 and 104 both land in bucket 10, while 105 rounds to bucket 11.
    /// </summary>
    private static int Bucket(int x) => (int)Math.Round(x / (double)ColumnToleranceX);

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0) return 0;
        var mid = sorted.Count / 2;
        // With an even count the median is the mean of the two middle values, so heights 10, 12,
        // 14, 20 give 13.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    private sealed class Line(List<RecognisedWord> words)
    {
        public List<Cell> Cells { get; } = [];
        public List<RecognisedWord> Words => words;
        public int Top => words.Min(w => w.Bounds.Top);
        public int Bottom => words.Max(w => w.Bounds.Bottom);
        public int Left => words.Min(w => w.Bounds.Left);
        public int Height => Bottom - Top;
        public bool IsColumnRow { get; set; }

        public void BuildCells(double columnGap)
        {
            // A line always has at least one word, because it is built from a non-empty group.
            var current = new List<RecognisedWord> { Words[0] };
            for (var i = 1; i < Words.Count; i++)
            {
                if (Words[i].Bounds.Left - Words[i - 1].Bounds.Right > columnGap)
                {
                    Cells.Add(new Cell(current));
                    current = [];
                }
                current.Add(Words[i]);
            }
            Cells.Add(new Cell(current));
        }

        public void Append(StringBuilder builder, List<RecognisedWord> words)
        {
            for (var c = 0; c < Cells.Count; c++)
            {
                // Column rows separate cells with a tab so a spreadsheet or editor keeps the
                // columns; otherwise a cell break is just a space.
                if (c > 0) builder.Append(IsColumnRow ? '\t' : ' ');

                var cell = Cells[c];
                for (var w = 0; w < cell.Words.Count; w++)
                {
                    if (w > 0) builder.Append(' ');
                    var word = cell.Words[w];
                    // The offset is taken before the word is appended, so it points at the word's
                    // first character in the final string.
                    words.Add(word with { TextOffset = builder.Length });
                    builder.Append(word.Text);
                }
            }
        }
    }

    private sealed class Cell(List<RecognisedWord> words)
    {
        public List<RecognisedWord> Words => words;
        public int Left => words[0].Bounds.Left;
    }
}
