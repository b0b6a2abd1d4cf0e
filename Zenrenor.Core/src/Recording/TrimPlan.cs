using System.Diagnostics.CodeAnalysis;

namespace Zenrenor.Core.Recording;

/// <summary>
/// A requested trim clamped to the source and checked for positive length (FEATURE-P4-006).
///
/// A range with zero length <i>after</i> clamping is refused, so the preview can decide
/// before anything is written whether a trim is possible at all.
/// </summary>
public sealed record TrimPlan
{
    /// <summary>Where the trimmed recording starts — the clamped request.</summary>
    public required TimeSpan Start { get; init; }

    /// <summary>Where the trimmed recording ends — the clamped request.</summary>
    public required TimeSpan End { get; init; }

    /// <summary>The source file's duration, as the caller measured it.</summary>
    public required TimeSpan SourceDuration { get; init; }

    /// <summary>How long the player will play — never more than the source's.</summary>
    public TimeSpan Duration => End - Start;

    /// <summary>True when the mapping left nothing to trim.</summary>
    public bool IsWholeFile => Start == TimeSpan.Zero && End >= SourceDuration;

    /// <summary>Apply the mapping, throwing where the range is refused.</summary>
    public static TrimPlan Create(TimeSpan requestedStart, TimeSpan requestedEnd, TimeSpan sourceDuration)
    {
        // Create throws for a non-positive source duration separately, so that case gets its own
        // message instead of the range message.
        if (sourceDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(sourceDuration),
                "The source has no measurable duration.");
        if (TryCreate(requestedStart, requestedEnd, sourceDuration, out var plan))
            return plan;
        throw new ArgumentException(
            "The trimmed range must have positive length once both edges are clamped to the source.",
            nameof(requestedEnd));
    }

    /// <summary>
    /// Apply the mapping without throwing — the one the preview uses, because "this keystroke
    /// would empty the range" is an expected state while a person is dragging an edge past
    /// the other one.
    /// </summary>
    public static bool TryCreate(
        TimeSpan requestedStart, TimeSpan requestedEnd, TimeSpan sourceDuration, [NotNullWhen(true)] out TrimPlan? plan)
    {
        if (sourceDuration <= TimeSpan.Zero)
        {
            plan = null;
            return false;
        }

        // Both edges are clamped to [0, sourceDuration] before comparing; for example, a request
        // of −2s to 99s on a 30s source becomes 0–30s.
        var start = Clamp(requestedStart, TimeSpan.Zero, sourceDuration);
        var end = Clamp(requestedEnd, TimeSpan.Zero, sourceDuration);
        // Equal edges after clamping count as empty, so a plan always has positive Duration.
        if (end <= start)
        {
            plan = null;
            return false;
        }

        plan = new TrimPlan { Start = start, End = end, SourceDuration = sourceDuration };
        return true;
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max) =>
        value < min ? min : value > max ? max : value;
}
