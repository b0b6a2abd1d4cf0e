namespace Zenrenor.Core.Recording;

/// <summary>
/// Keeping a transcript honest about a trim (FEATURE-P4-009).
///
/// This is the cue counterpart of <see cref="VideoEditPlan.ToOutput"/>: a cue on the
/// <i>source</i> clock can only survive where it overlaps kept footage, and the part that
/// survives moves onto the <i>output</i> clock, because that is the only clock a player
/// has. Without this, "play transcript" on a trimmed recording would land on material that
/// is not there.
///
/// Nothing here touches a file.
/// </summary>
public static class TranscriptTrim
{
    /// <summary>
    /// Cues as an output-clock track, sorted by position.
    ///
    /// A cue that straddles a cut is cut with it rather than dropped: a transcript with a
    /// hole across every join is exactly the shortcut that turns a captured phrase into a
    /// misquotation.
    /// </summary>
    public static IReadOnlyList<TranscriptCue> Apply(IReadOnlyList<TranscriptCue> cues, VideoEditPlan plan)
    {
        // Both arguments are checked before any work, so a null throws even when the other list is
        // empty.
        ArgumentNullException.ThrowIfNull(cues);
        ArgumentNullException.ThrowIfNull(plan);

        var kept = new List<TranscriptCue>();
        foreach (var cue in cues)
        {
            foreach (var segment in plan.Kept)
            {
                // The overlap of the cue with one kept segment is the later of the two starts and
                // the earlier of the two ends.
                var start = cue.Start > segment.Start ? cue.Start : segment.Start;
                var end = cue.End < segment.End ? cue.End : segment.End;
                // A cue that only touches a segment edge, or misses it, has no overlap and adds
                // nothing for that segment.
                if (end <= start)
                {
                    continue;
                }
                // The overlap start lies inside the segment, so ToOutput finds it; the null check
                // guards the mapping all the same.
                var outputStart = plan.ToOutput(start);
                if (outputStart is null)
                {
                    continue;
                }
                // One cue can yield several pieces, one per kept segment it spans. For example, a
                // cue from 4s to 8s with kept segments 0–5s and 7–10s yields 4–5s and 5–6s on the
                // output clock.
                kept.Add(cue with { Start = outputStart.Value, End = outputStart.Value + (end - start) });
            }
        }
        // Pieces are added cue by cue, so the output is only in position order after this sort.
        kept.Sort((a, b) => a.Start.CompareTo(b.Start));
        return kept;
    }

    /// <summary>
    /// Whether any surviving cue says <paramref name="phrase"/>.
    ///
    /// Matching is case-insensitive, and this is still not redaction review: cue grain is
    /// whatever the transcriber produced, and a single cue can hold several unrelated
    /// sentences.
    /// </summary>
    public static bool Contains(IReadOnlyList<TranscriptCue> cues, string phrase)
    {
        ArgumentNullException.ThrowIfNull(cues);
        // A null, empty or whitespace phrase never matches, rather than matching every cue.
        if (string.IsNullOrWhiteSpace(phrase))
        {
            return false;
        }
        foreach (var cue in cues)
        {
            if (cue.Text.Contains(phrase, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
