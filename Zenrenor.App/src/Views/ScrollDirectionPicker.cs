using Avalonia;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Views;

/// <summary>
/// What a direction prompt returned: an edge and the region it applies to, or
/// an explanation, or nothing.
/// </summary>
/// <remarks>
/// As with <see cref="RegionSelection"/>, "cancelled" and "failed" are distinct.
/// </remarks>
public sealed record ScrollDirectionSelection(PhysicalRect? Region, ScrollEdge? Edge, string? FailureMessage = null)
{
    /// <summary>True when there is neither a region nor a failure message.</summary>
    public bool UserCancelled => Region is null && FailureMessage is null;
}

/// <summary>One edge's glyph and where it sits inside the prompt window.</summary>
public readonly record struct ScrollEdgeArrow(ScrollEdge Edge, Rect Bounds)
{
    /// <summary>
    /// True when <paramref name="point"/> lies within the circle centred on
    /// <see cref="Bounds"/> whose diameter is its width.
    /// </summary>
    public bool Contains(Point point)
    {
        // Uses only the width, so a non-square Bounds is hit-tested as a circle, not an ellipse.
        var radius = Bounds.Width / 2;
        var centre = Bounds.Center;
        var dx = point.X - centre.X;
        var dy = point.Y - centre.Y;
        // Compares squared distances, avoiding a square root; a point exactly on the rim counts as
        // inside.
        return dx * dx + dy * dy <= radius * radius;
    }

    public Point Centre => Bounds.Center;
}
