using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Recording;

/// <summary>
/// Re-encodes a capture's video with its annotations baked in.
///
/// The video is re-played frame by frame, and the annotations are drawn over each
/// frame the same way the picture editor draws them over a still:
///
///     foreach frame: composite every annotation visible at that instant, write.
///
/// <para>With an edit plan, frames and audio are taken through it. Frames past the last
/// kept range end the pass, and every other frame is re-stamped to its output time or
/// dropped when it falls outside a kept range.</para>
/// </summary>
public static class VideoBurnIn
{
    /// <summary>
    /// Re-reads <paramref name="source"/>, composites every annotation active at each
    /// frame's time, and writes the result to <paramref name="destinationPath"/>. A null
    /// or unedited <paramref name="editPlan"/> burns every source frame at its own time;
    /// otherwise only the kept ranges are written, at their output times.
    /// </summary>
    public static VideoSinkResult Burn(IVideoFrameSource source, IVideoSink sink, string destinationPath, BurnInPlan plan, int width, int height, int framesPerSecond, int bitsPerSecond = 8_000_000, VideoEditPlan? editPlan = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(plan);

        // An unedited plan is treated exactly like no plan, so the cutoff and mapping below only
        // apply when something was actually cut.
        if (editPlan is { IsUnedited: true })
        {
            editPlan = null;
        }

        // Audio is drained alongside the frames. An unedited bake passes times through
        // unchanged; an edited one re-stamps each sample to its output time.
        var audio = AudioRelay.Open(source, sink);

        sink.Start(new VideoSinkFormat
        {
            OutputPath = destinationPath,
            Width = width,
            Height = height,
            FramesPerSecond = framesPerSecond,
            BitsPerSecond = bitsPerSecond,
            RealTime = false,
        });

        int written = 0;

        // The source time where the last kept range ends. Once a frame reaches it, no later frame
        // can be kept.
        TimeSpan? sourceCutoff = editPlan is null
            ? null
            : editPlan.Kept[^1].End;
        Func<TimeSpan, TimeSpan?> toOutput = editPlan is null
            ? at => at
            : editPlan.ToOutput;

        void DrainAudioUpTo(TimeSpan upTo) => audio?.DrainUpTo(upTo, toOutput);

        while (source.TryReadNextFrame(out var frame, out var sourceAt))
        {
            if (frame is null) continue;

            // Past the cutoff nothing more is written, but audio is still drained to this frame's
            // time before the loop stops.
            if (editPlan is not null && sourceAt >= sourceCutoff)
            {
                frame.Dispose();
                DrainAudioUpTo(sourceAt);
                break;
            }

            using (frame)
            {
                var active = plan.ActiveAt(sourceAt);

                // With nothing to draw, the frame is left untouched.
                if (active.Count > 0)
                {
                    CompositeOnto(frame, active);
                }

                // Null means the edit plan drops this instant. The frame was still composited, and
                // now it is just disposed.
                var mapped = toOutput(sourceAt);

                if (mapped is not null)
                {
                    sink.WriteFrame(frame, mapped.Value);
                    written++;
                }
            }

            // Audio is drained once per frame so it keeps pace with the video clock.
            DrainAudioUpTo(sourceAt);
        }

        // Without an edit plan this drains all remaining audio; with one, only up to the last kept
        // source time.
        DrainAudioUpTo(sourceCutoff ?? TimeSpan.MaxValue);

        var result = sink.Finish();

        // Width and height fall back to the requested size when the sink reports no actual format.
        if (written > 0)
        {
            // Report the size the sink actually produced.
            return result with
            {
                OutputPath = destinationPath,
                Width = sink.ActualFormat?.Width ?? width,
                Height = sink.ActualFormat?.Height ?? height,
                FramesPerSecond = framesPerSecond,
            };
        }

        // Same rule as the recorder's own trim: an empty result is a failure, not a
        // Success we would then rename over the source.
        try { File.Delete(destinationPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return VideoSinkResult.Fail("No frames were found to re-encode.");
    }

    private static void CompositeOnto(SKBitmap frame, IReadOnlyList<AnnotationObject> active)
    {
        using var canvas = new SKCanvas(frame);

        var context = new RenderContext
        {
            Backdrop = frame,
            Scale = 1f,
            DocumentSize = new SKSize(frame.Width, frame.Height),
            IsExport = true,
        };

        // Annotations are drawn in list order, so later ones paint over earlier ones.
        foreach (var annotation in active)
        {
            // An annotation that reads the backdrop must see everything drawn before it.
            if (annotation.ReadsBackdrop)
            {
                // Flushing pushes pending draws into the bitmap so a backdrop-reading annotation
                // samples the composited pixels.
                canvas.Flush();
            }

            annotation.Render(canvas, context);
        }

        // The frame must hold every draw before the sink reads it.
        canvas.Flush();
    }
}
