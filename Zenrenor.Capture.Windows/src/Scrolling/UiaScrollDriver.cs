using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Native;

namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>
/// Requests scrolling directly from a UI Automation element's ScrollPattern when it supports
/// vertical scrolling. This is preferred over synthesized wheel input because it works even when
/// the target window is not foremost and does not move the physical cursor. Not every element in a
/// picker exposes ScrollPattern, so callers should keep a wheel driver as a fallback.
/// </summary>
public sealed class UiaScrollDriver : IScrollDriver
{
    /// <summary>
    /// UI Automation surfaces can be deep enough that an unbounded ancestor walk risks stalling a
    /// capture, and the scrollable container is always near the hit element.
    /// </summary>
    private const int MaximumAncestorsWalked = 16;

    public string Name => "UI Automation";

    public IScrollSession? Acquire(int x, int y)
    {
        try
        {
            // A point on no monitor means there is nothing to hit-test, so the walk is skipped
            // without creating an automation object.
            var monitor = Win32.MonitorFromPoint(new Win32.Point(x, y), Win32.MONITOR_DEFAULTTONULL);
            if (monitor == nint.Zero) { return null; }

            var automation = Uia.Create();
            if (automation == null) { return null; }

            // A nonzero HRESULT or a null element both mean nothing is under the point, so no
            // session is offered.
            if (automation.ElementFromPoint(new UiaPoint(x, y), out var element) != 0 || element == null)
            {
                return null;
            }

            if (automation.GetRawViewWalker(out var walker) != 0 || walker == null) { return null; }

            // The element under the cursor is often a child of the scrollable container, so walk up
            // a bounded number of levels until one advertises ScrollPattern.
            for (var depth = 0; depth < MaximumAncestorsWalked && element != null; depth++)
            {
                // An element can expose ScrollPattern yet still be refused by TryCreate; the walk
                // then carries on to its parent instead of giving up.
                if (TryScrollPattern(element, out var pattern) && pattern != null)
                {
                    var session = UiaScrollSession.TryCreate(element, pattern);
                    if (session != null) { return session; }
                }

                // A failed parent lookup ends the walk, while a null parent ends it through the
                // loop condition.
                if (walker.GetParentElement(element, out var parent) != 0) { break; }
                element = parent;
            }

            return null;
        }
        catch (Exception error) when (error is COMException or InvalidCastException or NotSupportedException or UnauthorizedAccessException)
        {
            // UIA failing just means we fall back to synthesized wheel input.
            return null;
        }
    }

    private static bool TryScrollPattern(IUIAutomationElement element, out IUIAutomationScrollPattern? pattern)
    {
        pattern = null;
        // Both a failing HRESULT and a null pattern object count as unsupported.
        if (element.GetCurrentPattern(Uia.UIA_ScrollPatternId, out var raw) != 0 || raw == null) { return false; }

        pattern = raw as IUIAutomationScrollPattern;
        return pattern != null;
    }
}
