namespace Zenrenor.Core.Geometry;

/// <summary>A screen rectangle in physical (device) pixels, on the virtual desktop.</summary>
public readonly record struct PhysicalRect(int X, int Y, int Width, int Height)
{
    public int Left => X;
    public int Top => Y;
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public long Area => IsEmpty ? 0 : (long)Width * Height;

    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

    /// <summary>The overlap of the two rectangles; empty when they do not overlap.</summary>
    public PhysicalRect Intersect(PhysicalRect other)
    {
        int left = Math.Max(Left, other.Left), top = Math.Max(Top, other.Top);
        int right = Math.Min(Right, other.Right), bottom = Math.Min(Bottom, other.Bottom);
        return right <= left || bottom <= top ? default : new PhysicalRect(left, top, right - left, bottom - top);
    }

    /// <summary>The part of this rectangle that lies inside <paramref name="bounds"/>.</summary>
    public PhysicalRect ClampTo(PhysicalRect bounds) => Intersect(bounds);

    /// <summary>The smallest rectangle holding both; an empty side is ignored.</summary>
    public PhysicalRect Union(PhysicalRect other)
    {
        if (other.IsEmpty) return this;
        if (IsEmpty) return other;
        int left = Math.Min(Left, other.Left), top = Math.Min(Top, other.Top);
        return new PhysicalRect(left, top, Math.Max(Right, other.Right) - left, Math.Max(Bottom, other.Bottom) - top);
    }

    public PhysicalRect Inflate(int by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);

    /// <summary>The largest rectangle of width/height <paramref name="ratio"/> inside this one, from the same corner; no ratio leaves it as it is.</summary>
    public PhysicalRect WithAspectRatio(double? ratio)
    {
        if (ratio is not > 0 || IsEmpty) return this;
        return (double)Width / Height > ratio
            ? this with { Width = Math.Max(1, (int)Math.Round(Height * ratio.Value)) }
            : this with { Height = Math.Max(1, (int)Math.Round(Width / ratio.Value)) };
    }
}
