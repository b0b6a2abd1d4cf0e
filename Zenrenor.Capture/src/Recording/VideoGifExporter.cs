using SkiaSharp;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Recording;

/// <summary>
/// Turns recorded video into a GIF: decodes its frames (<see cref="IVideoFrameSource"/>),
/// resamples them to the target frame rate and size, and encodes the result as an
/// animated GIF (<see cref="AnimatedGifEncoder"/>).
///
/// <para>Resampling is deliberately dumb: each output slot takes the first source frame
/// that lands in it, and that frame stays on screen until the next slot is filled, which
/// suits a screen recording where most frames change nothing. A source frame that lands
/// in an already filled slot (source faster than target) is simply skipped.</para>
/// </summary>
public static class VideoGifExporter
{
    /// <returns>
    /// The encoded result. When the trim leaves nothing the file can exist without
    /// holding a single frame, so callers judge the outcome from the result rather than
    /// from the file.
    /// </returns>
    public static GifEncodeResult Export(IVideoFrameSource source, string destinationPath, int width, int height, int targetFramesPerSecond, TrimPlan? trim, GifEncodeOptions? options = null, int outputWidth = 0, int outputHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Example: 50 fps gives 2 centiseconds per frame; 51 would need less than GIF can express.
        if (targetFramesPerSecond is < 1 or > 50)
        {
            // GIF's per-frame delay is 1/100s; 50 fps is 2cs, which is where the
            // format's own smoothness ceiling is.
            throw new ArgumentOutOfRangeException(nameof(targetFramesPerSecond));
        }

        // The file is created before any frame is read, so a failed or empty sample can still
        // leave a file behind.
        using var output = File.Create(destinationPath);
        return AnimatedGifEncoder.Encode(Sample(source, targetFramesPerSecond, trim, ScaleTarget(width, height, outputWidth, outputHeight)), output, options);
    }

    /// <summary>
    /// The edited-space variant the editor uses: walks the recording through a
    /// <see cref="VideoEditPlan"/> instead of a single trim window. Frames the plan drops
    /// are skipped, and the rest are resampled at their output times.
    /// </summary>
    public static GifEncodeResult Export(IVideoFrameSource source, string destinationPath, int width, int height, int targetFramesPerSecond, VideoEditPlan editPlan, GifEncodeOptions? options = null, int outputWidth = 0, int outputHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(editPlan);
        if (targetFramesPerSecond is < 1 or > 50)
        {
            throw new ArgumentOutOfRangeException(nameof(targetFramesPerSecond));
        }

        using var output = File.Create(destinationPath);
        return AnimatedGifEncoder.Encode(SampleEdit(source, targetFramesPerSecond, editPlan, ScaleTarget(width, height, outputWidth, outputHeight)), output, options);
    }

    /// <summary>
    /// The size to rescale each sampled frame to, or null when no output size was asked
    /// for (either dimension not positive) or it equals the source size.
    /// </summary>
    private static SKSizeI? ScaleTarget(int width, int height, int outputWidth, int outputHeight)
    {
        // A non-positive dimension means no output size was asked for, and a size equal to the
        // source needs no resize.
        if (outputWidth <= 0 || outputHeight <= 0 || (outputWidth == width && outputHeight == height))
        {
            return null;
        }

        return new SKSizeI(outputWidth, outputHeight);
    }

    /// <summary>
    /// Each source frame is mapped through the plan to its output time and resampled
    /// there; frames the plan drops never reach the GIF, and reading stops at the end of
    /// the last kept range.
    /// </summary>
    private static IEnumerable<GifSourceFrame> SampleEdit(IVideoFrameSource source, int targetFramesPerSecond, VideoEditPlan editPlan, SKSizeI? scaleTo)
    {
        int lastSlot = -1;
        int shownCentiseconds = 0;
        SKBitmap? pending = null;

        // Kept[^1].End is a source time, and the loop compares it with sourceAt. An empty plan
        // gives zero, so the first frame ends the pass.
        TimeSpan outputDuration = editPlan.Kept.Count > 0 ? editPlan.Kept[^1].End : TimeSpan.Zero;

        while (source.TryReadNextFrame(out var frame, out var sourceAt))
        {
            if (frame is not null)
            {
                if (sourceAt >= outputDuration)
                {
                    frame.Dispose();

                    break;
                }

                // A null output time means this frame lies in a removed range.
                if (editPlan.ToOutput(sourceAt) is not { } at)
                {
                    frame.Dispose();

                    continue;
                }

                // The slot index truncates. Example: at 10 fps, output 0.35 s goes to slot 3.
                int slot = (int)(at.TotalSeconds * targetFramesPerSecond);

                // The slot was already filled, or lies behind a filled one, so this frame is
                // skipped.
                if (slot <= lastSlot)
                {
                    frame.Dispose();

                    continue;
                }

                lastSlot = slot;

                // Gap-free centisecond timing between neighbouring frame delays -
                // see Sample's comment for why playback drifts without this.
                // The frame held from before stays on screen until this slot starts.
                int startCentisecond = (int)Math.Round(100.0 * slot / targetFramesPerSecond, MidpointRounding.AwayFromZero);
                // Delays are at least 1 cs, so a slot that rounds to no time still advances the
                // running total.
                int centiseconds = Math.Max(1, startCentisecond - shownCentiseconds);

                // Resized into a copy rather than in place: the copy flows on to the
                // encoder, and both the decoded frame and the copy are disposed here.
                if (scaleTo is { } size)
                {
                    var resized = frame.Resize(
                        new SKImageInfo(size.Width, size.Height, frame.ColorType, frame.AlphaType),
                        SKFilterQuality.High);

                    frame.Dispose();

                    // If Resize fails and returns null, the slot still counts, but no frame is
                    // emitted for it.
                    if (resized != null)
                    {
                        if (pending != null)
                        {
                            shownCentiseconds += centiseconds;

                            // The consumer must finish with the bitmap before the iterator resumes,
                            // because it is disposed right after.
                            yield return new GifSourceFrame(pending, centiseconds);

                            pending.Dispose();
                        }

                        pending = resized;
                    }
                }
                else
                {
                    if (pending != null)
                    {
                        shownCentiseconds += centiseconds;

                        yield return new GifSourceFrame(pending, centiseconds);

                        pending.Dispose();
                    }

                    pending = frame;
                }
            }
        }

        // The last frame has no successor, so it stays until the end of its own slot.
        if (pending != null)
        {
            int endCentisecond = (int)Math.Round(100.0 * (lastSlot + 1) / targetFramesPerSecond, MidpointRounding.AwayFromZero);

            yield return new GifSourceFrame(pending, Math.Max(1, endCentisecond - shownCentiseconds));

            pending.Dispose();
        }
    }

    private static IEnumerable<GifSourceFrame> Sample(IVideoFrameSource source, int targetFramesPerSecond, TrimPlan? trim, SKSizeI? scaleTo)
    {
        int lastSlot = -1;
        int shownCentiseconds = 0;
        SKBitmap? pending = null;

        while (source.TryReadNextFrame(out var frame, out var at))
        {
            if (frame is not null)
            {
                if (trim is not null)
                {
                    if (at < trim.Start)
                    {
                        frame.Dispose();

                        continue;
                    }

                    if (at >= trim.End)
                    {
                        frame.Dispose();

                        break;
                    }
                }

                // Slot times are measured from the trim start, so the first kept frame lands in
                // slot 0.
                var relative = trim is not null ? at - trim.Start : at;
                int slot = (int)(relative.TotalSeconds * targetFramesPerSecond);

                if (slot <= lastSlot)
                {
                    frame.Dispose();

                    continue;
                }

                lastSlot = slot;

                // Delay budget carries over: slot boundaries don't divide into whole
                // centiseconds exactly, and shipping each delay as an independent
                // round-down would bank leftover milliseconds all recording long -
                // the GIF running measurably slower than the source.
                // The frame held from before stays on screen until this slot starts.
                int startCentisecond = (int)Math.Round(100.0 * slot / targetFramesPerSecond, MidpointRounding.AwayFromZero);
                int centiseconds = Math.Max(1, startCentisecond - shownCentiseconds);

                // Same ownership rule as the edited sample above - the resized COPY
                // flows on, not the source's own frame.
                if (scaleTo is { } size)
                {
                    var resized = frame.Resize(
                        new SKImageInfo(size.Width, size.Height, frame.ColorType, frame.AlphaType),
                        SKFilterQuality.High);

                    frame.Dispose();

                    if (resized != null)
                    {
                        if (pending != null)
                        {
                            shownCentiseconds += centiseconds;

                            yield return new GifSourceFrame(pending, centiseconds);

                            pending.Dispose();
                        }

                        pending = resized;
                    }
                }
                else
                {
                    if (pending != null)
                    {
                        shownCentiseconds += centiseconds;

                        yield return new GifSourceFrame(pending, centiseconds);

                        pending.Dispose();
                    }

                    pending = frame;
                }
            }
        }

        // The last frame has no successor, so it stays until the end of its own slot.
        if (pending != null)
        {
            int endCentisecond = (int)Math.Round(100.0 * (lastSlot + 1) / targetFramesPerSecond, MidpointRounding.AwayFromZero);

            yield return new GifSourceFrame(pending, Math.Max(1, endCentisecond - shownCentiseconds));

            pending.Dispose();
        }
    }
}
