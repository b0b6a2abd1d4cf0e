using System.Text;

namespace Zenrenor.Core.Documents.Guide;

/// <summary>A run of caption text, with the one piece of emphasis rich text turned out to need.</summary>
public readonly record struct RichRun(
    string Text,
    bool Bold);

/// <summary>
/// Caption emphasis.
///
/// Markdown rather than a second markup language of our own: the writer already has to know Markdown for
/// the column above the shot, so <c>**such as this**</c> costs them nothing to learn.
///
/// And because a format that only the guide understands is a format that only the guide shows. Bold marks
/// in a caption go no further than that.
/// </summary>
public static class RichText
{
    /// <summary>
    /// Splits a caption into runs, reading only <c>**bold**</c> and dropping the markers.
    ///
    /// Deliberately nothing else. Italics, underline, colour and links all exist elsewhere in Markdown,
    /// and Markdown proper needs nesting, escaping and a tokeniser; none of that belongs in one caption.
    /// </summary>
    /// <remarks>
    /// A lone asterisk is just punctuation: "5 * 3" opens nothing. An opening marker with no partner is
    /// left as typed rather than swallowing the rest of the caption in bold.
    /// </remarks>
    public static IReadOnlyList<RichRun> Parse(string? caption)
    {
        if (string.IsNullOrEmpty(caption))
            return [];

        var runs = new List<RichRun>();
        var source = caption.AsSpan();
        var start = 0;
        var i = 0;

        while (i < source.Length)
        {
            // An opener only counts when a closing pair exists later, which is what leaves an
            // unmatched "**" as typed text.
            if (i + 1 < source.Length
                && source[i] == '*' && source[i + 1] == '*'
                && source[(i + 2)..].IndexOf("**", StringComparison.Ordinal) is var closing && closing >= 0)
            {
                // Plain text up to the marker, kept as one run rather than one per character.
                if (i > start)
                    runs.Add(new RichRun(caption[start..i], Bold: false));

                var open = i + 2;
                var close = open + closing;

                // An empty pair "****" yields no run, so no empty bold run reaches the output.
                if (close > open)
                    runs.Add(new RichRun(caption[open..close], Bold: true));

                // Scanning resumes past the closer, so text inside a bold run is never rescanned
                // for another marker.
                i = close + 2;
                start = i;
                continue;
            }

            i++;
        }

        // Text after the last marker, or the whole caption when no pair matched, ends as one plain
        // run.
        if (start < caption.Length)
            runs.Add(new RichRun(caption[start..], Bold: false));

        return runs;
    }

    /// <summary>True when a caption asks for emphasis at all - the cheap first gate before more work happens downstream.</summary>
    public static bool HasEmphasis(string? caption) =>
        Parse(caption).Any(r => r.Bold);

    /// <summary>
    /// Ampersand is replaced first; doing it later would turn the entities made by the other
    /// replacements into "&amp;amp;lt;" and similar. Single quotes are left as they are.
    /// </summary>
    public static string EscapeHtml(string text) =>
        text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");

    /// <summary>The caption's runs rebuilt as HTML, with bold runs in strong tags.</summary>
    public static string ToHtml(string? caption)
    {
        // Null and empty both give an empty string rather than null, so callers can concatenate
        // without checking.
        if (string.IsNullOrEmpty(caption))
            return string.Empty;

        var sb = new StringBuilder();

        foreach (var run in Parse(caption))
        {
            var escaped = EscapeHtml(run.Text);
            sb.Append(run.Bold ? "<strong>" + escaped + "</strong>" : escaped);
        }

        return sb.ToString();
    }
}
