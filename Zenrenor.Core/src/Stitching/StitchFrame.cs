using SkiaSharp;

namespace Zenrenor.Core.Stitching;

/// <summary>
/// One frame, held as Bgra8888 with no padding between rows, so
/// that row N begins at byte N*stride and nothing else.
///
/// Everything the stitcher does is a question about rows, which makes that
/// layout the whole point of the type: it lets the rows be hashed eight bytes
/// at a time as wide values and lets a seam be found by comparing hashes.
///
/// The alpha type of the source is kept, so the stitched output keeps it.
/// </summary>
public sealed class StitchFrame : IRowSource, IDisposable
{
    private byte[]? _pixels;
    private readonly ulong[] _hashes;

    private StitchFrame(byte[] pixels, ulong[] hashes, int width, int height, SKAlphaType alphaType)
    {
        _pixels = pixels;
        _hashes = hashes;
        Width = width;
        Height = height;
        AlphaType = alphaType;
    }

    public int Width { get; }
    public int Height { get; }
    public int RowCount => Height;
    public int Stride => Width * 4;

    /// <summary>Alpha type of the source frame; the stitched output keeps it.</summary>
    public SKAlphaType AlphaType { get; }

    /// <summary>Bytes of pixel data held, before any output copy is made.</summary>
    public long ByteCount => (long)Stride * Height;

    /// <summary>
    /// Copies a frame out of a bitmap, converting it to Bgra8888 when needed.
    /// Rows are repacked tightly, without the source's row padding.
    /// </summary>
    public static StitchFrame FromBitmap(SKBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        if (bitmap.Width <= 0 || bitmap.Height <= 0)
            throw new ArgumentException("A frame with no pixels cannot be stitched.", nameof(bitmap));

        SKBitmap? converted = null;
        var source = bitmap;

        // A conversion that fails is reported as an exception naming the
        // source colour type.
        if (bitmap.ColorType != SKColorType.Bgra8888)
        {
            converted = bitmap.Copy(SKColorType.Bgra8888)
                        ?? throw new InvalidOperationException(
                            $"Frame could not be converted from {bitmap.ColorType} to Bgra8888 for stitching.");
            source = converted;
        }

        try
        {
            var width = source.Width;
            var height = source.Height;
            var stride = width * 4;

            // Sized as long so the multiplication does not overflow int before the array is
            // created.
            var pixels = new byte[(long)stride * height];
            var hashes = new ulong[height];

            var span = source.GetPixelSpan();
            var sourceStride = source.RowBytes;

            for (var y = 0; y < height; y++)
            {
                // Reads stride bytes of each source row, skipping the source's padding out to
                // RowBytes.
                var row = span.Slice(y * sourceStride, stride);
                row.CopyTo(pixels.AsSpan(y * stride, stride));
                // Hashes are taken from the source row as copied, so they match the packed pixels.
                hashes[y] = RowHash.Compute(row);
            }

            return new StitchFrame(pixels, hashes, width, height, source.AlphaType);
        }
        finally
        {
            // The converted copy is disposed whether or not copying succeeded; the caller's bitmap
            // is not.
            converted?.Dispose();
        }
    }

    /// <summary>
    /// Wraps pixels that already arrived in Bgra8888 with no padding.
    /// The buffer is kept as it is, not copied.
    /// </summary>
    public static StitchFrame FromPixels(byte[] pixels, int width, int height, SKAlphaType alphaType)
    {
        ArgumentNullException.ThrowIfNull(pixels);

        var stride = width * 4;
        // Compared as long so large dimensions cannot wrap and pass the check.
        if (pixels.Length != (long)stride * height)
            throw new ArgumentException("Pixel buffer length does not match the stated dimensions.", nameof(pixels));

        var hashes = new ulong[height];
        for (var y = 0; y < height; y++)
            hashes[y] = RowHash.Compute(pixels.AsSpan(y * stride, stride));

        return new StitchFrame(pixels, hashes, width, height, alphaType);
    }

    public ulong GetRowHash(int index) => _hashes[index];

    public ReadOnlySpan<byte> GetRow(int index)
        => (_pixels ?? throw new ObjectDisposedException(nameof(StitchFrame))).AsSpan(index * Stride, Stride);

    public IRowSource Slice(int top, int count) => new RowWindow(this, top, count);

    /// <summary>
    /// Whether two frames are the same image: the same size and the same
    /// hash for every row.
    /// </summary>
    public bool LooksIdenticalTo(StitchFrame other)
    {
        ArgumentNullException.ThrowIfNull(other);

        if (other.Width != Width || other.Height != Height) return false;

        for (var index = 0; index < Height; index++)
            if (_hashes[index] != other._hashes[index]) return false;

        return true;
    }

    /// <summary>
    /// A copy of the frame's row hashes, for a caller that stores them rather
    /// than the rows.
    /// </summary>
    public ulong[] CopyRowHashes() => (ulong[])_hashes.Clone();

    /// <summary>
    /// Only drops the pixels; hashes are kept, so hash-only comparisons still work after disposal.
    /// </summary>
    public void Dispose() => _pixels = null;
}
