/*
 * Builds and paints the decorative edges of a shot in two passes: BuildOutline returns a closed
 * path that runs clockwise around the rectangle, with selected sides replaced by wave, sawtooth or
 * jittered points, while DrawOverlay paints the fade, bevel or curl styles onto a canvas after the
 * shot itself. The two split the styles between them. The overlay styles get a plain rectangle
 * from BuildOutline, and DrawOverlay draws nothing for the cut styles. Both raise depth to at
 * least one pixel before using it.
 */
using System;
using SkiaSharp;

namespace Zenrenor.Core.Rendering;

/// <summary>
/// Geometry for the edge styles an editor offers: cut outlines (wave,
/// sawtooth, torn) and edges painted over the shot (fade, bevel, curled page).
/// </summary>
public static class EdgeShapes
{
    public static SKPath BuildOutline(SKRect bounds, EdgeStyle style, EdgeSides sides, float depth)
    {
        var path = new SKPath();
        if (style is EdgeStyle.None or EdgeStyle.Faded or EdgeStyle.Bevel or EdgeStyle.CurledPage)
        {
            // These are painted over the shot separately; the outline itself
            // stays a plain rectangle.
            path.AddRect(bounds);
            return path;
        }

        var amplitude = Math.Max(1f, depth);
        // The seed comes only from size and style, so the same bounds and style give the same
        // jagged outline on every call. For example, a 200 by 100 shot gives 6200 + 1700 plus
        // seven times the style's value. One Random is shared by the four sides in turn, so the
        // order of the calls below decides which numbers each side draws.
        var random = new Random((int)((bounds.Width * 31f) + (bounds.Height * 17f) + ((int)style * 7)));

        // Sides go clockwise: top, right, bottom, left. Each side ends where the next one starts,
        // so only the first needs a MoveTo, and Close joins the left side back to the top-left
        // corner.
        AddEdge(path, bounds, EdgeSides.Top, sides, style, amplitude, random, first: true);
        AddEdge(path, bounds, EdgeSides.Right, sides, style, amplitude, random, first: false);
        AddEdge(path, bounds, EdgeSides.Bottom, sides, style, amplitude, random, first: false);
        AddEdge(path, bounds, EdgeSides.Left, sides, style, amplitude, random, first: false);
        path.Close();
        return path;
    }

    private static void AddEdge(SKPath path, SKRect bounds, EdgeSides side, EdgeSides enabled, EdgeStyle style, float amplitude, Random random, bool first)
    {
        var (start, end) = side switch
        {
            EdgeSides.Top => (new SKPoint(bounds.Left, bounds.Top), new SKPoint(bounds.Right, bounds.Top)),
            EdgeSides.Right => (new SKPoint(bounds.Right, bounds.Top), new SKPoint(bounds.Right, bounds.Bottom)),
            EdgeSides.Bottom => (new SKPoint(bounds.Right, bounds.Bottom), new SKPoint(bounds.Left, bounds.Bottom)),
            _ => (new SKPoint(bounds.Left, bounds.Bottom), new SKPoint(bounds.Left, bounds.Top))
        };

        if (first)
        {
            path.MoveTo(start);
        }

        if (!enabled.HasFlag(side))
        {
            // This side was not selected: it stays a straight edge.
            path.LineTo(end);
            return;
        }

        // A unit vector pointing into the rectangle in y-down coordinates. Every wobble below is
        // zero or positive, so each displaced point moves inward by up to the amplitude and never
        // out past its own side.
        var outward = side switch
        {
            EdgeSides.Top => new SKPoint(0, 1),
            EdgeSides.Right => new SKPoint(-1, 0),
            EdgeSides.Bottom => new SKPoint(0, -1),
            _ => new SKPoint(1, 0)
        };

        var length = MathF.Sqrt(((end.X - start.X) * (end.X - start.X)) + ((end.Y - start.Y) * (end.Y - start.Y)));
        var spacing = style == EdgeStyle.Wave ? 22f : 9f;
        // A side gets at least six points. For example, a 200-pixel side gives 9 points as a wave
        // or 22 as a sawtooth, and a 30-pixel side gives 6 either way.
        var steps = Math.Max(6, (int)(length / spacing));
        // Counting starts at 1 because the point at ratio 0 is already on the path. The final
        // point at ratio 1 is displaced too, so corners shift as well: a wave ends at sin(4π) = 0,
        // which is half the amplitude inward.
        for (var step = 1; step <= steps; step++)
        {
            var ratio = step / (float)steps;
            // A wave makes two full sine cycles per side whatever its length, scaled into 0 to
            // amplitude. A sawtooth puts odd steps at the amplitude and even steps at zero. Any
            // other style takes a random offset from zero up to, but not including, the amplitude.
            var wobble = style switch
            {
                EdgeStyle.Wave => (MathF.Sin(ratio * MathF.PI * 4f) * 0.5f + 0.5f) * amplitude,
                EdgeStyle.Sawtooth => (step % 2 == 0 ? 0f : amplitude),
                _ => (float)random.NextDouble() * amplitude

            };
            path.LineTo(
                start.X + ((end.X - start.X) * ratio) + (outward.X * wobble),
                start.Y + ((end.Y - start.Y) * ratio) + (outward.Y * wobble));
        }
    }

    /// <summary>
    /// Drawn after the shot itself. `background` is the colour behind the shot;
    /// when it is fully transparent, a faded edge clears the shot's own pixels
    /// instead of painting the background over them.
    /// </summary>
    public static void DrawOverlay(SKCanvas canvas, SKRect bounds, EdgeStyle style, EdgeSides sides, float depth, SKColor background)
    {
        var amplitude = Math.Max(1f, depth);
        // Any style other than these three falls through and draws nothing.
        switch (style)
        {
            case EdgeStyle.Faded:
                DrawFade(canvas, bounds, sides, amplitude, background);
                break;
            case EdgeStyle.Bevel:
                DrawBevel(canvas, bounds, amplitude);
                break;
            case EdgeStyle.CurledPage:
                DrawCurl(canvas, bounds, amplitude, background);
                break;
        }
    }

    private static void DrawFade(SKCanvas canvas, SKRect bounds, EdgeSides sides, float depth, SKColor background)
    {
        var fadeToNothing = background.Alpha == 0;

        // The gradient runs from the edge to depth pixels inward, and only the given strip is
        // drawn, so pixels further in are untouched. DstIn keeps the shot's colour but multiplies
        // its alpha from zero at the edge up to full at depth. SrcOver instead paints the
        // background fully at the edge, fading to nothing at depth.
        void Fade(SKPoint from, SKPoint to, SKRect area)
        {
            // On a transparent background the shot's own pixels are faded out
            // towards the edge; otherwise the background colour is painted over
            // the edge, fading away inwards.
            var paint = new SKPaint
            {
                IsAntialias = false,
                BlendMode = fadeToNothing ? SKBlendMode.DstIn : SKBlendMode.SrcOver,
                Shader = SKShader.CreateLinearGradient(
                    from,
                    to,
                    fadeToNothing
                        ? [SKColors.Black.WithAlpha(0), SKColors.Black]
                        : [background, background.WithAlpha(0)],
                    [0, 1],
                    SKShaderTileMode.Clamp)
            };
            // Each strip gets its own paint, released as soon as that strip is drawn.
            try
            {
                canvas.DrawRect(area, paint);
            }
            finally
            {
                paint?.Dispose();
            }
        }

        // Top and bottom gradients use x = 0 because only the direction from start to end point
        // sets the gradient. Where two selected sides meet, their strips overlap in a depth-sized
        // corner square that receives both fades. On a transparent background, a pixel halfway
        // into both strips keeps about a quarter of its alpha.
        if (sides.HasFlag(EdgeSides.Top))
        {
            Fade(
                new SKPoint(0, bounds.Top),
                new SKPoint(0, bounds.Top + depth),
                new SKRect(bounds.Left, bounds.Top, bounds.Right, bounds.Top + depth));
        }
        if (sides.HasFlag(EdgeSides.Bottom))
        {
            Fade(
                new SKPoint(0, bounds.Bottom),
                new SKPoint(0, bounds.Bottom - depth),
                new SKRect(bounds.Left, bounds.Bottom - depth, bounds.Right, bounds.Bottom));
        }
        if (sides.HasFlag(EdgeSides.Left))
        {
            Fade(
                new SKPoint(bounds.Left, 0),
                new SKPoint(bounds.Left + depth, 0),
                new SKRect(bounds.Left, bounds.Top, bounds.Left + depth, bounds.Bottom));
        }
        if (sides.HasFlag(EdgeSides.Right))
        {
            Fade(
                new SKPoint(bounds.Right, 0),
                new SKPoint(bounds.Right - depth, 0),
                new SKRect(bounds.Right - depth, bounds.Top, bounds.Right, bounds.Bottom));
        }
    }

    /// <summary>
    /// Draws four trapezoids forming a band depth pixels wide around the edge. They meet along
    /// diagonals running in from each corner, so they do not overlap. Their colours have alpha 110,
    /// which lightens or darkens the shot rather than covering it.
    /// </summary>
    private static void DrawBevel(SKCanvas canvas, SKRect bounds, float depth)
    {
        using var light = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = new SKColor(255, 255, 255, 110)
        };
        using var shade = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = new SKColor(0, 0, 0, 110)
        };

        // Top and left catch the light, bottom and right fall into shade.
        using var top = new SKPath();
        top.MoveTo(bounds.Left, bounds.Top);
        top.LineTo(bounds.Right, bounds.Top);
        top.LineTo(bounds.Right - depth, bounds.Top + depth);
        top.LineTo(bounds.Left + depth, bounds.Top + depth);
        top.Close();
        canvas.DrawPath(top, light);

        using var left = new SKPath();
        left.MoveTo(bounds.Left, bounds.Top);
        left.LineTo(bounds.Left + depth, bounds.Top + depth);
        left.LineTo(bounds.Left + depth, bounds.Bottom - depth);
        left.LineTo(bounds.Left, bounds.Bottom);
        left.Close();
        canvas.DrawPath(left, light);

        using var bottom = new SKPath();
        bottom.MoveTo(bounds.Left, bounds.Bottom);
        bottom.LineTo(bounds.Left + depth, bounds.Bottom - depth);
        bottom.LineTo(bounds.Right - depth, bounds.Bottom - depth);
        bottom.LineTo(bounds.Right, bounds.Bottom);
        bottom.Close();
        canvas.DrawPath(bottom, shade);

        using var right = new SKPath();
        right.MoveTo(bounds.Right, bounds.Top);
        right.LineTo(bounds.Right, bounds.Bottom);
        right.LineTo(bounds.Right - depth, bounds.Bottom - depth);
        right.LineTo(bounds.Right - depth, bounds.Top + depth);
        right.Close();
        canvas.DrawPath(right, shade);
    }

    private static void DrawCurl(SKCanvas canvas, SKRect bounds, float depth, SKColor background)
    {
        // The flap is at least 24 pixels or three times the depth, then capped at half the shorter
        // side. A depth of 5 gives 24. On a 40 by 30 shot that is capped to 15.
        var size = Math.Max(depth * 3f, 24f);
        size = Math.Min(size, Math.Min(bounds.Width, bounds.Height) / 2f);

        // The corner the page curls away from shows the background.
        using var corner = new SKPath();
        // A right triangle with legs of length size in the bottom-right corner, filled with the
        // background colour.
        corner.MoveTo(bounds.Right, bounds.Bottom - size);
        corner.LineTo(bounds.Right, bounds.Bottom);
        corner.LineTo(bounds.Right - size, bounds.Bottom);
        corner.Close();
        using var cornerPaint = new SKPaint
        {
            Color = background,
            IsAntialias = true
        };
        canvas.DrawPath(corner, cornerPaint);

        // The control point sits 0.35 of size in from the corner, nearer than the diagonal's
        // midpoint at 0.5. The curve therefore bows toward the corner, leaving a sliver of the
        // background triangle visible between the diagonal and the flap.
        using var curl = new SKPath();
        curl.MoveTo(bounds.Right, bounds.Bottom - size);
        curl.QuadTo(bounds.Right - (size * 0.35f), bounds.Bottom - (size * 0.35f), bounds.Right - size, bounds.Bottom);
        curl.LineTo(bounds.Right, bounds.Bottom);
        curl.Close();

        // The shading runs from darker at the flap's bottom tip to lighter at its tip on the right
        // edge. The null positions spread the two colours evenly.
        using var curlPaint = new SKPaint
        {
            IsAntialias = true,
            Shader = SKShader.CreateLinearGradient(
                new SKPoint(bounds.Right - size, bounds.Bottom),
                new SKPoint(bounds.Right, bounds.Bottom - size),
                new[] { new SKColor(216, 216, 216), new SKColor(246, 246, 246) },
                null,
                SKShaderTileMode.Clamp)
        };
        canvas.DrawPath(curl, curlPaint);

        using var outline = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            Color = new SKColor(0, 0, 0, 60)
        };
        // The thin translucent stroke follows the whole flap path, including its two straight
        // sides along the shot's bottom and right edges.
        canvas.DrawPath(curl, outline);
    }
}
