using System;
using System.Collections.Generic;
using System.Linq;
using Zenrenor.Core.Documents;

namespace Zenrenor.Core.Recording;

/// <summary>
/// The annotations that will be painted into the exported video, and the time they
/// exist over.
///
/// Held separately from the video so the overlay can be composited at export from the
/// source frames and their timestamps.
/// </summary>
public sealed record BurnInPlan
{
    public required IReadOnlyList<VideoAnnotation> Annotations { get; init; }
    public required TimeSpan SourceDuration { get; init; }

    public bool HasAnnotations => Annotations.Count > 0;

    public static BurnInPlan Create(IReadOnlyList<VideoAnnotation> annotations, TimeSpan sourceDuration)
    {
        if (TryCreate(annotations, sourceDuration, out BurnInPlan? plan)) return plan!;
        throw new ArgumentException(
            $"At least one annotation with a positive, in-range time window is required.",
            nameof(annotations));
    }

    public static bool TryCreate(IReadOnlyList<VideoAnnotation> annotations, TimeSpan sourceDuration, out BurnInPlan? plan)
    {
        plan = null;
        if (annotations is null || annotations.Count == 0) return false;
        if (sourceDuration <= TimeSpan.Zero) return false;

        List<VideoAnnotation> normalised = new(annotations.Count);
        foreach (VideoAnnotation raw in annotations)
        {
            TimeSpan start = Clamp(raw.Start, sourceDuration);
            TimeSpan end = Clamp(raw.End, sourceDuration);
            // Clamping maps a window wholly outside 0..duration to zero length, so this drops it;
            // an annotation whose End is not after its Start is dropped too.
            if (end <= start) continue;   // entirely off the edited range
            // The original instance is kept when nothing was clamped, so a copy is made only for
            // windows cut at an edge.
            normalised.Add(start == raw.Start && end == raw.End
                ? raw
                : raw with { Start = start, End = end });
        }
        // Every annotation fell outside the range, so no plan is produced, the same as for an
        // empty list.
        if (normalised.Count == 0) return false;
        plan = new BurnInPlan { Annotations = normalised, SourceDuration = sourceDuration };
        return true;
    }

    /// <summary>The annotations visible at a moment, bottom of the stack first.</summary>
    public IReadOnlyList<AnnotationObject> ActiveAt(TimeSpan timestamp) =>
        Annotations.Where(a => timestamp >= a.Start && timestamp < a.End)
                   .Select(a => a.Object)
                   .OrderBy(a => a.ZIndex)
                   .ToList();

    /// <summary>
    /// Keeps a time within 0..sourceDuration; a negative time becomes zero.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value, TimeSpan sourceDuration)
    {
        if (value < TimeSpan.Zero) return TimeSpan.Zero;
        return value > sourceDuration ? sourceDuration : value;
    }
}
