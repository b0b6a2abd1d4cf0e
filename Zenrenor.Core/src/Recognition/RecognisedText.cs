using System.Text;
using SkiaSharp;

namespace Zenrenor.Core.Recognition;

/// <summary>
/// What a text recognition pass read from a picture: the flat text, and every word with its box
/// and its offset in that text, so a span of text can be found again on the picture.
/// </summary>
public sealed record RecognisedText
{
    public static readonly RecognisedText Empty = new();

    public string Text { get; init; } = string.Empty;

    public IReadOnlyList<RecognisedWord> Words { get; init; } = [];

    /// <summary>The language tag the engine read in, when it said.</summary>
    public string? Language { get; init; }

    public bool IsEmpty => Words.Count == 0 && string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Builds the layer from lines of words: words joined by a space, lines by a newline, each
    /// word's offset pointing into the joined text.
    /// </summary>
    public static RecognisedText FromLines(IEnumerable<IReadOnlyList<(string Text, SKRectI Bounds)>> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        var builder = new StringBuilder();
        var words = new List<RecognisedWord>();
        var lineIndex = 0;
        foreach (var line in lines)
        {
            if (line.Count == 0) continue;
            if (builder.Length > 0) builder.Append('\n');
            for (var i = 0; i < line.Count; i++)
            {
                if (i > 0) builder.Append(' ');
                words.Add(new RecognisedWord
                {
                    Text = line[i].Text,
                    Bounds = line[i].Bounds,
                    LineIndex = lineIndex,
                    TextOffset = builder.Length,
                });
                builder.Append(line[i].Text);
            }
            lineIndex++;
        }

        return words.Count == 0 ? Empty : new RecognisedText { Text = builder.ToString(), Words = words };
    }

    /// <summary>
    /// The boxes covering <paramref name="length"/> characters from <paramref name="start"/>: the
    /// union of the touched words' boxes, one per line, in reading order. Words with no box are
    /// left out, so a span over spoken words has none.
    /// </summary>
    public IReadOnlyList<SKRectI> BoxesFor(int start, int length)
    {
        if (length <= 0) return [];

        var end = start + length;
        var byLine = new List<(int Line, SKRectI Box)>();
        foreach (var word in Words.OrderBy(w => w.TextOffset))
        {
            if (word.TextEnd <= start || word.TextOffset >= end || word.Bounds.IsEmpty) continue;

            var at = byLine.FindIndex(l => l.Line == word.LineIndex);
            if (at < 0)
            {
                byLine.Add((word.LineIndex, word.Bounds));
            }
            else
            {
                var box = byLine[at].Box;
                box.Union(word.Bounds);
                byLine[at] = (word.LineIndex, box);
            }
        }

        return byLine.Select(l => l.Box).ToList();
    }
}
