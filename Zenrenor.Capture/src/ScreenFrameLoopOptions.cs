namespace Zenrenor.Capture;

/// <summary>Settings for the rolling buffer's capture loop.</summary>
public sealed record ScreenFrameLoopOptions
{
    public static readonly ScreenFrameLoopOptions Default = new();

    /// <summary>
    /// The constructor accepts only 1 to 60.
    /// </summary>
    public int FramesPerSecond { get; init; } = 10;

    /// <summary>The display to capture; the primary display when not set.</summary>
    public string? MonitorId { get; init; }

    /// <summary>
    /// At the default 10 fps, 50 failures in a row is about five seconds.
    /// </summary>
    public int MaximumConsecutiveFailures { get; init; } = 50;
}
