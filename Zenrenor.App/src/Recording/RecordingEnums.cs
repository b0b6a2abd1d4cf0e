namespace Zenrenor.App.Recording;

/// <summary>What the recording source picker offers.</summary>
public enum RecordingSourceChoice
{
    Region,
    Window,
    Screen,
}

/// <summary>The marks the review window draws on a paused frame, in the order its buttons show.</summary>
public enum VideoAnnotateTool
{
    Pen,
    Arrow,
    Circle,
    Text,
    Blur,
}

public enum WebcamBubbleCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

/// <summary>What discarding a finished recording did.</summary>
public enum DiscardOutcome
{
    NothingToDelete,
    NothingSaved,
    Deleted,
    DeleteFailed,
}
