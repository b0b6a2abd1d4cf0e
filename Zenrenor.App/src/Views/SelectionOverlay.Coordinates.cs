using Avalonia;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Views;

// The control works in logical units over its own screen; regions are reported in physical
// desktop pixels: offset by the surface's origin and multiplied by its scale.
public sealed partial class SelectionOverlay
{
    /// <summary>True while a drag is in progress on this surface.</summary>
    public bool IsDragging => _dragStart is not null;

    /// <summary>True while this surface holds a finished or growing selection.</summary>
    public bool HasSelection => _hasSelection;

    private (int X, int Y) ToPhysicalPoint(Point point) =>
        (_desktop.X + (int)Math.Round(point.X * _scale), _desktop.Y + (int)Math.Round(point.Y * _scale));

    private PhysicalRect ToPhysical(Point a, Point b)
    {
        var (ax, ay) = ToPhysicalPoint(a);
        var (bx, by) = ToPhysicalPoint(b);
        return new PhysicalRect(Math.Min(ax, bx), Math.Min(ay, by), Math.Abs(bx - ax), Math.Abs(by - ay));
    }

    private Rect ToControlRect(PhysicalRect rect) =>
        new((rect.X - _desktop.X) / _scale, (rect.Y - _desktop.Y) / _scale, rect.Width / _scale, rect.Height / _scale);
}
