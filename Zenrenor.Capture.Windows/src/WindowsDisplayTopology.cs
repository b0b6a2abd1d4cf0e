using System.Runtime.InteropServices;

using Zenrenor.Core.Geometry;

using Zenrenor.Capture.Windows.Native;

using static Zenrenor.Capture.Windows.Native.Win32;

namespace Zenrenor.Capture.Windows;

/// <summary>
/// Monitor enumeration, DPI and virtual-desktop geometry over User32.
///
/// <para>
/// Every coordinate is <see cref="CoordinateSpace.Physical"/> — the whole
/// pipeline this feeds is physical.
/// </para>
/// </summary>
public sealed class WindowsDisplayTopology : IDisplayTopology
{
    private readonly object _gate = new();

    private List<MonitorInfo> _monitors = [];
    private PhysicalRect _virtualDesktop;

    /// <summary>
    /// Enumerates on construction: consumers read these on the first frame,
    /// and reading before the first <c>WM_DISPLAYCHANGE</c> would otherwise
    /// report no monitors at all, which is exactly wrong at startup.
    /// </summary>
    public WindowsDisplayTopology() => Refresh();

    /// <inheritdoc />
    public IReadOnlyList<MonitorInfo> Monitors
    {
        get
        {
            lock (_gate)
            {
                // The list is replaced, never mutated, so handing out the reference outside the
                // lock is consistent for readers.
                return _monitors;
            }
        }
    }

    /// <inheritdoc />
    public PhysicalRect VirtualDesktop
    {
        get
        {
            lock (_gate)
            {
                return _virtualDesktop;
            }
        }
    }

    /// <inheritdoc />
    public MonitorInfo Primary =>
        Monitors.FirstOrDefault(m => m.IsPrimary) ?? Monitors.FirstOrDefault()!;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public MonitorInfo MonitorAt(int x, int y)
    {
        var monitors = Monitors;

        foreach (var monitor in monitors)
        {
            if (monitor.Bounds.Contains(x, y))
            {
                return monitor;
            }
        }

        // Outside every monitor — possible where monitors of different sizes
        // or offsets leave gaps in the virtual desktop. Fall back to the
        // nearest monitor rather than the primary one.
        MonitorInfo? nearest = null;
        long nearestDistanceSquared = long.MaxValue;

        foreach (var monitor in monitors)
        {
            // Distance to the nearest edge on each axis, zero when inside that span; Right and
            // Bottom are exclusive, hence the minus one.
            var dx = Math.Max(0, Math.Max(monitor.Bounds.Left - x, x - (monitor.Bounds.Right - 1)));
            var dy = Math.Max(0, Math.Max(monitor.Bounds.Top - y, y - (monitor.Bounds.Bottom - 1)));
            // Squared in Int64 so large coordinate gaps cannot overflow.
            var distanceSquared = ((long)dx * dx) + ((long)dy * dy);

            if (distanceSquared < nearestDistanceSquared)
            {
                nearestDistanceSquared = distanceSquared;
                nearest = monitor;
            }
        }

        // Null only when the monitor list is empty.
        return nearest!;
    }

    /// <inheritdoc />
    public void Refresh()
    {
        var found = new List<MonitorInfo>();

        EnumDisplayMonitors(
            nint.Zero,
            nint.Zero,
            (nint hMonitor, nint hdc, ref Rect rect, nint data) =>
            {
                var info = new MonitorInfoEx
                {
                    Size = Marshal.SizeOf<MonitorInfoEx>(),
                    DeviceName = string.Empty,
                };

                if (!GetMonitorInfoW(hMonitor, ref info))
                {
                    return true; // skip the one monitor, enumerate the rest
                }

                // MDT_EFFECTIVE_DPI gives each monitor its own DPI; fall back
                // to 96 when the query fails.
                var dpi = 96U;
                if (GetDpiForMonitor(hMonitor, MdtEffectiveDpi, out var x, out _) == 0 && x > 0)
                {
                    dpi = x;
                }

                found.Add(new MonitorInfo
                {
                    Id = $"{info.DeviceName}|{info.Monitor.Left},{info.Monitor.Top}",
                    DeviceName = info.DeviceName,
                    Bounds = ToRect(info.Monitor),
                    WorkArea = ToRect(info.WorkArea),
                    Dpi = (int)dpi,
                    IsPrimary = (info.Flags & MonitorinfofPrimary) != 0,
                });

                return true;
            },
            nint.Zero);

        // Virtual-screen metrics give the bounding rectangle of all monitors, whose origin can be
        // negative.
        var desktop = new PhysicalRect(
            GetSystemMetrics(SmXvirtualscreen),
            GetSystemMetrics(SmYvirtualscreen),
            GetSystemMetrics(SmCxvirtualscreen),
            GetSystemMetrics(SmCyvirtualscreen));

        bool changed;

        lock (_gate)
        {
            // Compares element by element, so the event fires only when the monitor set, order or
            // desktop actually differs.
            changed = !found.SequenceEqual(_monitors) || desktop != _virtualDesktop;

            _monitors = found;
            _virtualDesktop = desktop;
        }

        // The event is raised outside the lock so handlers can read Monitors without deadlocking.
        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private static PhysicalRect ToRect(Rect r) => new(r.Left, r.Top, r.Width, r.Height);
}
