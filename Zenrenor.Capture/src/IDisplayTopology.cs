/*
 * Describes the attached monitors and the virtual desktop they span, with a point lookup that may
 * find no monitor.
 */
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture;

public interface IDisplayTopology
{
    IReadOnlyList<MonitorInfo> Monitors { get; }
    PhysicalRect VirtualDesktop { get; }

    MonitorInfo? MonitorAt(int x, int y);
    MonitorInfo Primary { get; }

    event EventHandler? Changed;

    void Refresh();
}
