using System;
using SkiaSharp;

namespace Zenrenor.Core.Recording;

/// <summary>
/// Turns an irregular stream of captured frames into the constant-frame-rate video a
/// player expects.
///
/// Desktop capture delivers a frame only when the screen changes, so a clip recorded
/// while nothing moves has few frames, each held for a long time, stamped with wide gaps.
///
/// The pacer owns a slot clock. Slot k lands at exactly k / framesPerSecond, so a frame
/// ten seconds into the recording is written at frame 120 of a 12fps clip. Where the
/// capture skipped a slot, the most recent frame is written again: at this moment,
/// that picture.
///
/// Duplication is capped. A long gap (the screen locked for an hour) would otherwise
/// fabricate tens of thousands of identical frames; past the cap the clock is realigned
/// instead.
///
/// The frame passed to <see cref="Advance"/> is borrowed: it must stay valid for the
/// duration of the call, but the pacer copies what it keeps, so the caller may reuse its
/// buffer immediately after.
/// </summary>
public sealed class FramePacer : IDisposable
{
    /// <summary>Enough to bridge a pause in interaction; no more than that.</summary>
    private readonly int _maxDuplicatesPerGap;

    private SKBitmap? _lastFrame;
    private bool _disposed;
    private int _nextSlot;

    /// <param name="framesPerSecond">1–240. The frame duration is derived from this.</param>
    /// <param name="maxDuplicatesPerGap">
    /// How many prior frames to re-emit when capture stalls. 30 bridges 2.5s at 12fps —
    /// a pause reads as held time rather than a frozen recording.
    /// </param>
    public FramePacer(int framesPerSecond, int maxDuplicatesPerGap = 30)
    {
        if (framesPerSecond is < 1 or > 240)
            throw new ArgumentOutOfRangeException(nameof(framesPerSecond), "Frame rate must be between 1 and 240.");
        if (maxDuplicatesPerGap < 0)
            throw new ArgumentOutOfRangeException(nameof(maxDuplicatesPerGap));

        FramesPerSecond = framesPerSecond;
        // Integer tick division truncates: at 240fps this is 41,666 ticks, not 41,666.67, so slot
        // times run slightly early over long clips.
        FrameDuration = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / framesPerSecond);
        _maxDuplicatesPerGap = maxDuplicatesPerGap;
    }

    public int FramesPerSecond { get; }
    public TimeSpan FrameDuration { get; }

    /// <summary>Frames written to the sink so far, duplicates included.</summary>
    public int FramesEmitted { get; private set; }

    /// <summary>How many of those were repeats of an earlier frame rather than new captures.</summary>
    public int DuplicatesEmitted { get; private set; }

    /// <summary>
    /// Writes <paramref name="frame"/> at the slot its capture time falls on, first
    /// re-emitting the previous frame for any slots the capture skipped.
    ///
    /// Returns the number of frames actually written — the captured frame plus any
    /// duplicates, or none when the frame's slot has already been written.
    /// </summary>
    public int Advance(
        SKBitmap frame,
        TimeSpan sessionElapsed,
        Action<SKBitmap, int, TimeSpan> write)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(write);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // One past the slot this frame belongs on: elapsed 0 gives 1, so the frame itself
        // lands on slot 0.
        int targetSlot = (int)(sessionElapsed / FrameDuration) + 1;
        // Zero or less when the frame's slot has already been written; such a frame is not
        // written, only kept as the picture to repeat.
        int gap = targetSlot - _nextSlot;

        // Cap first, then write, so a capped backlog still ends at the live frame — the
        // picture that is actually on screen is never the one that gets dropped.
        int duplicates = Math.Min(gap - 1, _maxDuplicatesPerGap);
        int written = 0;

        for (int i = 0; i < duplicates; i++)
        {
            SKBitmap? previous = _lastFrame;
            // The very first frame has nothing to repeat, so a recording that starts late writes
            // its first frame without filling the slots before it.
            if (previous is null) break;

            write(previous, _nextSlot, TimeSpan.FromTicks(FrameDuration.Ticks * _nextSlot));
            _nextSlot++;
            FramesEmitted++;
            DuplicatesEmitted++;
            written++;
        }

        // A backlog beyond the cap is skipped rather than replayed. Realigning the clock
        // here is what keeps the video's length equal to the session's elapsed time.
        if (gap - 1 > _maxDuplicatesPerGap)
            _nextSlot = targetSlot - 1;

        if (gap > 0)
        {
            write(frame, _nextSlot, TimeSpan.FromTicks(FrameDuration.Ticks * _nextSlot));
            _nextSlot++;
            FramesEmitted++;
            written++;
        }

        // The caller reuses its buffer after this returns, so the retained copy must be
        // one the pacer owns outright.
        var copy = new SKBitmap(frame.Info);
        frame.CopyTo(copy);
        _lastFrame?.Dispose();
        _lastFrame = copy;

        return written;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lastFrame?.Dispose();
        _lastFrame = null;
    }
}
