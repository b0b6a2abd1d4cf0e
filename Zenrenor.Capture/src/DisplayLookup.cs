using System;
using System.Linq;

namespace Zenrenor.Capture;

/// <summary>Resolves monitors from <see cref="IDisplayTopology"/> for region and window capture.</summary>
public static class DisplayLookup
{
    public static MonitorInfo? ById(IDisplayTopology topology, string? id)
    {
        ArgumentNullException.ThrowIfNull(topology);
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // Ordinal comparison, so ids differing only in case do not match.
        return topology.Monitors.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Resolves a monitor: exact <see cref="MonitorInfo.Id"/> when present, else the display containing <paramref name="x"/>,<paramref name="y"/>,
    /// else primary, else the first in <see cref="IDisplayTopology.Monitors"/>.
    /// </summary>
    public static MonitorInfo? Resolve(IDisplayTopology topology, string? id, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(topology);
        var list = topology.Monitors;
        if (!string.IsNullOrEmpty(id))
        {
            var byId = list.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.Ordinal));
            if (byId is not null)
            {
                return byId;
            }
        }

        // Reached when id is null, empty, or matches no monitor; a stale id falls back to the
        // point rather than failing.
        var atPoint = topology.MonitorAt(x, y);
        // With no monitors at all every step is null, so callers must handle a null result.
        return atPoint ?? list.FirstOrDefault(m => m.IsPrimary) ?? list.FirstOrDefault();
    }

    /// <summary>
    /// Returns the single <see cref="MonitorInfo.Id"/> whose <see cref="MonitorInfo.Bounds"/> match <paramref name="surface"/>,
    /// or <c>null</c> when there is no unique match.
    /// </summary>
    public static string? IdOfSurface(IDisplayTopology topology, Core.Geometry.PhysicalRect surface)
    {
        ArgumentNullException.ThrowIfNull(topology);
        // Take(2) is enough to tell a unique match from several: enumeration stops at the second
        // hit, and two monitors with equal bounds (mirrored displays) yield null.
        var bounds = topology.Monitors.Where(m => m.Bounds == surface).Take(2).ToList();
        return bounds.Count == 1 ? bounds[0].Id : null;
    }
}
