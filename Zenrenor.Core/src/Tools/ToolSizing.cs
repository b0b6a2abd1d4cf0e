namespace Zenrenor.Core.Tools;

/// <summary>
/// Sizing tools by the image and the current view zoom.
/// </summary>
public static class ToolSizing
{
    /// <summary>The short image edge that gives a scale of one when no view is known.</summary>
    public const float ReferenceShortSide = 900f;

    /// <summary>How far either way of the reference the short-edge bounds reach once a view is known.</summary>
    const float ShortSideBound = 4f;

    /// <summary>The smallest scale handed back.</summary>
    public const float MinimumScale = 0.5f;

    /// <summary>The largest scale handed back when no view is known.</summary>
    public const float NoViewMaximumScale = 3f;

    /// <summary>
    /// The widest stroke the width sliders offer, in screen points, converted to image pixels by <see cref="ImagePixels"/>.
    /// </summary>
    public const float StrokeWidthMaximumOnScreen = 60f;

    /// <summary>
    /// A multiplier for image-pixel sizes (text, tails, blur cells…).
    /// </summary>
    /// <param name="viewZoom">
    /// Screen points per image point. At or below zero, or not a finite number, the scale comes from the short edge alone, clamped to 0.5–3.
    /// </param>
    /// <remarks>
    /// With a view, the scale is the inverse of the zoom, bounded by the short edge's ratio to the reference divided and multiplied by four,
    /// and never below <see cref="MinimumScale"/>.
    /// </remarks>
    public static float ScaleFor(float imageWidth, float imageHeight, double viewZoom = 0.0)
    {
        // An unknown or empty image gives a neutral scale of 1 rather than dividing by a
        // zero-sized edge.
        if (imageWidth <= 0 || imageHeight <= 0)
        {
            return 1f;
        }

        // Ratio of the short edge to 900; a 1800 by 3000 image gives 2.
        float shortSide = Math.Min(imageWidth, imageHeight) / ReferenceShortSide;
        // Without a usable zoom the scale follows image size alone; the 1800-edge image scales by
        // 2, and a 6000-edge image is capped at 3.
        if (viewZoom <= 0 || double.IsNaN(viewZoom) || double.IsInfinity(viewZoom))
        {
            return Math.Clamp(shortSide, MinimumScale, NoViewMaximumScale);
        }

        // The floor is a quarter of the short-edge ratio but never below 0.5; with ratio 4 the
        // floor is 1.
        float lower = Math.Max(MinimumScale, shortSide / ShortSideBound);
        // Sizes track the inverse of the zoom so tools keep a steady on-screen size. The ceiling
        // is four times the ratio, raised to the floor so Clamp never gets min above max. With
        // ratio 1 and zoom 0.1, 1/zoom is 10 and is capped at 4.
        return Math.Clamp((float)(1 / viewZoom), lower, Math.Max(lower, shortSide * ShortSideBound));
    }

    /// <summary>
    /// A stroke width's ceiling, never below the width the tool already has.
    /// </summary>
    public static float StrokeWidthMaximum(float imageWidth, float imageHeight, double viewZoom, float current) =>
        Math.Max(ImagePixels(StrokeWidthMaximumOnScreen, imageWidth, imageHeight, viewZoom), current);

    /// <summary>How many image pixels correspond to <paramref name="screenPoints"/> at the given view.</summary>
    public static float ImagePixels(float screenPoints, float imageWidth, float imageHeight, double viewZoom = 0.0) =>
        screenPoints * ScaleFor(imageWidth, imageHeight, viewZoom);
}
