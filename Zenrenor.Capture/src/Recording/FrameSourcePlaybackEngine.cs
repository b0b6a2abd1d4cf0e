using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace Zenrenor.Capture.Recording;

/// <summary>
/// Decodes a recording's video on a thread and reports each frame at the moment it should be seen,
/// swapping the decoder when the playhead is dragged.
/// </summary>
public sealed class FrameSourcePlaybackEngine : IDisposable
{
    private readonly Func<TimeSpan, IVideoFrameSource?> _openAt;
    private readonly object _gate = new();

    private Thread? _thread;
    private CancellationTokenSource? _cts;
    private TimeSpan _position;
    private bool _playing;
    private bool _disposed;
    private long _generation;

    public double Volume { get; set; } = 1.0;

    /// <param name="openAt">Opens a fresh source with its first frame at or before the given time.</param>
    /// <param name="duration">The recording's full length.</param>
    public FrameSourcePlaybackEngine(Func<TimeSpan, IVideoFrameSource?> openAt, TimeSpan duration)
    {
        ArgumentNullException.ThrowIfNull(openAt);
        _openAt = openAt;
        Duration = duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
    }

    public TimeSpan Duration { get; }

    /// <summary>The playhead, at the time of the frame being shown.</summary>
    public TimeSpan Position
    {
        get { lock (_gate) return _position; }
    }

    public bool IsPlaying
    {
        get { lock (_gate) return _playing; }
    }

    /// <summary>Always false today: decoding video does not decode audio at the same time.</summary>
    public bool HasAudio => false;

    public bool Muted { get; set; }

    /// <summary>A decoded frame, in due order. Each is a fresh bitmap the consumer owns and disposes.</summary>
    public event Action<SKBitmap>? FrameReady;

    public event Action<TimeSpan>? PositionChanged;

    /// <summary>Raised once when the file runs out — while playing, never on a seek.</summary>
    public event Action? Ended;

    public void Play()
    {
        lock (_gate)
        {
            if (_disposed || _playing)
            {
                return;
            }

            // Play at or past the end starts over from zero. With a zero duration there is no end
            // to detect, so the position is kept.
            if (Duration > TimeSpan.Zero && _position >= Duration)
            {
                _position = TimeSpan.Zero;
            }

            _playing = true;
            StartLoopLocked(_position);
        }
    }

    public void Pause()
    {
        Thread? toJoin;
        lock (_gate)
        {
            if (!_playing)
            {
                return;
            }

            _playing = false;
            toJoin = StopLoopLocked();
        }

        Join(toJoin);
    }

    /// <summary>
    /// Moves the playhead. Decodes only the frame at the destination when stopped — a drag must not
    /// restart the decoder once per pixel.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        if (position < TimeSpan.Zero)
        {
            position = TimeSpan.Zero;
        }

        if (Duration > TimeSpan.Zero && position > Duration)
        {
            position = Duration;
        }

        Thread? toJoin;
        long generation;
        bool wasPlaying;

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            wasPlaying = _playing;
            toJoin = StopLoopLocked();
            _position = position;
            // The new generation makes any loop or still left over from an earlier call stop
            // publishing frames or position.
            generation = ++_generation;
        }

        // Joined outside the lock, because the loop takes _gate itself and would never finish
        // while this thread held it.
        Join(toJoin);
        PositionChanged?.Invoke(position);

        if (wasPlaying)
        {
            lock (_gate)
            {
                // Another Seek, Pause or Dispose may have run while unlocked. Only the newest
                // seek, still playing, restarts the loop.
                if (_disposed || !_playing || generation != _generation)
                {
                    return;
                }

                StartLoopLocked(position);
            }
        }
        else
        {
            // When stopped, the still is decoded off the caller's thread so dragging the playhead
            // does not block.
            Task.Run(() => ShowStill(position, generation));
        }
    }

    public void Dispose()
    {
        Thread? toJoin;

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _playing = false;
            ++_generation;
            toJoin = StopLoopLocked();
        }

        Join(toJoin);
    }

    private void StartLoopLocked(TimeSpan from)
    {
        var cts = new CancellationTokenSource();
        // This loop's generation. Any later Start, Seek or Dispose moves _generation on, which
        // silences this loop's frames and its Finish.
        var generation = ++_generation;
        _cts = cts;
        _thread = new Thread(() => RunLoop(from, generation, cts.Token))
        {
            IsBackground = true,
            Name = "recording playback"
        };
        _thread.Start();
    }

    private Thread? StopLoopLocked()
    {
        _cts?.Cancel();
        _cts = null;
        var thread = _thread;
        _thread = null;
        return thread;
    }

    private static void Join(Thread? thread)
    {
        // Joining the loop's own thread would never return, for example when Pause or Seek is
        // called from a FrameReady or Ended handler.
        if (thread is not null && thread != Thread.CurrentThread)
        {
            thread.Join();
        }
    }

    private void RunLoop(TimeSpan from, long generation, CancellationToken token)
    {
        using var source = _openAt(from);
        if (source is null)
        {
            Finish(generation, ended: false);
            return;
        }

        // Started at the first frame that is due, so reading up to the first frame and skipping to
        // `from` do not count as played time.
        Stopwatch? wallClock = null;

        while (!token.IsCancellationRequested)
        {
            if (!source.TryReadNextFrame(out var frame, out var frameTime))
            {
                break;
            }

            if (frame is null)
            {
                continue;
            }

            // The decoder may start a key frame earlier than asked; skip anything already behind.
            if (frameTime < from - TimeSpan.FromMilliseconds(1))
            {
                frame.Dispose();
                continue;
            }

            wallClock ??= Stopwatch.StartNew();
            // Due time is the frame's offset from the start point minus the wall time since the
            // first due frame. For example, from 10 s, a frame at 10.5 s with 0.2 s elapsed waits
            // 0.3 s.
            var wait = frameTime - from - wallClock.Elapsed;
            // WaitOne returns true only on cancellation. The frame is then dropped unseen.
            if (wait > TimeSpan.Zero && token.WaitHandle.WaitOne(wait))
            {
                frame.Dispose();
                break;
            }

            lock (_gate)
            {
                // A stale loop disposes its frame and returns without Finish, so it never touches
                // state owned by a newer loop or seek.
                if (generation != _generation)
                {
                    frame.Dispose();
                    return;
                }

                _position = frameTime;
            }

            Raise(frame);
            PositionChanged?.Invoke(frameTime);
        }

        // Ended is reported only when the source ran out, not when the loop was cancelled.
        Finish(generation, ended: !token.IsCancellationRequested);
    }

    private void Finish(long generation, bool ended)
    {
        lock (_gate)
        {
            // A newer loop or seek owns the state now; resetting it here would stop that one.
            if (generation != _generation)
            {
                return;
            }

            _playing = false;
            _thread = null;
            _cts = null;
            if (ended)
            {
                _position = Duration;
            }
        }

        if (!ended)
        {
            return;
        }

        PositionChanged?.Invoke(Duration);
        Ended?.Invoke();
    }

    /// <summary>Paints the decoder's frame at — or just before — the playhead while stopped.</summary>
    private void ShowStill(TimeSpan at, long generation)
    {
        SKBitmap? still = null;
        try
        {
            still = FirstFrameFrom(openFrom: at, target: at);

            // Nothing at or after the target, for example a playhead at the very end. Reopen a
            // second earlier and keep the last frame read.
            if (still is null && at > TimeSpan.Zero)
            {
                var earlier = at - TimeSpan.FromSeconds(1);
                still = FirstFrameFrom(earlier < TimeSpan.Zero ? TimeSpan.Zero : earlier, TimeSpan.MaxValue);
            }

            if (still is null)
            {
                return;
            }

            lock (_gate)
            {
                // A Play or a later Seek since this still began must not have its frame replaced
                // by this one.
                if (_disposed || _playing || generation != _generation)
                {
                    return;
                }
            }

            // Cleared before Raise so the finally block does not dispose a bitmap the consumer now
            // owns.
            var shown = still;
            still = null;
            Raise(shown);
        }
        finally
        {
            still?.Dispose();
        }
    }

    /// <summary>
    /// The first frame at or after <paramref name="target"/>, or the last frame read when none reaches it.
    /// </summary>
    private SKBitmap? FirstFrameFrom(TimeSpan openFrom, TimeSpan target)
    {
        using var source = _openAt(openFrom);
        if (source is null)
        {
            return null;
        }

        SKBitmap? last = null;
        while (source.TryReadNextFrame(out var frame, out var at))
        {
            if (frame is null)
            {
                continue;
            }

            last?.Dispose();
            last = frame;

            // Same 1 ms tolerance as RunLoop's skip. MaxValue as the target means read to the end
            // and keep the last frame.
            if (target != TimeSpan.MaxValue && at >= target - TimeSpan.FromMilliseconds(1))
            {
                return last;
            }
        }

        return last;
    }

    private void Raise(SKBitmap frame)
    {
        var handler = FrameReady;
        if (handler is null)
        {
            // With no subscriber the frame has no owner, so it is disposed here.
            frame.Dispose();
            return;
        }

        handler(frame);
    }
}
