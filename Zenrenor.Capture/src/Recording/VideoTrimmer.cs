using SkiaSharp;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Recording;

/// <summary>
/// Re-encodes a clip with only the chosen range kept, writing frames out as fast as
/// the encoder will take them (<see cref="VideoSinkFormat.RealTime"/> false - this is
/// a transcode, not a live stream).
///
/// Output frame times are re-based so the kept material starts at zero.
/// </summary>
public static class VideoTrimmer
{
    /// <returns>
    /// Success with a file whose frames all fall inside the requested range, or a failure
    /// when the range turned out to hold no frames at all.
    /// </returns>
    public static VideoSinkResult Trim(IVideoFrameSource source, IVideoSink sink, string destinationPath, TrimPlan plan, int width, int height, int framesPerSecond, int bitsPerSecond = 8_000_000)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(plan);

        int written = 0;

        // Audio is drained alongside the frames, re-based the same way; samples outside
        // the kept range are dropped.
        var audio = AudioRelay.Open(source, sink);

        // Audio before Start or at or after End maps to null and is dropped. Kept audio is shifted
        // so Start becomes zero.
        void DrainAudioUpTo(TimeSpan upTo) => audio?.DrainUpTo(upTo, at => at >= plan.Start && at < plan.End ? (TimeSpan?)(at - plan.Start) : null);

        StartSink(sink, destinationPath, width, height, framesPerSecond, bitsPerSecond);

        while (source.TryReadNextFrame(out var frame, out var at))
        {
            if (frame is null) continue;

            if (at < plan.Start)
            {
                frame.Dispose();

                // Audio before the range is still drained, so it does not pile up while frames are
                // skipped.
                DrainAudioUpTo(at);

                continue;
            }

            if (at >= plan.End)
            {
                frame.Dispose();

                break;
            }

            using (frame)
            {
                sink.WriteFrame(frame, at - plan.Start);
                written++;
            }

            DrainAudioUpTo(at);
        }

        // Drains up to the range end, after which everything maps to null anyway.
        DrainAudioUpTo(plan.End);

        return FinishOrCleanUp(sink, destinationPath, written, "No frames fell inside the trimmed range.");
    }

    /// <returns>
    /// Success when the edited file saved with at least one frame; otherwise the same
    /// failure shape as <see cref="Trim"/>. A plan that keeps nothing fails fast without
    /// starting the sink.
    /// </returns>
    public static VideoSinkResult ApplySegments(IVideoFrameSource source, IVideoSink sink, string destinationPath, VideoEditPlan plan, int width, int height, int framesPerSecond, int bitsPerSecond = 8_000_000)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(plan);

        // Checked before the sink starts, because Kept[^1] below needs at least one range.
        if (plan.Kept.Count == 0)
        {
            return VideoSinkResult.Fail("The edit keeps nothing.");
        }

        // Drained alongside the frame loop rather than written whole at the end, with
        // each sample mapped through the plan to its output time.
        var audio = AudioRelay.Open(source, sink);

        void DrainAudioUpTo(TimeSpan upTo) => audio?.DrainUpTo(upTo, plan.ToOutput);

        StartSink(sink, destinationPath, width, height, framesPerSecond, bitsPerSecond);

        int written = 0;
        TimeSpan lastKeptEnd = plan.Kept[^1].End;

        while (source.TryReadNextFrame(out var frame, out var at))
        {
            if (frame is null) continue;

            bool finished = false;

            using (frame)
            {
                // Frames after the last kept range still drain audio to their time once before the
                // loop stops.
                if (at >= lastKeptEnd)
                {
                    finished = true;
                }
                else
                {
                    if (plan.ToOutput(at) is { } outputAt)
                    {
                        sink.WriteFrame(frame, outputAt);
                        written++;
                    }
                }
            }

            // Drain every iteration (even dropped frames) so the kept audio never lags
            // far behind the output clock. Same once-per-frame cadence the single-range
            // Trim loop uses.
            DrainAudioUpTo(at);

            if (finished)
            {
                break;
            }
        }

        DrainAudioUpTo(lastKeptEnd);

        return FinishOrCleanUp(sink, destinationPath, written, "No frames fell inside any kept range.");
    }

    /// <summary>
    /// The editor's save path: re-encodes <paramref name="source"/> with only the kept
    /// ranges of <paramref name="plan"/>, writing a temp file first and renaming it over
    /// <paramref name="destinationPath"/>. Writing straight onto the destination would
    /// have the encoder reading and writing the same bytes at once, and every failure
    /// after it has touched the destination could leave that file half-written - and the
    /// original recording is commonly the very file being edited.
    /// </summary>
    public static VideoSinkResult ApplyEdit(IVideoFrameSource source, IVideoSink sink, string destinationPath, VideoEditPlan plan, int width, int height, int framesPerSecond, int bitsPerSecond = 8_000_000)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (plan.Kept.Count == 0)
        {
            return VideoSinkResult.Fail("The edit keeps nothing.");
        }

        // A bare file name has no directory, and the temp file must sit beside the destination.
        string directory = Path.GetDirectoryName(destinationPath) ?? "";

        if (directory.Length == 0)
        {
            return VideoSinkResult.Fail("The destination has no folder to write into.");
        }

        Directory.CreateDirectory(directory);

        // The temp name ends in ".snap-tmp-<guid>.mp4", the pattern the orphan sweep matches. The
        // guid keeps saves that run at the same time apart.
        string temp = Path.Combine(directory, $"{Path.GetFileName(destinationPath)}.snap-tmp-{Guid.NewGuid():N}.mp4");

        VideoSinkResult result;

        try
        {
            // A single kept range takes the plain Trim path. Its output times start at zero, as
            // ApplySegments' mapping would give.
            result = plan.Kept.Count == 1
                ? Trim(source, sink, temp, TrimPlan.Create(plan.Kept[0].Start, plan.Kept[0].End, plan.SourceDuration), width, height, framesPerSecond, bitsPerSecond)
                : ApplySegments(source, sink, temp, plan, width, height, framesPerSecond, bitsPerSecond);
        }
        catch
        {
            // The failure still reaches the caller, but the half-written temp file
            // does not stay behind.
            DeleteQuietly(temp);

            throw;
        }

        if (!result.Success)
        {
            DeleteQuietly(temp);

            return result;
        }

        try
        {
            // Overwrite replaces the destination in one step, even when it is the source being
            // edited.
            File.Move(temp, destinationPath, overwrite: true);
        }
        catch (Exception move) when (move is IOException or UnauthorizedAccessException)
        {
            // Beside the destination so the rename stays on one volume - but the
            // destination can still be unwritable or locked.
            DeleteQuietly(temp);

            return VideoSinkResult.Fail($"Could not write the finished file: {move.Message}");
        }

        // The reported size is the requested one, not the sink's actual format.
        return result with { OutputPath = destinationPath, Width = width, Height = height, FramesPerSecond = framesPerSecond };
    }

    /// <summary>
    /// Removes ".snap-tmp-" files left behind where their in-process cleanup never had
    /// a chance to run - a crash, or a kill. Cleanup by exact <see cref="Guid"/> would
    /// miss them (the guid died with the process), hence the pattern.
    /// </summary>
    public static void SweepOrphanedTempFiles(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);

        IEnumerable<string> candidates;

        try
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            // The list is materialized so deleting files does not change the enumeration while it
            // runs. It may also match a temp file that a save running at the same time is still
            // writing.
            candidates = Directory.EnumerateFiles(folder, "*.snap-tmp-*").ToList();
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        foreach (string path in candidates)
        {
            DeleteQuietly(path);
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void StartSink(IVideoSink sink, string destinationPath, int width, int height, int framesPerSecond, int bitsPerSecond)
    {
        sink.Start(new VideoSinkFormat
        {
            OutputPath = destinationPath,
            Width = width,
            Height = height,
            FramesPerSecond = framesPerSecond,
            BitsPerSecond = bitsPerSecond,
            RealTime = false,
        });
    }

    /// <summary>
    /// Finish is always called, even with nothing written, so the sink closes its file before it is
    /// deleted.
    /// </summary>
    private static VideoSinkResult FinishOrCleanUp(IVideoSink sink, string destinationPath, int written, string nothingKeptMessage)
    {
        var result = sink.Finish();

        if (written > 0)
        {
            return result;
        }

        // Leaving an untrimmed-size file behind would let someone "successfully save" a
        // trim that in fact changed nothing.
        try { File.Delete(destinationPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return VideoSinkResult.Fail(nothingKeptMessage);
    }
}
