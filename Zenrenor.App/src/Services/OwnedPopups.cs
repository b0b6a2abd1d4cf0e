using Zenrenor.Capture;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Services;

/// <summary>
/// Window capture that includes what the window stacks on top of itself
/// (.26 ticket): a capture of a window's region has to include its owned
/// popups — that is the whole difference between a window and a picture of
/// a window.
/// </summary>
public static class OwnedPopups
{
    /// <summary>
    /// The bounding box the capture crops to: the target window plus every
    /// owned window whose rectangle overlaps or touches the target's.
    /// </summary>
    /// <returns>
    /// The union rectangle, and how many owned windows were inside it. A
    /// count of ZERO is the common case and degenerates to the target
    /// alone — the union of one rect is that rect.
    /// </returns>
    public static (PhysicalRect Bounds, int OwnedCount) UnionBounds(
        CapturableWindow target, IEnumerable<CapturableWindow> owned, bool includeShadow)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(owned);

        var first = BoundsOf(target, includeShadow);
        var union = first;
        int count = 0;

        // Inflate the target by one device pixel, so a popup whose rect only
        // touches the target's edge still counts.
        var grown = first.Inflate(1);
        // Owned windows are tested against the grown rect, but the union is built from the
        // unenlarged target, so the one-pixel margin never enters the result.
        foreach (var window in owned)
        {
            // Defensive: the target listed among its own windows would union
            // into itself.
            if (window.Handle == target.Handle) continue;
            // For owned windows the visible rect is used whatever includeShadow says. Bounds is
            // only a fallback when no visible rect is reported.
            var rect = window.VisibleBounds.IsEmpty ? window.Bounds : window.VisibleBounds;
            if (rect.IsEmpty) continue;
            // A window that neither overlaps nor touches the target is left out and not counted,
            // even though the target owns it.
            if (grown.Intersect(rect).IsEmpty) continue;
            union = union.Union(rect);
            count++;
        }
        return (union, count);
    }

    /// <summary>Shared bounds selection, extracted so the single-window path
    /// and the union path cannot drift (the shadow margin is decided in one
    /// place only).</summary>
    public static PhysicalRect BoundsOf(CapturableWindow window, bool includeShadow)
        => includeShadow || window.VisibleBounds.IsEmpty ? window.Bounds : window.VisibleBounds;

    /// <summary>Whether every sampled pixel of the image is black.</summary>
    /// <param name="bitmap">The captured image.</param>
    public static bool IsEntirelyBlack(SkiaSharp.SKBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // A grid of about 64x64 samples rather than every pixel; plenty for "black".
        int xStep = Math.Max(1, bitmap.Width / 64), yStep = Math.Max(1, bitmap.Height / 64);
        for (int y = 0; y < bitmap.Height; y += yStep)
        for (int x = 0; x < bitmap.Width; x += xStep)
        {
            var px = bitmap.GetPixel(x, y);
            if (px.Red != 0 || px.Green != 0 || px.Blue != 0) return false;
        }
        return true;
    }
}
