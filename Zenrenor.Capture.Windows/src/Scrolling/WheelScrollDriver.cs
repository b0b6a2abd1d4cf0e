using Zenrenor.Capture.Windows.Native;

namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>
/// Scrolls the window under the anchor point by posting synthetic mouse-wheel input, calibrating its
/// conversion from wheel notches to pixels based on what the content actually moved.
/// </summary>
public sealed class WheelScrollDriver : IScrollDriver
{
    private readonly FrameGrab _grab;
    private readonly Action<int>? _wait;
    private readonly Zenrenor.Core.Stitching.StitchOptions? _options;

    /// <param name="grabTargetRegion">Interruptible frame capture; see <see cref="FrameGrab"/>.</param>
    public WheelScrollDriver(FrameGrab grabTargetRegion, Action<int>? wait = null, Zenrenor.Core.Stitching.StitchOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(grabTargetRegion);
        _grab = grabTargetRegion;
        _wait = wait;
        _options = options;
    }

    public string Name => "Mouse wheel";

    public IScrollSession? Acquire(int x, int y)
    {
        var target = Win32.WindowFromPoint(new Win32.Point(x, y));
        if (target == nint.Zero) { return null; }

        return new WheelScrollSession(target, x, y, _grab, _wait, _options);
    }
}

internal sealed class WheelScrollSession : MeasuredScrollSession
{
    private double _pixelsPerNotch = 60d;
    private double _pixelsPerNotchHorizontal = 60d;

    /// <summary>
    /// Safety valve against an enormous wheel burst if calibration is ever badly wrong.
    /// </summary>
    public int MaximumNotchesPerScroll { get; init; } = 12;

    public WheelScrollSession(nint target, int anchorX, int anchorY, FrameGrab grab, Action<int>? wait, Zenrenor.Core.Stitching.StitchOptions? options)
        : base(target, anchorX, anchorY, grab, wait, options)
    {
    }

    protected override void DriveVertical(int requestedPixels)
    {
        // Convert the remaining distance into whole wheel notches, send them in one burst, and let
        // the caller's settle delay cover the smooth scroll animation that follows. The cap holds
        // only forward: RestoreOriginalPosition, the one caller that scrolls back, must go back
        // the whole way at once.
        var notches = Math.Clamp((int)Math.Round(Math.Abs(requestedPixels) / Math.Max(1d, _pixelsPerNotch)), 1, requestedPixels > 0 ? MaximumNotchesPerScroll : int.MaxValue);

        // A negative wheel delta scrolls content down, so a positive request sends -120 per notch.
        var delta = requestedPixels > 0 ? -120 : 120;
        var wParam = Win32.WheelWParam(delta);
        var lParam = Win32.PointLParam(AnchorX, AnchorY);

        for (var i = 0; i < notches; i++)
        {
            Win32.PostMessageW(Target, Win32.WM_MOUSEWHEEL, wParam, lParam);
        }

        // Calibrate divides the measured distance by this count, so it has to be recorded after
        // every drive.
        LastNotchesSent = notches;
    }

    internal int LastNotchesSent { get; private set; }

    protected override bool CanDriveHorizontal => true;

    protected override void DriveHorizontal(int requestedPixels)
    {
        var notches = Math.Clamp((int)Math.Round(Math.Abs(requestedPixels) / Math.Max(1d, _pixelsPerNotchHorizontal)), 1, requestedPixels > 0 ? MaximumNotchesPerScroll : int.MaxValue);
        // The horizontal wheel uses the opposite sign: a positive request sends +120 to move
        // right.
        var delta = requestedPixels > 0 ? 120 : -120;
        var wParam = Win32.WheelWParam(delta);
        var lParam = Win32.PointLParam(AnchorX, AnchorY);

        for (var i = 0; i < notches; i++)
        {
            Win32.PostMessageW(Target, Win32.WM_MOUSEHWHEEL, wParam, lParam);
        }

        LastNotchesSent = notches;
    }

    protected override void Calibrate(int requestedPixels, int measuredPixels)
    {
        // Zero or negative movement, or no notches sent, leaves the rate unchanged so the divide
        // stays valid.
        if (measuredPixels <= 0 || LastNotchesSent <= 0) { return; }

        var observed = (double)measuredPixels / LastNotchesSent;

        // Blend with history rather than trusting a single sample, which can be distorted by
        // smooth-scroll easing, sticky headers, or a content-growth step.
        _pixelsPerNotch = _pixelsPerNotch <= 0 ? observed : (_pixelsPerNotch * 0.4) + (observed * 0.6);
    }

    protected override void CalibrateHorizontal(int requestedPixels, int measuredPixels)
    {
        // The horizontal rate shares LastNotchesSent with the vertical one, so it is valid only
        // straight after DriveHorizontal.
        if (measuredPixels <= 0 || LastNotchesSent <= 0) { return; }

        var observed = (double)measuredPixels / LastNotchesSent;
        _pixelsPerNotchHorizontal = _pixelsPerNotchHorizontal <= 0 ? observed : (_pixelsPerNotchHorizontal * 0.4) + (observed * 0.6);
    }

    internal double PixelsPerNotch => _pixelsPerNotch;

    internal double PixelsPerNotchHorizontal => _pixelsPerNotchHorizontal;
}
