using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Services;

/// <summary>
/// Region and anchor for scrolling capture.
/// </summary>
public sealed record ScrollingCaptureRequest(
    PhysicalRect Region,
    int AnchorX,
    int AnchorY,
    ScrollAxis Direction = ScrollAxis.Vertical)
{
    /// <summary>Anchor defaults to the region's centre.</summary>
    public static ScrollingCaptureRequest ForRegion(PhysicalRect region, ScrollAxis direction = ScrollAxis.Vertical)
        => new(region, region.X + region.Width / 2, region.Y + region.Height / 2, direction);
}
