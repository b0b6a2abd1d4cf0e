using System;
using SkiaSharp;
using Zenrenor.Core.Documents;

namespace Zenrenor.Core.Rendering;

/// <summary>
/// The surface a finished shot is drawn onto.
///
/// A shot normally paints inside its own rectangle. An annotation may extend
/// past the edge and wants a place to land; this is the one place that decides
/// how much extra room that is.
/// </summary>
public readonly record struct CanvasLayout
{
    /// <summary>
    /// Deliberately not a crop: the image keeps its full size, with room added at
    /// the side the annotation passes out of, up to this many pixels per side.
    /// </summary>
    /// <remarks>
    /// The cap keeps a corrupted or hostile document with wildly large
    /// annotation bounds from asking for an enormous surface.
    /// </remarks>
    public const int MaxGrowthPerSide = 4000;

    public required SKRectI Bounds { get; init; }

    /// <summary>
    /// Whether the surface is larger than the shot itself. When it is not, a
    /// renderer can draw exactly as it always has.
    /// </summary>
    public required bool IsExpanded { get; init; }

    /// <summary>
    /// Clamped to 1 so an empty document still yields a surface that can be allocated.
    /// </summary>
    public int Width => Math.Max(1, Bounds.Width);

    public int Height => Math.Max(1, Bounds.Height);

    /// Where <c>(0,0)</c> of the shot lands on the surface.
    public float OriginX => -Bounds.Left;

    public float OriginY => -Bounds.Top;

    public static CanvasLayout For(CaptureDocument document, bool includeEffects = true, bool expandForAnnotations = true)
    {
        ArgumentNullException.ThrowIfNull(document);

        var halo = includeEffects ? document.Effects.TotalPadding() : SKRectI.Empty;
        // Effect padding grows the rectangle outward from the shot, so with 10px padding on every
        // side a 100x50 shot gives (-10,-10,110,60).
        var original = new SKRectI(-halo.Left, -halo.Top, document.Width + halo.Right, document.Height + halo.Bottom);

        // `expandForAnnotations` is the caller's way of saying whether the
        // canvas may grow to take in annotations that pass the edge.
        if (!expandForAnnotations)
        {
            return new CanvasLayout { Bounds = original, IsExpanded = false };
        }

        var left = original.Left;
        var top = original.Top;
        var right = original.Right;
        var bottom = original.Bottom;

        foreach (var annotation in document.Annotations)
        {
            if (!annotation.ExpandsCanvas)
            {
                continue;
            }

            var bounds = annotation.VisibleCanvasBounds;
            // Skips only when both sides are empty; a zero-width line with height still widens the
            // canvas.
            if (bounds.Width <= 0f && bounds.Height <= 0f)
            {
                continue;
            }

            // Floor and Ceiling widen to whole pixels, so bounds of 3.2..7.6 become 3..8 and no
            // partly covered pixel is cut off.
            left = Math.Min(left, (int)MathF.Floor(bounds.Left));
            top = Math.Min(top, (int)MathF.Floor(bounds.Top));
            right = Math.Max(right, (int)MathF.Ceiling(bounds.Right));
            bottom = Math.Max(bottom, (int)MathF.Ceiling(bounds.Bottom));
        }

        // Clamps each side on its own: an annotation reaching x = -10000 with no padding stops at
        // -4000 while the other sides stay as computed.
        var expanded = new SKRectI(
            Math.Max(left, original.Left - MaxGrowthPerSide),
            Math.Max(top, original.Top - MaxGrowthPerSide),
            Math.Min(right, original.Right + MaxGrowthPerSide),
            Math.Min(bottom, original.Bottom + MaxGrowthPerSide));

        // False whenever no annotation reached past the padded shot, so callers can keep the
        // unexpanded path.
        return new CanvasLayout { Bounds = expanded, IsExpanded = expanded != original };
    }
}
