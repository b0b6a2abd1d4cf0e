/*
 * Maps each scroll direction to its axis and to its bit in a ScrollEdges set, so that a set of
 * edges can be tested for one direction.
 */
namespace Zenrenor.Core.Captures;

/// <summary>
/// The direction a scrolling capture moves in.
/// </summary>
public enum ScrollEdge
{
    Down,
    Up,
    Left,
    Right
}

public static class ScrollEdgeExtensions
{
    public static ScrollAxis Axis(this ScrollEdge edge) => edge is ScrollEdge.Left or ScrollEdge.Right ? ScrollAxis.Horizontal : ScrollAxis.Vertical;

    public static ScrollEdges AsFlag(this ScrollEdge edge) => edge switch {
        ScrollEdge.Up => ScrollEdges.Up,
        ScrollEdge.Down => ScrollEdges.Down,
        ScrollEdge.Left => ScrollEdges.Left,
        _ => ScrollEdges.Right
    };

    /// <summary>
    /// Any shared bit counts as a match, so an empty set never includes an edge.
    /// </summary>
    public static bool Includes(this ScrollEdges edges, ScrollEdge edge) => (edges & edge.AsFlag()) != 0;
}
