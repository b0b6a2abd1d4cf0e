namespace Zenrenor.Capture;

/// <summary>The platform's windows, for picking, hit-testing and window capture. Coordinates are physical pixels.</summary>
public interface IWindowEnumerator
{
    /// <summary>Visible, capturable top-level windows, front to back.</summary>
    IReadOnlyList<CapturableWindow> GetTopLevelWindows();

    /// <summary>Visible popups, menus and palettes owned by <paramref name="owner"/>.</summary>
    IReadOnlyList<CapturableWindow> GetOwnedWindows(nint owner);

    /// <summary>The top-level window under the point, or null.</summary>
    CapturableWindow? WindowAt(int x, int y);

    /// <summary>The innermost control under the point, or null.</summary>
    CapturableWindow? ElementAt(int x, int y);

    CapturableWindow? GetForegroundWindow();

    /// <summary>True when the window has asked to be kept out of screen captures.</summary>
    bool BlocksCapture(nint window);
}
