/*
 * Transforms SkiaSharp bitmaps without writing to the source. Most results are built with Create,
 * so requested sizes below one pixel become one pixel. Rotation, resizing, canvas resizing and
 * cropping draw through an SKCanvas. Quarter turns, flips, colour replacement and perspective
 * correction copy pixels one at a time. AutoTrim relies on FindContentBounds, which measures
 * content against the top-left pixel, and the per-channel Similar test is shared by trimming and
 * colour replacement.
 */
using SkiaSharp;

namespace Zenrenor.Core.Rendering;

public static class ImageOperations
{
    /// <summary>
    /// Every bitmap made here is RGBA8888 premultiplied, with each side clamped to at least 1, so
    /// zero or negative sizes give a 1-pixel image rather than an error.
    /// </summary>
    private static SKBitmap Create(int width, int height) =>
        new(new SKImageInfo(Math.Max(1, width), Math.Max(1, height), SKColorType.Rgba8888, SKAlphaType.Premul));

    public static SKBitmap Rotate(SKBitmap source, float degrees, SKColor background)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Maps any angle into [0, 360): -90 becomes (-90 + 360) % 360 = 270.
        float normalised = ((degrees % 360) + 360) % 360;
        // Angles within 0.001 of a multiple of 90 take the exact pixel-copy path. 359.9996 rounds
        // to 4 quarter turns, which % 4 makes 0.
        if (Math.Abs(normalised - MathF.Round(normalised / 90f) * 90f) < 0.001f)
            return RotateQuadrant(source, (int)MathF.Round(normalised / 90f) % 4);

        float radians = normalised * MathF.PI / 180f;
        float cos = MathF.Abs(MathF.Cos(radians));
        float sin = MathF.Abs(MathF.Sin(radians));
        // The output is the bounding box of the rotated source. A 100×50 image at 45° gives
        // ceil(70.71 + 35.36) = 107 both ways.
        int width = (int)MathF.Ceiling(source.Width * cos + source.Height * sin);
        int height = (int)MathF.Ceiling(source.Width * sin + source.Height * cos);
        var destination = Create(width, height);
        using var surface = new SKCanvas(destination);
        surface.Clear(background);
        // Moves the origin to the destination centre, rotates there, then shifts back by half the
        // source so the source is drawn centred. The background colour shows in the uncovered
        // corners.
        surface.Translate(width / 2f, height / 2f);
        surface.RotateDegrees(normalised);
        surface.Translate(-source.Width / 2f, -source.Height / 2f);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        surface.DrawBitmap(source, 0, 0, paint);
        surface.Flush();
        return destination;
    }

    public static SKBitmap RotateQuadrant(SKBitmap source, int quarterTurns)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Normalises to 0..3, so -1 becomes 3.
        int turns = ((quarterTurns % 4) + 4) % 4;
        if (turns == 0) return ImageEffects.Copy(source);
        // Odd turns swap width and height.
        bool swapped = turns % 2 == 1;
        var destination = Create(swapped ? source.Height : source.Width, swapped ? source.Width : source.Height);

        for (int y = 0; y < source.Height; y++)
        for (int x = 0; x < source.Width; x++)
        {
            // Turn 1 sends the top-left pixel (0,0) to (H-1, 0), the result's top-right, which is
            // a clockwise quarter turn. Turn 3 sends it to (0, W-1), the bottom-left.
            var (nx, ny) = turns switch
            {
                1 => (source.Height - 1 - y, x),
                2 => (source.Width - 1 - x, source.Height - 1 - y),
                _ => (y, source.Width - 1 - x)
            };
            destination.SetPixel(nx, ny, source.GetPixel(x, y));
        }

        return destination;
    }

    public static SKBitmap Flip(SKBitmap source, bool horizontal, bool vertical)
    {
        ArgumentNullException.ThrowIfNull(source);
        var destination = Create(source.Width, source.Height);
        // Each flag mirrors its own axis. With both set the result equals a half turn, and with
        // neither set it is a straight pixel copy.
        for (int y = 0; y < source.Height; y++)
        for (int x = 0; x < source.Width; x++)
            destination.SetPixel(horizontal ? source.Width - 1 - x : x,
                                 vertical ? source.Height - 1 - y : y,
                                 source.GetPixel(x, y));
        return destination;
    }

    public static SKBitmap Resize(SKBitmap source, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(source);
        var destination = Create(width, height);
        using var surface = new SKCanvas(destination);
        surface.Clear(SKColors.Transparent);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        // Stretches the source over the whole destination without keeping aspect ratio, using the
        // clamped destination size.
        surface.DrawBitmap(source, new SKRect(0, 0, destination.Width, destination.Height), paint);
        surface.Flush();
        return destination;
    }

    public static SKBitmap Scale(SKBitmap source, double percent)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Percent is floored at 1%, and each side is rounded and kept at least 1, so 640×480 at 0%
        // becomes 6×5.
        double ratio = Math.Max(0.01, percent / 100d);
        return Resize(source, (int)Math.Max(1, Math.Round(source.Width * ratio)),
                              (int)Math.Max(1, Math.Round(source.Height * ratio)));
    }

    public static SKBitmap ResizeCanvas(SKBitmap source, int width, int height, ResizeAnchor anchor, SKColor fill)
    {
        ArgumentNullException.ThrowIfNull(source);
        var destination = Create(width, height);
        // Left, right or centred, with any anchor not listed falling to centred. Centring uses
        // integer division, so a 100-wide source on a 151-wide canvas starts at 25. A smaller
        // canvas gives a negative offset, which cuts off the source's edges.
        int left = anchor is ResizeAnchor.TopLeft or ResizeAnchor.MiddleLeft or ResizeAnchor.BottomLeft
            ? 0 : anchor is ResizeAnchor.TopRight or ResizeAnchor.MiddleRight or ResizeAnchor.BottomRight
                ? destination.Width - source.Width
                : (destination.Width - source.Width) / 2;
        int top = anchor is ResizeAnchor.TopLeft or ResizeAnchor.TopCentre or ResizeAnchor.TopRight
            ? 0 : anchor is ResizeAnchor.BottomLeft or ResizeAnchor.BottomCentre or ResizeAnchor.BottomRight
                ? destination.Height - source.Height
                : (destination.Height - source.Height) / 2;
        using var surface = new SKCanvas(destination);
        // The source is drawn unscaled, and fill shows wherever it does not reach.
        surface.Clear(fill);
        surface.DrawBitmap(source, left, top);
        surface.Flush();
        return destination;
    }

    public static SKBitmap AutoTrim(SKBitmap source, int tolerance = 8)
    {
        ArgumentNullException.ThrowIfNull(source);
        var bounds = FindContentBounds(source, tolerance);
        // Empty bounds, as from a single-colour image, return ImageEffects.Copy of the source
        // instead of a crop.
        if (bounds.Width <= 0 || bounds.Height <= 0) return ImageEffects.Copy(source);
        return ImageEffects.CropRegion(source, bounds);
    }

    public static SKBitmap Crop(SKBitmap source, SKRectI region)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (region.Width <= 0 || region.Height <= 0) throw new ArgumentException("A crop region must have a positive width and height.", nameof(region));
        var destination = Create(region.Width, region.Height);
        using var surface = new SKCanvas(destination);
        surface.Clear(SKColors.Transparent);
        // Drawing at the negated region origin puts the region's top-left at (0,0). Any part of
        // the region beyond the source stays transparent.
        surface.DrawBitmap(source, -region.Left, -region.Top);
        surface.Flush();
        return destination;
    }

    public static SKRectI FindContentBounds(SKBitmap source, int tolerance = 8)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Width == 0 || source.Height == 0) return SKRectI.Empty;
        // The top-left pixel is taken as the background colour.
        var background = source.GetPixel(0, 0);
        // Columns are stripped first over the full height, then rows only across the surviving
        // columns. If every column matches, left passes right and the method returns Empty.
        int left = 0, top = 0, right = source.Width - 1, bottom = source.Height - 1;
        while (left <= right && ColumnMatches(source, left, top, bottom, background, tolerance)) left++;
        while (right >= left && ColumnMatches(source, right, top, bottom, background, tolerance)) right--;
        while (top <= bottom && RowMatches(source, top, left, right, background, tolerance)) top++;
        while (bottom >= top && RowMatches(source, bottom, left, right, background, tolerance)) bottom--;
        // Converts the inclusive last column and row into SKRectI's exclusive right and bottom.
        return right >= left && bottom >= top ? new SKRectI(left, top, right + 1, bottom + 1) : SKRectI.Empty;
    }

    private static bool ColumnMatches(SKBitmap bitmap, int x, int top, int bottom, SKColor colour, int tolerance)
    {
        for (int y = top; y <= bottom; y++)
            if (!Similar(bitmap.GetPixel(x, y), colour, tolerance)) return false;
        return true;
    }

    private static bool RowMatches(SKBitmap bitmap, int y, int left, int right, SKColor colour, int tolerance)
    {
        for (int x = left; x <= right; x++)
            if (!Similar(bitmap.GetPixel(x, y), colour, tolerance)) return false;
        return true;
    }

    public static SKBitmap ReplaceColour(SKBitmap source, SKColor from, SKColor to, int tolerance = 24)
    {
        ArgumentNullException.ThrowIfNull(source);
        var destination = ImageEffects.Copy(source);
        for (int y = 0; y < destination.Height; y++)
        for (int x = 0; x < destination.Width; x++)
        {
            var colour = destination.GetPixel(x, y);
            // Matching pixels are set exactly to the target colour, not blended, so near matches
            // lose their small differences.
            if (Similar(colour, from, tolerance)) destination.SetPixel(x, y, to);
        }

        return destination;
    }

    public static SKBitmap PerspectiveCorrect(SKBitmap source, IReadOnlyList<SKPoint> corners, int width = 0, int height = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(corners);
        // Corners run top-left, top-right, bottom-right, bottom-left, as the edge pairs below
        // assume.
        if (corners.Count != 4) throw new ArgumentException("A perspective correction needs exactly four corners.", nameof(corners));

        // Without an explicit size, each side takes the longer of its two opposite edges, so a
        // skewed quad is not shrunk.
        int outputWidth = width > 0 ? width : (int)Math.Round(Math.Max(Distance(corners[0], corners[1]), Distance(corners[3], corners[2])));
        int outputHeight = height > 0 ? height : (int)Math.Round(Math.Max(Distance(corners[0], corners[3]), Distance(corners[1], corners[2])));
        var destination = Create(outputWidth, outputHeight);
        for (int y = 0; y < destination.Height; y++)
        {
            // Normalised to 0..1 so the first and last rows land exactly on the corner edges. A
            // 1-pixel side uses 0 to avoid dividing by zero.
            float fy = destination.Height == 1 ? 0 : y / (float)(destination.Height - 1);
            for (int x = 0; x < destination.Width; x++)
            {
                float fx = destination.Width == 1 ? 0 : x / (float)(destination.Width - 1);
                // Blends along the top and bottom edges at fx, then between them at fy, a bilinear
                // mapping of the quad whose variables named top and bottom hold X values. The
                // first output pixel samples corners[0] and the last samples corners[2].
                float top = corners[0].X + (corners[1].X - corners[0].X) * fx;
                float topY = corners[0].Y + (corners[1].Y - corners[0].Y) * fx;
                float bottom = corners[3].X + (corners[2].X - corners[3].X) * fx;
                float bottomY = corners[3].Y + (corners[2].Y - corners[3].Y) * fx;
                float sourceX = top + (bottom - top) * fy;
                float sourceY = topY + (bottomY - topY) * fy;
                destination.SetPixel(x, y, Sample(source, sourceX, sourceY));
            }
        }

        return destination;
    }

    private static SKColor Sample(SKBitmap source, float x, float y)
    {
        // Coordinates are clamped to the image, so points outside it take the nearest edge pixel.
        // For x = 2.25 this gives x0 = 2, x1 = 3 and fx = 0.25, a quarter of the way toward the
        // right neighbour.
        int x0 = Math.Clamp((int)MathF.Floor(x), 0, source.Width - 1);
        int y0 = Math.Clamp((int)MathF.Floor(y), 0, source.Height - 1);
        int x1 = Math.Clamp(x0 + 1, 0, source.Width - 1);
        int y1 = Math.Clamp(y0 + 1, 0, source.Height - 1);
        float fx = Math.Clamp(x - x0, 0, 1);
        float fy = Math.Clamp(y - y0, 0, 1);
        var c00 = source.GetPixel(x0, y0);
        var c10 = source.GetPixel(x1, y0);
        var c01 = source.GetPixel(x0, y1);
        var c11 = source.GetPixel(x1, y1);
        // Each channel, alpha included, is blended horizontally and then vertically, and the byte
        // cast truncates.
        byte Mix(byte a, byte b, byte c, byte d)
        {
            float top = a + (b - a) * fx;
            float bottom = c + (d - c) * fx;
            return (byte)Math.Clamp(top + (bottom - top) * fy, 0, 255);
        }

        return new SKColor(Mix(c00.Red, c10.Red, c01.Red, c11.Red),
                           Mix(c00.Green, c10.Green, c01.Green, c11.Green),
                           Mix(c00.Blue, c10.Blue, c01.Blue, c11.Blue),
                           Mix(c00.Alpha, c10.Alpha, c01.Alpha, c11.Alpha));
    }

    private static float Distance(SKPoint a, SKPoint b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// True only when all four channels, alpha included, differ by at most tolerance. A tolerance
    /// of 0 demands an exact match, and a negative one matches nothing.
    /// </summary>
    internal static bool Similar(SKColor a, SKColor b, int tolerance) =>
        Math.Abs(a.Red - b.Red) <= tolerance && Math.Abs(a.Green - b.Green) <= tolerance &&
        Math.Abs(a.Blue - b.Blue) <= tolerance && Math.Abs(a.Alpha - b.Alpha) <= tolerance;
}
