namespace Zenrenor.Core.Stitching;

/// <summary>A verified overlap plus how sure the detector is of it.</summary>
public readonly record struct OverlapMatch(int OverlapRows, SeamConfidence Confidence, int CandidateCount);

/// <summary>An estimated shift and whether it could not be told apart from others.</summary>
public readonly record struct ShiftEstimate(int Shift, bool Ambiguous);
