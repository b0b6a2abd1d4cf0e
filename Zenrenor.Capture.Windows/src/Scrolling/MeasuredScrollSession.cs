using Zenrenor.Core.Geometry;
using Zenrenor.Core.Stitching;
using System.Buffers;

namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>
/// Common behaviour for drivers that scroll by handing input to the element under the pointer and then measuring
/// how far the element actually moved.
///
/// Subclasses supply the one part that differs between sources: how a requested distance becomes input.
///
/// The distance is always read back from pixels rather than assumed.
/// </summary>
internal abstract class MeasuredScrollSession : IScrollSession
{
    private readonly FrameGrab _grab;
    private readonly Action<int> _wait;
    private readonly StitchOptions _options;
    private int _distanceTravelledX;
    private int _distanceTravelledY;
    private bool _hasScrolledX;
    private bool _hasScrolledY;
    private bool _lastScrollMovedX;
    private bool _lastScrollMovedY;

    public int SettleMilliseconds { get; init; } = 140;

    /// <summary>
    /// False when the last measured displacement was ambiguous or not found. Calibration only changes on a trusted
    /// match.
    /// </summary>
    public bool LastScrollDistanceIsTrusted { get; private set; } = true;

    protected MeasuredScrollSession(
        nint target,
        int anchorX,
        int anchorY,
        FrameGrab grab,
        Action<int>? wait,
        StitchOptions? options)
    {
        Target = target;
        AnchorX = anchorX;
        AnchorY = anchorY;
        _grab = grab;
        // Without a wait delegate the calling thread sleeps for the settle time.
        _wait = wait ?? Thread.Sleep;
        _options = options ?? StitchOptions.Default;
    }

    /// <summary>The window, or element, inputs are delivered to.</summary>
    protected nint Target { get; }

    /// <summary>The screen point the capture is centred on, used for hit-testing the input.</summary>
    protected int AnchorX { get; }

    /// <summary>The screen point the capture is centred on, used for hit-testing the input.</summary>
    protected int AnchorY { get; }

    /// <inheritdoc/>
    public bool HasDeterministicPosition => false;

    /// <inheritdoc/>
    /// <remarks>
    /// There is no read-back of the position; travel is measured from pixels only.
    /// </remarks>
    public double? VerticalPosition => null;

    /// <inheritdoc/>
    public double? HorizontalPosition => null;

    /// <inheritdoc/>
    public bool IsAtVerticalEnd => _hasScrolledY && !_lastScrollMovedY;

    /// <inheritdoc/>
    public bool IsAtHorizontalEnd => _hasScrolledX && !_lastScrollMovedX;

    /// <summary>False when the route cannot move horizontally at all; see <see cref="ScrollHorizontal"/>.</summary>
    protected virtual bool CanDriveHorizontal => false;

    /// <inheritdoc/>
    public bool CanScrollHorizontally => CanDriveHorizontal;

    /// <inheritdoc/>
    public int ScrollVertical(int requestedPixels) => Scroll(requestedPixels, horizontal: false);

    /// <inheritdoc/>
    /// <remarks>
    /// Returns zero without input when the route cannot drive horizontally.
    /// </remarks>
    public virtual int ScrollHorizontal(int requestedPixels) => CanDriveHorizontal
        ? Scroll(requestedPixels, horizontal: true)
        : 0;

    private int Scroll(int requestedPixels, bool horizontal)
    {
        if (requestedPixels == 0)
        {
            return 0;
        }

        // Horizontal frames are transposed so the same vertical shift estimator measures
        // horizontal travel.
        using var before = GrabFrame(transposed: horizontal);
        if (before is null)
        {
            return 0;
        }

        if (horizontal)
        {
            DriveHorizontal(requestedPixels);
        }
        else
        {
            DriveVertical(requestedPixels);
        }

        _wait(SettleMilliseconds);
        using var after = GrabFrame(transposed: horizontal);
        if (after is null)
        {
            return 0;
        }

        // Identical frames mean the content did not move, which marks the end of that axis.
        var changed = !after.LooksIdenticalTo(before);
        // Ambiguity is kept as a flag rather than folded into zero travel.
        var estimate = changed
            ? OverlapDetector.EstimateVerticalShift(before, after, _options)
            : new ShiftEstimate(0, Ambiguous: false);
        // A null estimate counts as zero travel and, below, as untrusted, so no calibration
        // happens.
        var travelled = estimate?.Shift ?? 0;
        LastScrollDistanceIsTrusted = estimate is { Ambiguous: false };

        if (horizontal)
        {
            _lastScrollMovedX = changed;
            _hasScrolledX = true;
            // Travel is accumulated even when untrusted so RestoreOriginalPosition undoes as much
            // as was measured.
            _distanceTravelledX += travelled;
            if (LastScrollDistanceIsTrusted)
            {
                CalibrateHorizontal(requestedPixels, travelled);
            }
        }
        else
        {
            _lastScrollMovedY = changed;
            _hasScrolledY = true;
            _distanceTravelledY += travelled;

            if (LastScrollDistanceIsTrusted)
            {
                Calibrate(requestedPixels, travelled);
            }
        }

        return travelled;
    }

    /// <summary>
    /// Scrolls back to where the capture began, so the surrounding document is left as it was found.
    /// </summary>
    public void RestoreOriginalPosition()
    {
        // Horizontal is undone before vertical; each total is reset so a repeated call drives
        // nothing.
        var restored = false;
        if (_distanceTravelledX != 0)
        {
            DriveHorizontal(-_distanceTravelledX);
            _distanceTravelledX = 0;
            restored = true;
        }

        if (_distanceTravelledY != 0)
        {
            DriveVertical(-_distanceTravelledY);
            _distanceTravelledY = 0;
            restored = true;
        }

        // One settle wait covers both axes and is skipped when nothing was driven.
        if (restored)
        {
            _wait(SettleMilliseconds);
        }
    }

    /// <summary>Delivers input scrolling the target toward follow-on content.</summary>
    protected abstract void DriveVertical(int requestedPixels);

    /// <summary>
    /// Delivers input scrolling the target toward the next column. Does nothing by default.
    /// </summary>
    protected virtual void DriveHorizontal(int requestedPixels)
    {
    }

    /// <summary>Uses one measured displacement to improve the next predicted distance.</summary>
    protected virtual void Calibrate(int requestedPixels, int measuredPixels)
    {
    }

    /// <summary>
    /// Uses one measured horizontal displacement to improve the next prediction, kept apart from
    /// <see cref="Calibrate"/>.
    /// </summary>
    protected virtual void CalibrateHorizontal(int requestedPixels, int measuredPixels)
    {
    }

    private StitchFrame? GrabFrame(bool transposed)
    {
        // The grabbed bitmap is disposed here; the frame is built before it goes out of scope.
        using var bitmap = _grab();
        if (bitmap is null)
        {
            return null;
        }

        if (!transposed)
        {
            return StitchFrame.FromBitmap(bitmap);
        }

        // Rows of a transposed bitmap are columns of the original.
        using var turned = ImageTranspose.Transpose(bitmap);
        return StitchFrame.FromBitmap(turned);
    }

    /// <inheritdoc/>
    public virtual void Dispose()
    {
    }
}
