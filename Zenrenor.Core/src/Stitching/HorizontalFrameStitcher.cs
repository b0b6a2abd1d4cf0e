/*
 * Lets horizontal scrolling captures reuse the vertical stitcher by transposing each incoming
 * frame, feeding it to a wrapped FrameStitcher, and transposing the built image back. Each Append
 * transposes its frame, hands it to the inner stitcher and then disposes the transposed copy. The
 * inner stitcher's header and footer rows therefore become frozen left and right columns, and its
 * output height becomes the output width. ImageTranspose does the swap for both StitchFrame and
 * SKBitmap, moving whole 32-bit pixels so channel order is kept.
 */
using SkiaSharp;

namespace Zenrenor.Core.Stitching;

/// <summary>
/// The vertical stitcher run on transposed frames, so lateral systems reuse the same seam logic.
///
/// <para>
/// Transposing moves the scrolling direction onto the vertical axis and swaps "left" and "right"
/// into "top" and "bottom", so a side rail or a side scrollbar lands in the frozen regions without
/// the detector knowing the difference.
/// </para>
/// </summary>
public sealed class HorizontalFrameStitcher : IFrameStitcher, IDisposable {
    private readonly FrameStitcher _inner;

    public HorizontalFrameStitcher(StitchOptions? options = null) {
        var o = options ?? StitchOptions.Default;
        // Building holds the stitched composite and its transpose at once, so the size guard
        // accounts for two copies.
        _inner = new FrameStitcher(o with { SimultaneousOutputCopies = 2 });
    }

    public int FrameCount => _inner.FrameCount;
    public int FrozenLeftColumns => _inner.HeaderRows;
    public int FrozenRightColumns => _inner.FooterRows;
    public int OutputWidth => _inner.OutputHeight;
    public int OutputExtent => _inner.OutputHeight;
    public IReadOnlyList<StitchSeam> Seams => _inner.Seams;
    public string? Refusal => _inner.Refusal;

    public StitchAppendResult Append(SKBitmap frame, int? measuredScrollDelta = null) {
        ArgumentNullException.ThrowIfNull(frame);
        // The inner stitcher copies every row it keeps with ToArray, so the transposed frame can
        // be disposed once Append returns.
        using var transposed = ImageTranspose.Transpose(frame);
        return _inner.Append(transposed, measuredScrollDelta);
    }

    public StitchAppendResult Append(StitchFrame frame, int? measuredScrollDelta = null) {
        ArgumentNullException.ThrowIfNull(frame);
        using var transposed = ImageTranspose.Transpose(frame);
        return _inner.Append(transposed, measuredScrollDelta);
    }

    public SKBitmap? Build(out string? message) {
        // When the inner build fails it returns null and its message passes straight through;
        // otherwise the rotated composite is disposed after its transpose is copied out.
        using var rotated = _inner.Build(out message);
        return rotated is null ? null : ImageTranspose.Transpose(rotated);
    }

    public void Dispose() => _inner.Dispose();
}

public static class ImageTranspose {
    public static StitchFrame Transpose(StitchFrame source) {
        ArgumentNullException.ThrowIfNull(source);
        var w = source.Width;
        var h = source.Height;
        // Computing the size in long keeps w*h*4 from wrapping in int arithmetic.
        var pixels = new byte[checked((long)w * h * 4L)];
        var output = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(pixels.AsSpan());
        for (var y = 0; y < h; y++) {
            var row = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(source.GetRow(y));
            for (var x = 0; x < w; x++) {
                // Pixel (x, y) becomes row x, column y of an image h pixels wide; with w=3 and
                // h=2, pixel (2, 1) lands at index 2*2+1 = 5, the last slot.
                output[x * h + y] = row[x];
            }
        }
        return StitchFrame.FromPixels(pixels, h, w, source.AlphaType);
    }

    public static SKBitmap Transpose(SKBitmap source) {
        ArgumentNullException.ThrowIfNull(source);
        SKBitmap? converted = null;
        var input = source;
        // Other colour types are converted first so the uint view below reads exactly one pixel
        // per element; the copy is disposed in the finally block.
        if (source.ColorType != SKColorType.Bgra8888) {
            converted = source.Copy(SKColorType.Bgra8888)
                ?? throw new InvalidOperationException($"Bitmap could not be converted from {source.ColorType} to Bgra8888 for transposition.");
            input = converted;
        }
        try {
            var w = input.Width;
            var h = input.Height;
            var pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(input.GetPixelSpan());
            // RowBytes can include padding, so rows are addressed by stride in pixels rather than
            // by width.
            var stride = input.RowBytes / 4;
            var output = new byte[checked((long)w * h * 4L)];
            var span = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(output.AsSpan());
            for (var y = 0; y < h; y++) {
                var row = y * stride;
                for (var x = 0; x < w; x++) {
                    span[x * h + y] = pixels[row + x];
                }
            }
            var bitmap = new SKBitmap(new SKImageInfo(h, w, SKColorType.Bgra8888, input.AlphaType));
            var dest = bitmap.GetPixels();
            if (dest == IntPtr.Zero) {
                bitmap.Dispose();
                throw new InvalidOperationException($"Could not allocate a {h} by {w} transposed bitmap.");
            }
            // Each row is copied separately because the destination's RowBytes may exceed h*4.
            var rowBytes = h * 4;
            for (var x = 0; x < w; x++) {
                System.Runtime.InteropServices.Marshal.Copy(output, x * rowBytes, dest + x * bitmap.RowBytes, rowBytes);
            }
            return bitmap;
        } finally {
            converted?.Dispose();
        }
    }
}
