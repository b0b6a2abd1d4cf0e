using Zenrenor.Capture;
using Zenrenor.Core.Diagnostics;

namespace Zenrenor.App.Services;

/// <summary>
/// Window bounds measured once, for the overlay's lifetime.
/// </summary>
/// <remarks>
/// Left live, window bounds could drift from the desktop picture behind them
/// while a window under the pointer was still moving, and the highlight
/// hunted instead of settling. Measuring the top-level list once keeps hit
/// testing steady for as long as the overlay is up, which is briefly.
/// </remarks>
public sealed class FrozenWindowList : IWindowEnumerator
{
    private readonly IWindowEnumerator _live;
    private readonly IReadOnlyList<CapturableWindow> _windows;

    public FrozenWindowList(IWindowEnumerator live)
    {
        ArgumentNullException.ThrowIfNull(live);
        _live = live;
        try
        {
            // The list is copied once, so later changes in the live enumerator never reach the
            // overlay.
            _windows = live.GetTopLevelWindows().ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            CrashLog.Write("The window list could not be read for the overlay", ex);
            // If reading fails, an empty list is used, so the overlay still opens with no window
            // highlighting at all.
            _windows = Array.Empty<CapturableWindow>();
        }
    }

    public IReadOnlyList<CapturableWindow> GetTopLevelWindows() => _windows;

    /// <summary>
    /// The first match wins, so the order of the live list decides which of two overlapping windows
    /// is picked.
    /// </summary>
    public CapturableWindow? WindowAt(int x, int y) => _windows.FirstOrDefault(w => w.Bounds.Contains(x, y));

    /// <remarks>Answered live.</remarks>
    public CapturableWindow? ElementAt(int x, int y) => _live.ElementAt(x, y);

    /// <remarks>Answered live.</remarks>
    public CapturableWindow? GetForegroundWindow() => _live.GetForegroundWindow();

    /// <remarks>
    /// Owned windows come from the live answer, not this list.
    /// </remarks>
    public IReadOnlyList<CapturableWindow> GetOwnedWindows(nint owner) => _live.GetOwnedWindows(owner);

    /// <remarks>Answered live.</remarks>
    public bool BlocksCapture(nint window) => _live.BlocksCapture(window);
}
