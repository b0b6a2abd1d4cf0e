namespace Zenrenor.Core.Diff;

/// <summary>A repeat capture set beside the one before it: both files and what changed between them.</summary>
public sealed record RepeatComparison(string PreviousPath, string CurrentPath, DiffResult Diff);
