namespace Zenrenor.Core.Stitching;

/// <summary>What appending one frame did.</summary>
public sealed record StitchAppendResult(StitchAppendStatus Status, int NewRows, StitchSeam? Seam, string? Message);

/// <summary>One join between frames: where it landed in the output and how sure the match was.</summary>
public sealed record StitchSeam(int FrameIndex, int OutputRow, int OverlapRows, int NewRows, SeamConfidence Confidence, string? Note)
{
    /// <summary>A join found by neither hash nor correlation, or one of several equal fits: worth a look.</summary>
    public bool IsSuspect => Confidence is SeamConfidence.Ambiguous or SeamConfidence.MeasuredFallback;
}
