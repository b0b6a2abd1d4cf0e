using System.Globalization;
using System.Text;

namespace Zenrenor.Core.Recording;

/// <summary>A stretch of transcribed speech with its start and end time.</summary>

public enum SubtitleFormat
{
    Srt,
    WebVtt,
}

/// <summary>
/// Turns timed cues into text for a subtitle file.
///
/// Timing-only by design: nothing here changes what is already rendered onto the frames.
/// </summary>
public static class SubtitleFile
{
    public static string ExtensionFor(SubtitleFormat format) =>
        format == SubtitleFormat.WebVtt ? ".vtt" : ".srt";

    /// <summary>
    /// Cues are written in start order with any that leave nothing to say dropped,
    /// because players are far more tolerant than specs are of an empty block.
    /// </summary>
    public static string Write(IReadOnlyList<TranscriptCue> cues, SubtitleFormat format)
    {
        ArgumentNullException.ThrowIfNull(cues);

        // Blank cues are dropped before ordering. Cues with equal starts are ordered by end.
        var ordered = cues
            .Where(c => !string.IsNullOrWhiteSpace(c.Text))
            .OrderBy(c => c.Start)
            .ThenBy(c => c.End)
            .ToList();

        if (ordered.Count == 0)
        {
            // With no cues left, not even the WebVTT header is written.
            return string.Empty;
        }

        var output = new StringBuilder();

        if (format == SubtitleFormat.WebVtt)
        {
            output.Append("WEBVTT\n\n");
        }

        for (var index = 0; index < ordered.Count; index++)
        {
            var cue = ordered[index];

            if (format == SubtitleFormat.Srt)
            {
                // SRT numbers count from 1 over the kept cues only, so dropped cues leave no gaps.
                output.Append((index + 1).ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            output
                .Append(Timestamp(cue.Start, format))
                .Append(" --> ")
                .Append(Timestamp(EndOf(cue), format))
                .Append('\n')
                .Append(Clean(cue.Text))
                .Append("\n\n");
        }

        return output.ToString();
    }

    // Cues with zero (or negative) length would never appear on screen, so they are
    // given a short minimum length after their start.
    private static TimeSpan EndOf(TranscriptCue cue) => cue.End > cue.Start
        ? cue.End
        : cue.Start + TimeSpan.FromMilliseconds(10);

    private static string Timestamp(TimeSpan at, SubtitleFormat format)
    {
        // Negative times are clamped to zero.
        if (at < TimeSpan.Zero)
        {
            at = TimeSpan.Zero;
        }

        // SRT uses a comma before the milliseconds, WebVTT a full stop.
        var separator = format == SubtitleFormat.WebVtt ? '.' : ',';

        // 1 h 2 min 3.004 s gives 01:02:03,004 in SRT. Hours use at least two digits, so 100 hours
        // or more widen the field.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{(int)at.TotalHours:D2}:{at.Minutes:D2}:{at.Seconds:D2}{separator}{at.Milliseconds:D3}");
    }

    /// <summary>
    /// Blank lines are removed because an empty line ends a cue block.
    /// </summary>
    private static string Clean(string text)
    {
        // A lone "-->" inside a cue body ends the cue early.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Replace("-->", "→", StringComparison.Ordinal).Trim())
            .Where(line => line.Length > 0);

        return string.Join('\n', lines);
    }
}
