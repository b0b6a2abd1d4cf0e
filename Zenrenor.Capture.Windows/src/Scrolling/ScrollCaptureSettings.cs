using Zenrenor.Core.Captures;
using Zenrenor.Core.Stitching;

namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>
/// Tunable capture values, kept out of the capture loop so they can be adjusted or
/// replaced without touching stitching logic. The defaults favour overlap over speed: a
/// small scroll against a generously settling renderer is how a fast press does not shift
/// rows between two captures of what the screen showed as still.
/// </summary>
public sealed record ScrollCaptureSettings
{
    public static readonly ScrollCaptureSettings Default = new();

    /// <summary>
    /// Waited once after every scroll, before stability polling begins, so the first poll is less
    /// likely to catch a frame still mid-scroll.
    /// </summary>
    public int SettleMilliseconds { get; init; } = 150;

    public int StabilityPollMilliseconds { get; init; } = 45;

    /// <summary>
    /// Bounds the wait for a still frame: at the defaults, 15 polls 45 ms apart add at most about
    /// 0.7 s per frame.
    /// </summary>
    public int MaximumStabilityPolls { get; init; } = 15;

    /// <summary>
    /// Share of the region's extent scrolled per step; 0.7 on an 800-pixel-high region scrolls 560
    /// pixels, leaving 240 rows of overlap for the stitcher.
    /// </summary>
    public double ScrollStepFraction { get; init; } = 0.7;

    /// <summary>
    /// Handed to the end-of-content detector as its frame cap, so content that never reports an end
    /// still stops.
    /// </summary>
    public int MaximumFrames { get; init; } = 300;

    public StitchOptions Stitch { get; init; } = StitchOptions.Default;

    public CaptureOptions Capture { get; init; } = CaptureOptions.Default with { Mode = CaptureMode.ScrollingVertical };

    /// <summary>
    /// Returns these settings with the capture mode set for <paramref name="axis"/>, so one
    /// settings value can be handed to a `ScrollCaptureService` that takes either.
    /// </summary>
    public ScrollCaptureSettings ForAxis(ScrollAxis axis)
    {
        var mode = ModeFor(axis);
        // Returns the same instance when the mode already matches, so the default settings are not
        // copied on every vertical capture.
        return Capture.Mode == mode ? this : this with { Capture = Capture with { Mode = mode } };
    }

    private static CaptureMode ModeFor(ScrollAxis axis) =>
        axis == ScrollAxis.Horizontal ? CaptureMode.HorizontalRegion : CaptureMode.ScrollingVertical;
}
