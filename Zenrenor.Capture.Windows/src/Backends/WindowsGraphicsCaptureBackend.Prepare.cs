using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Native;
using Zenrenor.Core.Captures;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;

namespace Zenrenor.Capture.Windows.Backends;

public sealed partial class WindowsGraphicsCaptureBackend
{
    /// <summary>
    /// Builds a frame pool and a configured, not yet started, session on <paramref name="monitor"/>
    /// and keeps it for the next capture there, closing whatever was prepared before. The same steps
    /// as <see cref="Grab"/> takes when nothing is prepared; any failure leaves nothing prepared.
    /// </summary>
    private void Prepare(MonitorInfo monitor, CaptureOptions options)
    {
        GraphicsDevice? device = Device();
        if (device is null) return;

        // The same handle CaptureMonitor computes, so TakePrepared can match it.
        nint handle = Win32.MonitorFromPoint(
            new Win32.Point(monitor.Bounds.X + monitor.Bounds.Width / 2, monitor.Bounds.Y + monitor.Bounds.Height / 2),
            Win32.MonitorDefaultToNearest);
        if (handle == 0) return;

        GraphicsCaptureItem? item = MonitorItem(handle, out _);
        if (item is null) return;

        Direct3D11CaptureFramePool? pool = null;
        GraphicsCaptureSession? session = null;
        PreparedSession fresh;
        try
        {
            SizeInt32 size = item.Size;
            if (size.Width <= 0 || size.Height <= 0) return;

            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device.WinRtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            session = pool.CreateCaptureSession(item);
            fresh = new PreparedSession
            {
                MonitorHandle = handle,
                Pool = pool,
                Session = session,
                Size = size,
                BorderDrawn = ConfigureSession(session, options),
                IncludeCursor = options.IncludeCursor,
            };
        }
        catch (Exception e) when (e is COMException or ArgumentException or ObjectDisposedException)
        {
            // Preparing is best effort: the capture itself will build its own session.
            Direct3DInterop.CloseIfClosable(session);
            Direct3DInterop.CloseIfClosable(pool);
            return;
        }

        PreparedSession? replaced;
        lock (_prepGate)
        {
            replaced = _prepared;
            _prepared = fresh;
        }

        // Closed outside the gate, as DiscardPrepared does, so native teardown never holds it.
        replaced?.Close();
    }
}
