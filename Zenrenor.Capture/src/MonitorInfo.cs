using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture;

/// <summary>One display, in physical pixels of the virtual desktop.</summary>
public sealed record MonitorInfo
{
    /// <summary>Stable for as long as the layout does not change; capture calls pick a display by it.</summary>
    public string Id { get; init; } = string.Empty;

    public string DeviceName { get; init; } = string.Empty;

    public PhysicalRect Bounds { get; init; }

    /// <summary>The bounds less the taskbar, dock and menu bar.</summary>
    public PhysicalRect WorkArea { get; init; }

    public int Dpi { get; init; } = 96;

    public bool IsPrimary { get; init; }

    /// <summary>Physical pixels per logical unit, relative to the 96-DPI baseline.</summary>
    public double ScaleFactor => Dpi / 96d;
}
