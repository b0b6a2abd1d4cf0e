using SkiaSharp;
using System;

namespace Zenrenor.Core.Feedback;

/// <summary>
/// Turns a captured screenshot into a picture that fits a feedback
/// message, without sacrificing legibility.
///
/// The picture is fitted to <see cref="MostSide"/>, encoded at high
/// quality (PNG first, since a screenshot of a window is flat colour and
/// compresses well under PNG, then JPEG at falling qualities), and only
/// shrunk again if it will not fit the budget at any quality.
/// </summary>
public static class FeedbackPictureEncoder
{
    /// <summary>The longest side sent, in pixels.</summary>
    public const int MostSide = 4096;

    /// <summary>JPEG qualities tried before shrinking again, most detailed first.</summary>
    private static readonly int[] JpegQualities = [85, 75, 65, 55];

    /// <summary>
    /// <paramref name="source"/>, encoded as PNG or JPEG within
    /// <paramref name="budget"/> bytes, shrinking it as often as needed.
    /// </summary>
    /// <param name="source">The captured screenshot. Not disposed.</param>
    /// <param name="budget">Bytes the encoded picture may occupy.</param>
    /// <returns>the encoded picture, or null if it cannot be made to fit</returns>
    public static FeedbackPicture? Encode(SKBitmap source, int budget = FeedbackSubmission.MostScreenshotBytes)
    {
        ArgumentNullException.ThrowIfNull(source);

        // An empty bitmap has nothing to encode, and the shrink loop could never reach the size
        // floor.
        if (source.Width <= 0 || source.Height <= 0)
        {
            return null;
        }

        SKBitmap? current = Fit(source, MostSide);
        // Only a bitmap this method made is disposed; the caller's source never is, even after the
        // first shrink replaces it.
        var owned = !ReferenceEquals(current, source);

        try
        {
            while (true)
            {
                // An empty or failed encoding falls through to JPEG instead of being taken as
                // fitting.
                if (EncodeAs(current!, SKEncodedImageFormat.Png, 100) is { Length: > 0 } png
                    && png.Length <= budget)
                {
                    return new FeedbackPicture(png, "image/png");
                }

                foreach (var quality in JpegQualities)
                {
                    if (EncodeAs(current!, SKEncodedImageFormat.Jpeg, quality) is not { Length: > 0 } jpeg
                        || jpeg.Length > budget)
                    {
                        continue;
                    }

                    return new FeedbackPicture(jpeg, "image/jpeg");
                }

                // Neither format fit at this size (a busy capture can defeat
                // PNG and, at high quality, JPEG alike), so the picture
                // shrinks a quarter and tries again. A picture too small to
                // matter is one that cannot be read at all.
                if (current.Width <= 64 || current.Height <= 64)
                {
                    return null;
                }

                // Each pass keeps three quarters of each side, so a 4096 by 2304 picture becomes
                // 3072 by 1728, then 2304 by 1296.
                var smaller = Scale(current, 0.75);

                // The previous bitmap is released before the reference moves on, so at most two
                // are alive at once.
                if (owned)
                {
                    current.Dispose();
                }

                current = smaller;
                // Every bitmap from here on came from Scale, so the finally block must dispose it.
                owned = true;
            }
        }
        finally
        {
            // Covers both returns and an exception from Scale; a source that was never copied is
            // left alone.
            if (owned)
            {
                current?.Dispose();
            }
        }
    }

    /// <summary>
    /// <paramref name="path"/>, decoded and encoded, or null if the file is
    /// not a picture SkiaSharp can read.
    /// </summary>
    public static FeedbackPicture? EncodeFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        using var codec = SKCodec.Create(path);

        if (codec is null)
        {
            return null;
        }

        // Read from the header before decoding, in long so a huge width times height cannot
        // overflow int.
        var pixels = (long)codec.Info.Width * codec.Info.Height;

        if (pixels <= 0 || pixels > MostSourcePixels)
        {
            return null;
        }

        using var bitmap = SKBitmap.Decode(path);

        return bitmap is null ? null : Encode(bitmap);
    }

    /// <summary>
    /// The largest source, in pixels, worth decoding at all. Decoding is
    /// what would cost the memory, so anything bigger is refused outright.
    /// </summary>
    public const long MostSourcePixels = 128L * 1024 * 1024;

    private static byte[]? EncodeAs(SKBitmap bitmap, SKEncodedImageFormat format, int quality)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image?.Encode(format, quality);

        return data?.ToArray();
    }

    /// <summary>
    /// <paramref name="source"/> itself if it already fits, otherwise a
    /// copy shrunk to <paramref name="mostSide"/> on its longest side. The
    /// caller disposes whatever comes back if it differs.
    /// </summary>
    private static SKBitmap Fit(SKBitmap source, int mostSide)
    {
        var longest = Math.Max(source.Width, source.Height);

        // Scales by the longest side so the aspect ratio is kept; 8192 by 4096 becomes 4096 by
        // 2048.
        return longest > mostSide
            ? Scale(source, mostSide / (double)longest)
            : source;
    }

    private static SKBitmap Scale(SKBitmap source, double factor)
    {
        // Rounding is clamped to one pixel so a very thin picture never scales to zero width or
        // height.
        var width = Math.Max(1, (int)Math.Round(source.Width * factor));
        var height = Math.Max(1, (int)Math.Round(source.Height * factor));
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);

        return source.Resize(info, SKFilterQuality.Medium)
            ?? throw new InvalidOperationException("The picture could not be resized.");
    }
}
