using System.Diagnostics.CodeAnalysis;

namespace Zenrenor.Core.Recording;

/// <summary>
/// One contiguous piece of a recording that survives editing — a range of the <i>source</i>
/// timeline.
/// </summary>
public readonly record struct KeptSegment(TimeSpan Start, TimeSpan End)
{
    /// <summary>How long the segment lasts.</summary>
    public TimeSpan Duration => End - Start;

    /// <summary>True when <paramref name="at"/> falls inside this segment, start inclusive.</summary>
    public bool Contains(TimeSpan at) => at >= Start && at < End;
}

/// <summary>
/// A recording's edits — an ordered list of kept source ranges, disjoint and sorted — and
/// the mapping between the clock the player runs on and the clock of the file on disk
/// (FEATURE-P4-006).
///
/// Immutable, and every edit returns a new value: a preview that changes its mind about a
/// cut keeps the plan it handed to a player unchanged.
/// </summary>
public sealed class VideoEditPlan
{
    private readonly List<KeptSegment> _kept;

    private VideoEditPlan(TimeSpan sourceDuration, List<KeptSegment> kept)
    {
        SourceDuration = sourceDuration;
        _kept = kept;
    }

    /// <summary>How long the file as recorded is. Never reached by a kept offset past this.</summary>
    public TimeSpan SourceDuration { get; }

    /// <summary>The pieces that survive, in source order, disjoint, each with a positive duration.</summary>
    public IReadOnlyList<KeptSegment> Kept => _kept;

    /// <summary>How long the player will play — the sum of the kept pieces.</summary>
    public TimeSpan Duration => TimeSpan.FromTicks(_kept.Sum(s => s.Duration.Ticks));

    /// <summary>True when there is nothing to write — the player behaves exactly as it always did.</summary>
    public bool IsUnedited => _kept.Count == 1
        && _kept[0].Start == TimeSpan.Zero && _kept[0].End >= SourceDuration;

    /// <summary>The plan that changes nothing: the whole file as one kept range.</summary>
    public static VideoEditPlan Whole(TimeSpan sourceDuration)
    {
        // A zero or negative duration is refused, because a plan needs at least one kept segment
        // of positive length.
        if (sourceDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceDuration),
                "The source has no measurable duration.");
        }
        return new VideoEditPlan(sourceDuration,
            [new KeptSegment(TimeSpan.Zero, sourceDuration)]);
    }

    /// <summary>
    /// Keep only <c>[start, end]</c>, clamped to the source.
    ///
    /// Throws where the trim is refused: a range with no length once clamped, or one that
    /// overlaps nothing left on the track.
    /// </summary>
    public VideoEditPlan Trim(TimeSpan start, TimeSpan end)
    {
        if (TryTrim(start, end, out var result))
        {
            return result;
        }
        // TryTrim failed, so the clamping is repeated only to choose which error message to give.
        var lo = Clamp(start);
        var hi = Clamp(end);
        if (hi <= lo)
        {
            throw new ArgumentException("The trimmed range has no length once clamped to the source.",
                nameof(end));
        }
        throw new ArgumentException("That range does not overlap anything still in the clip.",
            nameof(start));
    }

    /// <summary>
    /// Keep only <c>[start, end]</c> — the non-throwing form, for a preview that wants to
    /// tell the person holding an edge that the new range is empty rather than crash over it.
    ///
    /// FAIL-CLOSED: a range with no length, or one that no longer overlaps the track, is
    /// refused, and refusal is <c>false</c> — never a clamp to one edge that quietly becomes
    /// another trim somebody did not ask for.
    /// </summary>
    public bool TryTrim(TimeSpan start, TimeSpan end, [NotNullWhen(true)] out VideoEditPlan? plan)
    {
        var lo = Clamp(start);
        var hi = Clamp(end);
        if (hi <= lo)
        {
            plan = null;
            return false;
        }
        var kept = new List<KeptSegment>();
        // The result is the intersection of the request with each existing segment, so a trim
        // never brings back cut material.
        foreach (var segment in _kept)
        {
            var from = segment.Start > lo ? segment.Start : lo;
            var to = segment.End < hi ? segment.End : hi;
            if (to > from)
            {
                kept.Add(new KeptSegment(from, to));
            }
        }
        // An empty result is refused, so every plan keeps at least one segment and Duration stays
        // positive.
        if (kept.Count == 0)
        {
            plan = null;
            return false;
        }
        plan = new VideoEditPlan(SourceDuration, kept);
        return true;
    }

    /// <summary>
    /// Delete the middle: everything inside <c>[start, end]</c> is removed and what was
    /// <i>after</i> it shifts left — that is a cut, which is why it is not a <see cref="Trim"/>.
    /// Refuses a cut that would remove the whole track.
    /// </summary>
    public VideoEditPlan Cut(TimeSpan start, TimeSpan end)
    {
        var lo = Clamp(start);
        var hi = Clamp(end);
        if (hi <= lo)
        {
            throw new ArgumentException("The cut has no length once clamped to the source.", nameof(end));
        }
        var kept = new List<KeptSegment>();
        foreach (var segment in _kept)
        {
            // Segments entirely before or after the cut are kept whole; the other two branches
            // keep the parts sticking out on either side.
            if (segment.End <= lo || segment.Start >= hi)
            {
                kept.Add(segment);
                continue;
            }
            if (segment.Start < lo)
            {
                // The cut can split one segment in two; for example, cutting 3–5s from 0–10s
                // leaves 0–3s and 5–10s.
                kept.Add(new KeptSegment(segment.Start, lo));
            }
            if (segment.End > hi)
            {
                kept.Add(new KeptSegment(hi, segment.End));
            }
        }
        if (kept.Count == 0)
        {
            throw new ArgumentException("That cut would remove the whole recording. Delete it instead.",
                nameof(start));
        }
        return new VideoEditPlan(SourceDuration, kept);
    }

    /// <summary>
    /// The source position the player's current position corresponds to, or null when the
    /// position is negative. A position at or past the end of the track maps to the end of
    /// the last kept piece.
    /// </summary>
    public TimeSpan? ToSource(TimeSpan outputPosition)
    {
        if (outputPosition < TimeSpan.Zero)
        {
            return null;
        }
        // Positions at or past the end map to the last kept end, so a seek to exactly Duration
        // does not return null.
        if (outputPosition >= Duration)
        {
            // The end of the track maps to where it ended — a seek to exactly Duration is a
            // drag past the last handle, and that is the last kept moment, not nothing.
            return _kept.Count == 0 ? null : _kept[^1].End;
        }
        var remaining = outputPosition;
        foreach (var segment in _kept)
        {
            // The comparison is strict, so a position exactly at a join maps to the start of the
            // next segment, matching Contains.
            if (remaining < segment.Duration)
            {
                return segment.Start + remaining;
            }
            remaining -= segment.Duration;
        }
        return null;
    }

    /// <summary>
    /// The inverse of <see cref="ToSource"/>, without which an overlay that was authored
    /// against the original file would draw at the wrong moment once earlier material is cut.
    /// </summary>
    public TimeSpan? ToOutput(TimeSpan sourcePosition)
    {
        var offset = TimeSpan.Zero;
        foreach (var segment in _kept)
        {
            // Segment ends are exclusive, so the source position of a cut start or the file end
            // gives null here.
            if (segment.Contains(sourcePosition))
            {
                return offset + (sourcePosition - segment.Start);
            }
            offset += segment.Duration;
        }
        // Not on the track — cut, or between two kept pieces.
        return null;
    }

    /// <summary>
    /// The plan as a single <see cref="TrimPlan"/>, or null when the edits are not one
    /// contiguous range.
    /// </summary>
    public TrimPlan? AsTrim()
    {
        // Only a single kept range can be expressed as a TrimPlan, and TryCreate applies its own
        // clamping and length check.
        return _kept.Count != 1 || !TrimPlan.TryCreate(_kept[0].Start, _kept[0].End, SourceDuration, out var trim)
            ? null
            : trim;
    }

    /// <summary>
    /// Source positions for GIF frame-grab (FEATURE-P4-008): the output track is split into
    /// <paramref name="count"/> equal parts, and the middle of each is mapped back to the
    /// source, so the frames fall along what is actually playing.
    /// </summary>
    public IReadOnlyList<TimeSpan> FrameGrabPoints(int count)
    {
        if (count < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        var duration = Duration;
        var points = new List<TimeSpan>(count);
        for (var i = 0; i < count; i++)
        {
            // Each sample is taken at the middle of its part; for example, a 10s track with count
            // 2 samples 2.5s and 7.5s.
            var output = TimeSpan.FromTicks((long)(duration.Ticks * ((i + 0.5) / count)));
            // A point that does not map back to the source is skipped, so fewer than count points
            // may be returned.
            if (ToSource(output) is { } at)
            {
                points.Add(at);
            }
        }
        return points;
    }

    /// <summary>
    /// Edges are clamped to the source, not to what is still kept, so a range over cut material can
    /// clamp fine and still overlap nothing.
    /// </summary>
    private TimeSpan Clamp(TimeSpan value) =>
        value < TimeSpan.Zero ? TimeSpan.Zero : value > SourceDuration ? SourceDuration : value;
}
