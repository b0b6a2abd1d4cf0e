using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zenrenor.Core.Recording;

/// <summary>
/// Works out, before anything is encoded, what exporting a range as a GIF will cost.
///
/// The warning is what stops someone exporting a very large GIF without knowing it.
///
/// The byte figure is an empirical estimate. It drifts with colour count and inter-frame
/// change, but it is the right order of magnitude.
/// </summary>
public sealed record GifExportPlan
{
    public required int FrameCount { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required TimeSpan Duration { get; init; }
    public required int FramesPerSecond { get; init; }
    public required long EstimatedBytes { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>Below this a GIF is simply small and worth the look of it.</summary>
    public const long ComfortableBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Past this the sensible move is a smaller size or fewer frames.
    /// </summary>
    public const long AwkwardBytes = 25L * 1024 * 1024;

    /// <summary>Empirical: bytes of GIF produced per pixel per frame of a busy desktop.</summary>
    private const double BytesPerPixelPerFrame = 0.098;

    public static GifExportPlan For(TrimPlan trim, int sourceWidth, int sourceHeight,
        int framesPerSecond = 12, double scale = 1.0)
    {
        ArgumentNullException.ThrowIfNull(trim);
        return ForDuration(trim.Duration, sourceWidth, sourceHeight, framesPerSecond, scale);
    }

    public static GifExportPlan For(VideoEditPlan plan, int sourceWidth, int sourceHeight,
        int framesPerSecond = 12, double scale = 1.0)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return ForDuration(plan.Duration, sourceWidth, sourceHeight, framesPerSecond, scale);
    }

    private static GifExportPlan ForDuration(TimeSpan duration, int sourceWidth, int sourceHeight,
        int framesPerSecond, double scale)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceWidth), "The recording has no measurable size.");
        // A GIF stores its frame delay in hundredths of a second, so it cannot hold a
        // frame for less than one centisecond.
        if (framesPerSecond is < 1 or > 50)
            throw new ArgumentOutOfRangeException(nameof(framesPerSecond),
                "A GIF's frame delay is stored in hundredths of a second, so it cannot express more than 50fps.");

        // Scale is held to 10–100%, so an upscale or zero request cannot inflate or zero the
        // estimate.
        double effectiveScale = Math.Clamp(scale, 0.1, 1.0);
        // Rounded to an even number of pixels, never below 2: a 1366-wide source at 0.5 scale
        // gives 684.
        int width = Math.Max(2, (int)Math.Round(sourceWidth * effectiveScale / 2) * 2);
        int height = Math.Max(2, (int)Math.Round(sourceHeight * effectiveScale / 2) * 2);

        // A partial second still costs a whole frame, and even a zero-length range counts one
        // frame.
        int frameCount = Math.Max(1, (int)Math.Ceiling(duration.TotalSeconds * framesPerSecond));
        // Computed in double so large sizes do not overflow int: 1920 x 1080 x 120 frames x 0.098
        // is about 24.4 million bytes, just under the 25 MB awkward limit.
        long estimated = (long)((double)width * height * frameCount * BytesPerPixelPerFrame);

        var warnings = new List<string>();
        // Only one size warning is given: the awkward one replaces the comfortable one rather than
        // joining it.
        if (estimated > AwkwardBytes)
            warnings.Add($"About {Megabytes(estimated)} MB. Most places refuse a GIF this big. "
                       + "Halving the size or dropping to 8 frames a second are the two changes that help most.");
        else if (estimated > ComfortableBytes)
            warnings.Add($"About {Megabytes(estimated)} MB, which is large for a GIF. "
                       + "Consider a smaller size or fewer frames a second.");

        // The length warning is independent of size, so a small, long GIF still gets it.
        if (duration > TimeSpan.FromSeconds(30))
            warnings.Add($"{duration.TotalSeconds:0} seconds is long for a GIF. "
                       + "Past about half a minute an MP4 is smaller and plays better everywhere that matters.");

        if (framesPerSecond > 20)
            warnings.Add("Above about 20 frames a second a GIF gets much bigger without looking much smoother, "
                       + "because every frame carries its own colour table.");

        return new GifExportPlan
        {
            FrameCount = frameCount,
            Width = width,
            Height = height,
            Duration = duration,
            FramesPerSecond = framesPerSecond,
            EstimatedBytes = estimated,
            Warnings = warnings
        };
    }

    public string Summary =>
        $"{FrameCount} frames, {Width} x {Height}, about {Megabytes(EstimatedBytes)} MB";

    private static string Megabytes(long bytes) =>
        (bytes / (double)(1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture);
}
