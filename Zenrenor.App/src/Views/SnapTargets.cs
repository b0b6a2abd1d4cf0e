using Zenrenor.Capture;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Views;

/// <summary>
/// What the overlay can snap to under a point: the control under the cursor, any popup of the
/// window there, then the window itself, innermost first.
/// </summary>
public sealed class SnapTargets
{
    private readonly IWindowEnumerator _windows;

    public SnapTargets(IWindowEnumerator windows)
    {
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
    }

    public IEnumerable<CapturableWindow> At(int x, int y)
    {
        var found = new List<CapturableWindow>();
        var window = _windows.WindowAt(x, y);
        if (_windows.ElementAt(x, y) is { } element) found.Add(element);
        if (window is not null)
        {
            found.AddRange(_windows.GetOwnedWindows(window.Handle).Where(p => Shown(p).Contains(x, y)));
            found.Add(window);
        }

        // A control filling its whole window adds nothing to step through.
        var seen = new HashSet<PhysicalRect>();
        return found.Where(w => !Shown(w).IsEmpty && seen.Add(Shown(w))).ToList();
    }

    /// <summary>A short plain name for the status pip: the kind of control or the window's title, and its program.</summary>
    public static string Describe(CapturableWindow target)
    {
        string? what = target.IsUiElement
            ? target.ElementType ?? "Control"
            : string.IsNullOrWhiteSpace(target.Title) ? "Window" : target.Title.Trim();
        return string.IsNullOrWhiteSpace(target.ProcessName) ? what : $"{what} — {target.ProcessName}";
    }

    private static PhysicalRect Shown(CapturableWindow w) => w.VisibleBounds.IsEmpty ? w.Bounds : w.VisibleBounds;
}
