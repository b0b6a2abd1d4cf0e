namespace Zenrenor.Core.Captures;

/// <summary>The axis a scrolling capture travels along.</summary>
public enum ScrollAxis
{
    Vertical,
    Horizontal,
}

/// <summary>A set of scroll directions, for example the edges a page can still scroll towards.</summary>
[Flags]
public enum ScrollEdges
{
    None = 0,
    Up = 1,
    Down = 2,
    Left = 4,
    Right = 8,
}

/// <summary>Why a timelapse ended.</summary>
public enum TimelapseStop
{
    None,
    Stopped,
    FrameLimit,
    TimeLimit,
    OutOfSpace,
    CaptureFailed,
}
