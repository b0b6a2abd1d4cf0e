namespace Zenrenor.Capture;

/// <summary>Settings for the recording's capture loop.</summary>
public sealed record RecordingFrameLoopOptions
{
    public static readonly RecordingFrameLoopOptions Default = new();

    public int FramesPerSecond { get; init; } = 15;

    public int MaximumConsecutiveFailures { get; init; } = 50;

    public bool IncludeCursor { get; init; } = true;
}
