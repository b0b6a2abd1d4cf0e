using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// Watches left-button presses anywhere on screen without taking them: a global NSEvent monitor,
/// which sees the clicks that go to other applications. Positions are reported in physical pixels.
/// </summary>
[SupportedOSPlatform("macos")]
public static class MacClickWatch
{
    // NSEventMaskLeftMouseDown.
    private const nint LeftMouseDownMask = 1 << 1;

    public static IDisposable Watch(MacDisplayTopology topology, Action<int, int> onLeftButtonDown)
    {
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(onLeftButtonDown);
        if (!AppKit.Available) throw new PlatformNotSupportedException("AppKit is not available.");
        return new Monitor(topology, onLeftButtonDown);
    }

    private sealed class Monitor : IDisposable
    {
        private readonly ObjCBlock _handler;
        private nint _monitor;

        public Monitor(MacDisplayTopology topology, Action<int, int> onLeftButtonDown)
        {
            _handler = new ObjCBlock((_, _) =>
            {
                // AppKit's mouse location counts up from the bottom of the main display;
                // CoreGraphics' global points count down from its top.
                var location = ObjC.SendReturnPoint(ObjC.Class("NSEvent"), ObjC.Sel("mouseLocation"));
                var mainHeight = CoreGraphics.CGDisplayBounds(CoreGraphics.CGMainDisplayID()).Size.Height;
                var y = mainHeight - location.Y;
                var monitor = MacDisplayTopology.MonitorAtPoints(topology.Monitors, location.X, y) ?? topology.Primary;
                var scale = monitor is null ? 1 : MacDisplayTopology.ScaleOf(monitor);
                onLeftButtonDown((int)Math.Round(location.X * scale), (int)Math.Round(y * scale));
            }, "v16@?0@8");

            try
            {
                Foundation.OnMainThread(() => _monitor = Foundation.Retain(ObjC.Send(ObjC.Class("NSEvent"),
                    ObjC.Sel("addGlobalMonitorForEventsMatchingMask:handler:"), LeftMouseDownMask, _handler.Pointer)));
            }
            finally
            {
                _handler.ReleaseLiteral();
            }
            if (_monitor == 0)
            {
                _handler.Dispose();
                throw new InvalidOperationException("macOS would not let this app watch the mouse.");
            }
        }

        public void Dispose()
        {
            var monitor = Interlocked.Exchange(ref _monitor, 0);
            if (monitor == 0) return;
            Foundation.OnMainThread(() =>
            {
                ObjC.Send(ObjC.Class("NSEvent"), ObjC.Sel("removeMonitor:"), monitor);
                Foundation.Release(monitor);
            });
            // The monitor is gone, so no copy of the block can run again.
            _handler.Dispose();
        }
    }
}
