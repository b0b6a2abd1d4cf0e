/*
 * Places round arrow buttons around a selection rectangle, one for each scroll edge flagged in the
 * ScrollEdges value, keeping each inside the screen and away from arrows already placed. Layout
 * visits the edges in the fixed order Down, Right, Up, Left and passes the growing list to Place,
 * so earlier edges get first choice of position. Place tries spots outside the selection, then
 * inside it, sliding along the edge, and falls back to a clamped outside spot when none fits.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenrenor.Core.Captures;

namespace Zenrenor.App.Views;

public static class ScrollEdgeArrowLayout
{
    public const double Diameter = 36;
    public const double Gap = 6;
    public const double ScreenMargin = 4;
    private const double Radius = Diameter / 2;
    private const double SlideStep = 18;
    private const int MaximumSlides = 24;

    public static IReadOnlyList<ScrollEdgeArrow> Layout(
        Rect selection,
        Rect screen,
        ScrollEdges edges)
    {
        if (edges == ScrollEdges.None)
        {
            return Array.Empty<ScrollEdgeArrow>();
        }

        var arrows = new List<ScrollEdgeArrow>(capacity: 4);
        foreach (var edge in new[] { ScrollEdge.Down, ScrollEdge.Right, ScrollEdge.Up, ScrollEdge.Left })
        {
            if (!edges.Includes(edge))
            {
                continue;
            }

            arrows.Add(Place(edge, selection, screen, arrows));
        }

        return arrows;
    }

    private static ScrollEdgeArrow Place(
        ScrollEdge edge,
        Rect selection,
        Rect screen,
        List<ScrollEdgeArrow> placed)
    {
        // Half the selection's shorter side: for a 20x100 selection, offset is 10 and minimum is
        // max(6, 6 + 18 - 10) = 14, while any selection at least 24 units across on both sides
        // gets the plain 6.
        var offset = Math.Min(selection.Width, selection.Height) / 2;
        var minimum = Math.Max(Gap, Gap + Radius - offset);

        // All outside positions, at every slide, are tried before any inside position.
        foreach (var outward in new[] { true, false })
        {
            for (var slide = 0; slide <= MaximumSlides; slide++)
            {
                // Slide 0 tries the centred spot once; each later step tries +k*18 then -k*18,
                // reaching 432 units either way.
                foreach (var slideOffset in slide == 0
                    ? new[] { 0.0 }
                    : new[] { slide * SlideStep, -slide * SlideStep })
                {
                    var candidate = Candidate(
                        edge,
                        selection,
                        minimum,
                        outward,
                        slideOffset);

                    // Any failing candidate moves on to the next; the first that passes both
                    // checks is returned.
                    if (!FitsOnScreen(candidate, screen)
                        || placed.Any(other => Overlaps(other.Bounds, candidate)))
                    {
                        continue;
                    }

                    return new ScrollEdgeArrow(edge, candidate);
                }
            }
        }

        // This fallback ignores overlap with other arrows and only guarantees the button stays on
        // screen.
        return new ScrollEdgeArrow(
            edge,
            ClampToScreen(Candidate(edge, selection, minimum, outward: true, 0), screen));
    }

    private static Rect Candidate(
        ScrollEdge edge,
        Rect selection,
        double offset,
        bool outward,
        double slide)
    {
        // Adding the radius puts the circle's near rim exactly offset away from the selection
        // edge; inward placements flip the sign.
        var edgeOffset = offset + Radius;
        var centre = edge switch
        {
            ScrollEdge.Up => new Point(
                selection.Center.X + slide,
                selection.Top + (outward ? -edgeOffset : edgeOffset)),
            ScrollEdge.Down => new Point(
                selection.Center.X + slide,
                selection.Bottom + (outward ? edgeOffset : -edgeOffset)),
            ScrollEdge.Left => new Point(
                selection.Left + (outward ? -edgeOffset : edgeOffset),
                selection.Center.Y + slide),
            _ => new Point(
                selection.Right + (outward ? edgeOffset : -edgeOffset),
                selection.Center.Y + slide)
        };

        return new Rect(
            centre.X - Radius,
            centre.Y - Radius,
            Diameter,
            Diameter);
    }

    private static bool FitsOnScreen(Rect pill, Rect screen)
    {
        return pill.Left >= screen.Left + ScreenMargin
            && pill.Top >= screen.Top + ScreenMargin
            && pill.Right <= screen.Right - ScreenMargin
            && pill.Bottom <= screen.Bottom - ScreenMargin;
    }

    private static bool Overlaps(Rect a, Rect b)
    {
        var dx = a.Center.X - b.Center.X;
        var dy = a.Center.Y - b.Center.Y;
        // Centres closer than 42 units count as overlapping, which keeps at least 6 units between
        // two circles.
        return Math.Sqrt((dx * dx) + (dy * dy)) < Diameter + 6;
    }

    private static Rect ClampToScreen(Rect pill, Rect screen)
    {
        // Math.Max keeps the upper bound at or above the lower one, so Math.Clamp does not throw
        // on a screen narrower than the pill plus margins; the pill then sits at the left margin.
        var x = Math.Clamp(
            pill.X,
            screen.Left + ScreenMargin,
            Math.Max(
                screen.Left + ScreenMargin,
                screen.Right - ScreenMargin - pill.Width));
        var y = Math.Clamp(
            pill.Y,
            screen.Top + ScreenMargin,
            Math.Max(
                screen.Top + ScreenMargin,
                screen.Bottom - ScreenMargin - pill.Height));
        return new Rect(x, y, pill.Width, pill.Height);
    }
}
