using SkiaSharp;

namespace Zenrenor.Core.Tools;

/// <summary>
/// A pixel selection over an image of a fixed size: one byte per pixel, 255 where selected.
/// Built from rectangles, ellipses, lassos and the magic wand; the image operations return new
/// bitmaps and leave their source unchanged.
/// </summary>
public sealed class SelectionMask
{
    private readonly byte[] _bits;

    public SelectionMask(int width, int height)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        _bits = new byte[Width * Height];
    }

    public int Width { get; }

    public int Height { get; }

    public bool IsEmpty => Array.IndexOf(_bits, (byte)255) < 0;

    public bool Contains(int x, int y) =>
        x >= 0 && y >= 0 && x < Width && y < Height && _bits[y * Width + x] != 0;

    public void AddRectangle(SKRectI rect, SelectionMode mode)
    {
        using var path = new SKPath();
        path.AddRect(rect);
        AddPath(path, mode);
    }

    public void AddEllipse(SKRectI rect, SelectionMode mode)
    {
        using var path = new SKPath();
        path.AddOval(rect);
        AddPath(path, mode);
    }

    public void AddLasso(IReadOnlyList<SKPoint> points, SelectionMode mode)
    {
        ArgumentNullException.ThrowIfNull(points);
        using var path = new SKPath();
        if (points.Count > 2) path.AddPoly(points.ToArray(), close: true);
        AddPath(path, mode);
    }

    /// <summary>Fills the path (in image pixels) into a shape and combines it with the mask.</summary>
    public void AddPath(SKPath path, SelectionMode mode)
    {
        ArgumentNullException.ThrowIfNull(path);
        using var shape = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Alpha8, SKAlphaType.Premul));
        shape.Erase(SKColors.Transparent);
        using (var canvas = new SKCanvas(shape))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false, Style = SKPaintStyle.Fill })
        {
            canvas.DrawPath(path, paint);
            canvas.Flush();
        }

        var bits = new byte[_bits.Length];
        var pixels = shape.GetPixelSpan();
        int rowBytes = shape.RowBytes;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                bits[y * Width + x] = pixels[y * rowBytes + x] >= 128 ? (byte)255 : (byte)0;
        Combine(bits, mode);
    }

    /// <summary>
    /// Selects the pixels whose colour is within <paramref name="tolerance"/> (per channel, 0-255)
    /// of the pixel at <paramref name="at"/>: only those connected to it when
    /// <paramref name="contiguous"/>, otherwise every such pixel in the image.
    /// </summary>
    public void AddMagicWand(SKBitmap image, SKPointI at, int tolerance, bool contiguous, SelectionMode mode)
    {
        ArgumentNullException.ThrowIfNull(image);
        var bits = new byte[_bits.Length];
        int width = Math.Min(Width, image.Width), height = Math.Min(Height, image.Height);
        if (at.X < 0 || at.Y < 0 || at.X >= width || at.Y >= height)
        {
            Combine(bits, mode);
            return;
        }

        using var rgba = image.Copy(SKColorType.Rgba8888);
        var pixels = rgba.GetPixelSpan();
        int rowBytes = rgba.RowBytes;
        uint Read(ReadOnlySpan<byte> span, int x, int y) => BitConverter.ToUInt32(span.Slice(y * rowBytes + x * 4, 4));
        uint seed = Read(pixels, at.X, at.Y);
        bool Matches(uint colour) =>
            Math.Abs((int)(colour & 0xFF) - (int)(seed & 0xFF)) <= tolerance
            && Math.Abs((int)((colour >> 8) & 0xFF) - (int)((seed >> 8) & 0xFF)) <= tolerance
            && Math.Abs((int)((colour >> 16) & 0xFF) - (int)((seed >> 16) & 0xFF)) <= tolerance
            && Math.Abs((int)(colour >> 24) - (int)(seed >> 24)) <= tolerance;

        if (!contiguous)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (Matches(Read(pixels, x, y))) bits[y * Width + x] = 255;
        }
        else
        {
            var pending = new Stack<(int X, int Y)>();
            pending.Push((at.X, at.Y));
            bits[at.Y * Width + at.X] = 255;
            while (pending.Count > 0)
            {
                var (x, y) = pending.Pop();
                Visit(x - 1, y, pixels);
                Visit(x + 1, y, pixels);
                Visit(x, y - 1, pixels);
                Visit(x, y + 1, pixels);
            }

            void Visit(int x, int y, ReadOnlySpan<byte> span)
            {
                if (x < 0 || y < 0 || x >= width || y >= height || bits[y * Width + x] != 0) return;
                if (!Matches(Read(span, x, y))) return;
                bits[y * Width + x] = 255;
                pending.Push((x, y));
            }
        }

        Combine(bits, mode);
    }

    /// <summary>The smallest rectangle holding every selected pixel, or empty.</summary>
    public SKRectI Bounds()
    {
        int left = Width, top = Height, right = -1, bottom = -1;
        for (int y = 0; y < Height; y++)
        {
            int row = y * Width;
            for (int x = 0; x < Width; x++)
            {
                if (_bits[row + x] == 0) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                bottom = y;
            }
        }
        return right < 0 ? SKRectI.Empty : new SKRectI(left, top, right + 1, bottom + 1);
    }

    /// <summary>The selected pixels, cut to the selection's bounds, with everything else transparent.</summary>
    public SKBitmap CopyFrom(SKBitmap image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var bounds = Bounds();
        var result = NewBitmap(Math.Max(1, bounds.Width), Math.Max(1, bounds.Height));
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(image, -bounds.Left, -bounds.Top);
        using var alpha = ToMaskImage();
        using var paint = new SKPaint { BlendMode = SKBlendMode.DstIn };
        canvas.DrawBitmap(alpha, -bounds.Left, -bounds.Top, paint);
        canvas.Flush();
        return result;
    }

    /// <summary>A copy of the image with the selected pixels made transparent.</summary>
    public SKBitmap DeleteFrom(SKBitmap image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var result = CopyOf(image);
        using var canvas = new SKCanvas(result);
        using var alpha = ToAlpha();
        using var paint = new SKPaint { BlendMode = SKBlendMode.DstOut };
        canvas.DrawBitmap(alpha, 0, 0, paint);
        canvas.Flush();
        return result;
    }

    /// <summary>
    /// A copy of the image where the selected pixels come from <paramref name="effect"/> run over the
    /// whole image (so a blur sees the pixels around the selection) and the rest stay as they were.
    /// </summary>
    public SKBitmap ApplyEffectTo(SKBitmap image, Func<SKBitmap, SKBitmap> effect)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(effect);
        using var processed = effect(image);
        using var alpha = ToMaskImage();
        using var inside = NewBitmap(image.Width, image.Height);
        using (var canvas = new SKCanvas(inside))
        using (var keep = new SKPaint { BlendMode = SKBlendMode.DstIn })
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(processed, 0, 0);
            canvas.DrawBitmap(alpha, 0, 0, keep);
            canvas.Flush();
        }

        var result = DeleteFrom(image);
        using (var canvas = new SKCanvas(result))
        using (var add = new SKPaint { BlendMode = SKBlendMode.Plus })
        {
            canvas.DrawBitmap(inside, 0, 0, add);
            canvas.Flush();
        }
        return result;
    }

    /// <summary>A copy of the image with the selected pixels covered by <paramref name="colour"/>.</summary>
    public SKBitmap FillIn(SKBitmap image, SKColor colour)
    {
        ArgumentNullException.ThrowIfNull(image);
        var result = CopyOf(image);
        using var canvas = new SKCanvas(result);
        using var alpha = ToAlpha();
        using var paint = new SKPaint { Color = colour };
        canvas.DrawBitmap(alpha, 0, 0, paint);
        canvas.Flush();
        return result;
    }

    private void Combine(byte[] shape, SelectionMode mode)
    {
        for (int i = 0; i < _bits.Length; i++)
        {
            _bits[i] = mode switch
            {
                SelectionMode.Add => (byte)(_bits[i] | shape[i]),
                SelectionMode.Subtract => (byte)(_bits[i] & ~shape[i]),
                SelectionMode.Intersect => (byte)(_bits[i] & shape[i]),
                _ => shape[i],
            };
        }
    }

    /// <summary>The mask as an alpha-only bitmap, for drawing through.</summary>
    private SKBitmap ToAlpha()
    {
        var alpha = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Alpha8, SKAlphaType.Premul));
        var start = alpha.GetPixels();
        for (int y = 0; y < Height; y++)
            System.Runtime.InteropServices.Marshal.Copy(_bits, y * Width, start + y * alpha.RowBytes, Width);
        return alpha;
    }

    // An Alpha8 bitmap is drawn as coverage, so unselected pixels would be left untouched by DstIn;
    // this image covers every pixel and carries the selection in its alpha.
    private SKBitmap ToMaskImage()
    {
        var mask = NewBitmap(Width, Height);
        var pixels = new byte[Width * Height * 4];
        for (int i = 0; i < _bits.Length; i++)
            pixels.AsSpan(i * 4, 4).Fill(_bits[i]);
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, mask.GetPixels(), pixels.Length);
        return mask;
    }

    private static SKBitmap NewBitmap(int width, int height) =>
        new(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));

    private static SKBitmap CopyOf(SKBitmap image)
    {
        var copy = NewBitmap(image.Width, image.Height);
        using var canvas = new SKCanvas(copy);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
        canvas.DrawBitmap(image, 0, 0, paint);
        canvas.Flush();
        return copy;
    }
}
