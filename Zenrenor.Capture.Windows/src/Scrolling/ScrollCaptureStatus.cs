namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>How a scrolling capture ended.</summary>
public enum ScrollCaptureStatus
{
    /// <summary>The end of the content was reached.</summary>
    Completed,

    /// <summary>Stopped on request; what was stitched up to then is kept.</summary>
    Cancelled,

    /// <summary>The backend stopped returning frames, or the stitcher reported an error.</summary>
    Failed,

    /// <summary>The stitcher refused to go on, for example at its output cap.</summary>
    Refused,

    /// <summary>No driver found anything under the pointer that scrolls.</summary>
    NoScrollableTarget,

    /// <summary>The first frame, taken before any scrolling, could not be captured.</summary>
    InitialImageUnavailable,
}
