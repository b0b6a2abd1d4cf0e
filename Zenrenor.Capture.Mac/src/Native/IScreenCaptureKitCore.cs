namespace Zenrenor.Capture.Mac.Native;

/// <summary>ScreenCaptureKit's one-frame grabs, behind a seam so the backend's decisions can be tested.</summary>
internal interface IScreenCaptureKitCore
{
    bool Present { get; }

    /// <summary>SCStreamErrorDomain, or null when it cannot be read.</summary>
    string? ErrorDomain { get; }

    /// <summary>A display, or the part of it at <paramref name="sourcePoints"/>, scaled to <paramref name="width"/> by <paramref name="height"/> pixels.</summary>
    ScreenCaptureKitGrab Display(uint displayId, CGRect? sourcePoints, int width, int height, bool showsCursor);

    ScreenCaptureKitGrab Window(uint windowId, int width, int height, bool showsCursor);
}
