namespace Zenrenor.App.Recording;

/// <summary>A trim range drag update: the new start and end, whether the drag has ended,
/// and whether the start handle was the one moved.</summary>
public readonly record struct TrimDragEventArgs(TimeSpan Start, TimeSpan End, bool Committed, bool MovedStart);
