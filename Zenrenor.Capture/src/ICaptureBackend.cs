/*
 * Describes one platform way to take screenshots by region, window or display, each returning a
 * CaptureResult shaped by CaptureOptions; name, availability and priority distinguish backends.
 */
using SkiaSharp;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture;

/// <summary>
/// Platform screenshot capture.
/// </summary>
public interface ICaptureBackend
{
    string Name { get; }
    bool IsAvailable { get; }
    int Priority { get; }

    CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options);

    CaptureResult CaptureWindow(IntPtr windowHandle, CaptureOptions options);

    CaptureResult CaptureDisplay(string monitorId, CaptureOptions options);
}
