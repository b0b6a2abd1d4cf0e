namespace Zenrenor.Core.Stitching;

/// <summary>
/// Decides whether a capture loop has reached the end of the page, three independent ways.
///
/// <para>
/// Any one of these stopping is sufficient, deliberately: relying on a single signal is how a
/// capture ends up either endless (content keeps arriving) or silently truncated (scrolling moved
/// nothing). A page that keeps producing <i>different</i> filler frames still stops because the
/// driver reports its end, and a driver that reports no end still stops because nothing moves.
/// A frame ceiling caps the capture regardless.
/// </para>
/// </summary>
public sealed class EndOfContentDetector
{
    /// <summary>
    /// Consecutive frames whose join found no new rows at which the capture stops. Defaults to 1:
    /// the first frame with nothing new ends the capture.
    /// </summary>
    public int EmptyFramesBeforeStop { get; init; } = 1;

    /// <summary>Identical drives tolerated before stopping: the page is not responding to input.</summary>
    public int StalledScrollsBeforeStop { get; init; } = 2;

    /// <summary>Absolute frame ceiling, overridable per profile.</summary>
    public int MaxFrames { get; init; } = 300;

    /// <summary>Smallest reported advance treated as a move rather than rounding noise.</summary>
    public double PositionEpsilon { get; init; } = 0.0005;

    private int _emptyFrames;
    private int _stalledScrolls;
    private double? _lastPosition;

    /// <summary>
    /// Evaluates after a frame has been joined.
    /// </summary>
    /// <param name="newRows">Rows the frame contributed; zero is an empty frame.</param>
    /// <param name="measuredScrollDelta">Measured advance in rows.</param>
    /// <param name="driverPosition">The driver's own reported offset, when it has one.</param>
    /// <param name="driverReportsEnd">The driver's explicit statement that no further advance is possible.</param>
    /// <param name="frameCount">Frames captured so far.</param>
    /// <param name="refusal">The stitcher's refusal, when it has one — which caps it unconditionally.</param>
    public EndOfContentReason Evaluate(
        int newRows,
        int measuredScrollDelta,
        double? driverPosition,
        bool driverReportsEnd,
        int frameCount,
        string? refusal) {
        // A stitcher refusal ends the capture before any counter moves, so the empty-frame and
        // stall counts still reflect only joined frames.
        if (refusal is not null) {
            return EndOfContentReason.OutputCapReached;
        }

        // Any frame with new rows resets the empty count, so only consecutive empty frames
        // accumulate toward the stop.
        _emptyFrames = newRows <= 0 ? _emptyFrames + 1 : 0;

        // Measured rows say the view moved; a driver position that did not change overrides them,
        // because an input delivered as "scrolled" may not have scrolled.
        var moved = measuredScrollDelta > 0;
        if (driverPosition is { } position) {
            // The first reported position has nothing to compare against, so it never overrides
            // the measured move; with the default epsilon, 0.5000 then 0.5003 counts as no move.
            if (_lastPosition is { } last && Math.Abs(position - last) < PositionEpsilon) {
                moved = false;
            }
            // The position is stored only when the driver supplies one, so a driver that reports
            // it intermittently is compared against its last known value.
            _lastPosition = position;
        }
        // A drive counts as stalled when no rows were measured or the driver position held still;
        // with the default of 2, two such drives in a row stop the capture.
        _stalledScrolls = moved ? 0 : _stalledScrolls + 1;

        // The checks run in a fixed order, so when several hold at once the reason returned is the
        // first one that matches, and the frame ceiling is reported only if nothing else fired.
        if (_emptyFrames >= EmptyFramesBeforeStop) {
            return EndOfContentReason.NoNewContent;
        }
        if (driverReportsEnd) {
            return EndOfContentReason.ReportedEnd;
        }
        if (_stalledScrolls >= StalledScrollsBeforeStop) {
            return EndOfContentReason.ScrollStalled;
        }
        if (frameCount >= MaxFrames) {
            return EndOfContentReason.FrameLimitReached;
        }
        return EndOfContentReason.NotReached;
    }

    /// <summary>
    /// Call between captures; the last position especially must be cleared, or the next capture's
    /// first frame would be compared with the previous page.
    /// </summary>
    public void Reset() {
        _emptyFrames = 0;
        _stalledScrolls = 0;
        _lastPosition = null;
    }
}
