using Avalonia;
using Zenrenor.Capture;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Views;

/// <summary>
/// Converts between screen pixels and the coordinate space the app's windows are placed in.
///
/// Until <see cref="UsePointsFor"/> is called the two spaces are the same and every conversion
/// is the identity. Afterwards a position is divided by the scale factor of the monitor it
/// belongs to.
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// Null means screen pixels and window space are the same. Nothing shown here resets it once
    /// set.
    /// </summary>
    private static IDisplayTopology? _pointsTopology;

    /// <summary>
    /// Changes the coordinate system <see cref="ToWindow(PixelPoint)"/> works in: from then on
    /// window positions are in points, converted with <paramref name="topology"/>'s monitors.
    /// </summary>
    public static void UsePointsFor(IDisplayTopology topology)
    {
        _pointsTopology = topology;
    }

    /// <summary>
    /// One unit in the window space, in <b>screen pixels</b>: the render scaling normally, and
    /// one once <see cref="UsePointsFor"/> has been called.
    /// </summary>
    public static double ScreenUnitsPerDip(double renderScaling)
    {
        // Once in points, positions have already been divided by each monitor's scale, so one
        // window unit counts as one screen unit.
        return _pointsTopology is null ? renderScaling : 1;
    }

    /// <summary>What the window layer believes <paramref name="pixels"/> works out to.</summary>
    public static PixelPoint ToWindow(this PixelPoint pixels)
    {
        var topology = _pointsTopology;
        if (topology is null)
        {
            return pixels;
        }
        // Lookup order: the monitor holding the pixel, else the nearest by logical bounds, else
        // the primary. A null primary leaves the scale at 1.
        var monitor = topology.MonitorAt(pixels.X, pixels.Y) ?? NearestInPoints(topology.Monitors, pixels)
            ?? topology.Primary;
        var scale = monitor?.ScaleFactor ?? 1;
        // A zero or negative scale would divide by zero or flip the sign, so it counts as 1.
        if (scale <= 0)
        {
            scale = 1;
        }
        // Example: pixel (3000, 1500) on a monitor at scale 1.5 becomes (2000, 1000). Rounding to
        // nearest means a round trip can land one unit off.
        return new PixelPoint(
            (int)Math.Round(pixels.X / scale),
            (int)Math.Round(pixels.Y / scale));
    }

    /// <summary>
    /// Converts a position to the window's space using the scale factor of <paramref name="on"/>,
    /// the monitor it is already known to belong to, without looking the monitor up again.
    /// </summary>
    public static PixelPoint ToWindow(PixelPoint pixels, MonitorInfo? on)
    {
        // Without a topology there are no points to convert to, and the plain overload returns the
        // input unchanged.
        if (on is null || _pointsTopology is null)
        {
            // No monitor to be relative to: the plain conversion.
            return ToWindow(pixels);
        }
        var scale = on.ScaleFactor > 0 ? on.ScaleFactor : 1;
        return new PixelPoint(
            (int)Math.Round(pixels.X / scale),
            (int)Math.Round(pixels.Y / scale));
    }

    /// <summary>The pixel position a window at <paramref name="window"/> occupies.</summary>
    public static PixelPoint FromWindow(PixelPoint window)
    {
        var topology = _pointsTopology;
        if (topology is null)
        {
            return window;
        }
        // The monitor is found from the window-space point against logical bounds, since pixel
        // bounds are in the other unit.
        var monitor = MonitorAtWindowPoint(topology.Monitors, window);
        // Example: window point (2000, 1000) on a 1.5 monitor gives pixel (3000, 1500).
        var scale = monitor is not null && monitor.ScaleFactor > 0 ? monitor.ScaleFactor : 1;
        return new PixelPoint(
            (int)Math.Round(window.X * scale),
            (int)Math.Round(window.Y * scale));
    }

    /// <summary>
    /// The monitor a window at <paramref name="window"/> (a position in the window space) is on,
    /// else the primary monitor. In points the position is matched against each monitor's
    /// logical bounds rather than its pixel bounds.
    /// </summary>
    public static MonitorInfo? MonitorOfWindow(IDisplayTopology topology, PixelPoint window)
    {
        ArgumentNullException.ThrowIfNull(topology);
        if (_pointsTopology is null)
        {
            return topology.MonitorAt(window.X, window.Y) ?? topology.Primary;
        }
        return MonitorAtWindowPoint(topology.Monitors, window) ?? topology.Primary;
    }

    /// <summary>
    /// The monitor containing <paramref name="x"/>,<paramref name="y"/>; in points, for a point
    /// outside every monitor, the nearest one rather than null.
    /// </summary>
    public static MonitorInfo? MonitorNear(IDisplayTopology topology, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(topology);
        // Without points, a position outside every monitor gives null rather than the nearest.
        return topology.MonitorAt(x, y) ?? (_pointsTopology is null ? null : NearestInPoints(topology.Monitors, new PixelPoint(x, y)));
    }

    /// <summary>
    /// The monitor whose logical bounds are nearest to a position in the window space. A point
    /// inside one scores zero.
    /// </summary>
    private static MonitorInfo? MonitorAtWindowPoint(IEnumerable<MonitorInfo> monitors, PixelPoint window)
    {
        MonitorInfo? best = null;
        var bestDistance = double.MaxValue;
        foreach (var monitor in monitors)
        {
            var scale = monitor.ScaleFactor > 0 ? monitor.ScaleFactor : 1;
            var distance = DistanceSquared(monitor.Bounds, scale, window.X, window.Y);
            // Strict less-than: on a tie the monitor enumerated first wins. No monitors gives
            // null.
            if (distance < bestDistance)
            {
                best = monitor;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>The monitor whose logical bounds contain <paramref name="pixels"/>, else the nearest.</summary>
    internal static MonitorInfo? NearestInPoints(IEnumerable<MonitorInfo> monitors, PixelPoint pixels)
    {
        MonitorInfo? best = null;
        var bestDistance = double.MaxValue;
        foreach (var monitor in monitors)
        {
            var scale = monitor.ScaleFactor > 0 ? monitor.ScaleFactor : 1;
            // The pixel is divided by each candidate's own scale, so each monitor judges the point
            // in the unit it would place it in.
            var distance = DistanceSquared(monitor.Bounds, scale, pixels.X / scale, pixels.Y / scale);
            if (distance < bestDistance)
            {
                best = monitor;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Squared distance from a point (in the bounds' own unit) to a monitor's logical bounds,
    /// zero when the point is inside. Containment is half-open like every other bounds test.
    /// </summary>
    private static double DistanceSquared(PhysicalRect bounds, double scale, double x, double y)
    {
        var left = bounds.X / scale;
        var top = bounds.Y / scale;
        var right = left + bounds.Width / scale;
        var bottom = top + bounds.Height / scale;
        // The +1 keeps containment half-open: x equal to right is one unit outside, not inside.
        // Example: bounds X 0, width 1920, scale 2 give right 960, so x 960 scores dx 1.
        var dx = x < left ? left - x : x >= right ? x - right + 1 : 0;
        var dy = y < top ? top - y : y >= bottom ? y - bottom + 1 : 0;
        return dx * dx + dy * dy;
    }
}
