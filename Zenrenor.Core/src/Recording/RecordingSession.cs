using System.Threading;
using SkiaSharp;

namespace Zenrenor.Core.Recording;

/// <summary>
/// The state machine behind a recording, with no Media Foundation and no WGC in it, so it
/// has tests. It owns the pause accounting and the single-stop guarantee.
///
/// Pausing is additive rather than a single on/off switch: the manual toggle and the two
/// automatic causes (the captured window going away, all audio sources being lost) can all
/// be in force at once, and recording resumes only when the last of them clears. All of
/// them share one clock and one compensation path.
/// </summary>
public partial class RecordingSession : IDisposable
{
    /// <summary>
    /// Why recording is paused. Held as flags rather than a boolean because each cause
    /// clears independently, and clearing one must not resume a session still paused
    /// for another.
    /// </summary>
    [Flags]
    private enum PauseReason
    {
        /// <summary>
        /// Each reason is a distinct bit, so any combination of them can be held at once.
        /// </summary>
        Manual = 1,
        Target = 2,
        AudioLost = 4,
    }

    private readonly IVideoSink _sink;
    private readonly IAudioSink? _audioSink;
    private readonly FramePacer _pacer;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly object _stopGate = new();

    private string? _outputPath;
    private VideoSinkFormat? _format;

    private long _startTimestamp;
    private long _pauseStartedTimestamp;
    private TimeSpan _pausedTotal = TimeSpan.Zero;
    private int _disposed;
    private VideoSinkResult? _stopResult;
    private TimeSpan? _finishedElapsed;
    private PauseReason _pauseReasons;
    private int _audioWriteFailures;
    private int _writeFailures;
    private string? _lastWriteError;

    public RecordingSession(IVideoSink sink, int framesPerSecond, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _sink = sink;
        _audioSink = sink as IAudioSink;
        // The pacer emits at most 30 frames for any single update, which caps the catch-up after a
        // long stall.
        _pacer = new FramePacer(framesPerSecond, maxDuplicatesPerGap: 30);
        _time = timeProvider ?? TimeProvider.System;
    }

    public virtual RecordingState State { get; protected set; } = RecordingState.Idle;

    /// <summary>The output file, fixed once the recording has started.</summary>
    public virtual string? OutputPath => _outputPath;

    public virtual int FramesWritten => _pacer.FramesEmitted;

    public int DuplicateFramesWritten => _pacer.DuplicatesEmitted;
    public int WriteFailures => Volatile.Read(ref _writeFailures);
    public string? LastWriteError => Volatile.Read(ref _lastWriteError);

    /// <summary>True when the sink also accepts audio.</summary>
    public bool HasAudio => _audioSink is not null;

    /// <summary>Audio-sample write failures swallowed so one bad buffer cannot terminate the audio thread.</summary>
    public int AudioWriteFailures => Volatile.Read(ref _audioWriteFailures);

    public virtual TimeSpan Elapsed
    {
        get
        {
            // Snapshot under the same gate Stop() uses to latch a result: Elapsed is read from
            // other threads while Stop() may be running.
            lock (_gate)
            {
                // Before Start the start timestamp has never been set, so this returns zero
                // instead of a time since the clock's origin.
                if (State == RecordingState.Idle)
                {
                    return TimeSpan.Zero;
                }

                // After Stop has latched a length, this value no longer changes.
                if (_finishedElapsed is { } finished)
                {
                    return finished;
                }

                var currentPause = _pausedTotal;
                if (State == RecordingState.Paused)
                {
                    // Includes the pause that is still running, so Elapsed stays put while paused.
                    currentPause += _time.GetElapsedTime(_pauseStartedTimestamp);
                }

                // If recording started 60 s ago with 10 s of pauses, Elapsed is 50 s.
                return _time.GetElapsedTime(_startTimestamp) - currentPause;
            }
        }
    }

    public event EventHandler<RecordingState>? StateChanged;

    /// <summary>
    /// Raised when the session decides by itself that it should stop. The driver, not the
    /// session, owns the actual Stop() call, so this stays a notification.
    /// </summary>
    public event EventHandler? AutoStopRequested;

    /// <summary>
    /// Best-effort operator notification. It deliberately does not stop or pause capture.
    /// </summary>
    public event EventHandler<string>? SafetyWarning;

    public virtual void ControlHeartbeat()
    {
    }

    protected void ReportState(RecordingState state)
    {
        State = state;
        StateChanged?.Invoke(this, state);
    }

    protected void RequestAutomaticStop() =>
        AutoStopRequested?.Invoke(this, EventArgs.Empty);

    protected void ReportSafetyWarning(string message) =>
        SafetyWarning?.Invoke(this, message);

    public virtual void Start(VideoSinkFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);

        lock (_gate)
        {
            if (State != RecordingState.Idle)
            {
                throw new InvalidOperationException($"Cannot start a session that is {State}.");
            }

            // If the sink throws here, the state stays Idle and nothing is recorded, so Start can
            // be called again.
            _sink.Start(format);
            _outputPath = format.OutputPath;
            _format = format;
            _startTimestamp = _time.GetTimestamp();
            State = RecordingState.Recording;
        }

        // Raised outside the lock so handlers can call back into the session without holding
        // _gate.
        StateChanged?.Invoke(this, RecordingState.Recording);
    }

    // Called from the capture thread after the session has left its setup state. No shared
    // session lock is taken: Stop() may be joining that same thread at the exact moment a single
    // sink write fails.
    private void WriteFrame(SKBitmap bitmap, int emittedFrameIndex, TimeSpan timestamp)
    {
        _ = emittedFrameIndex;
        _sink.WriteFrame(bitmap, timestamp);
    }

    private void RecordWriteFailure(Exception exception, bool unexpected = false)
    {
        var message = unexpected
            ? "The recorder stopped unexpectedly (" + exception.GetType().Name + "): " + exception.Message
            : exception.Message;
        // Only the first error message is kept, but every failure is counted.
        Interlocked.CompareExchange(ref _lastWriteError, message, null);
        Interlocked.Increment(ref _writeFailures);
    }

    public virtual bool Pause() => SetPause(PauseReason.Manual, paused: true);

    public virtual bool Resume() => SetPause(PauseReason.Manual, paused: false);

    /// <summary>
    /// Called from the capture thread when the captured window appears or disappears, so a
    /// minimised target stops contributing blank frames and resumes when it comes back.
    /// Returns true only when this changed the session's state.
    /// </summary>
    public bool SetTargetPaused(bool paused) => SetPause(PauseReason.Target, paused);

    /// <summary>
    /// Called from the audio capture thread when every enabled source has become unavailable.
    /// Returns true only when this changed the session's state.
    /// </summary>
    public bool SetAudioPaused(bool paused) => SetPause(PauseReason.AudioLost, paused);

    private bool SetPause(PauseReason reason, bool paused)
    {
        RecordingState next;

        lock (_gate)
        {
            var current = State;
            // Idle, Finalizing, Completed and Failed ignore pause changes. Pausing therefore
            // cannot revive a session that Stop has begun.
            if (current is not (RecordingState.Recording or RecordingState.Paused))
            {
                return false;
            }

            if (paused)
            {
                _pauseReasons |= reason;
            }
            else
            {
                _pauseReasons &= ~reason;
            }

            next = _pauseReasons != 0 ? RecordingState.Paused : RecordingState.Recording;

            // The state is unchanged when clearing one reason still leaves another, or when adding
            // a reason to a session that is already paused.
            if (State == next)
            {
                return false;
            }

            // Banking exactly the time each pause actually lasted keeps Elapsed monotonic.
            if (next == RecordingState.Paused)
            {
                _pauseStartedTimestamp = _time.GetTimestamp();
            }
            else
            {
                // A pause from 20 s to 25 s adds 5 s here, whichever reasons kept it paused.
                _pausedTotal += _time.GetElapsedTime(_pauseStartedTimestamp);
            }

            State = next;
        }

        StateChanged?.Invoke(this, next);
        return true;
    }

    public virtual VideoSinkResult Stop()
    {
        // _stopGate makes concurrent Stop calls run one at a time. A second caller waits, then
        // returns the latched result.
        lock (_stopGate)
        {
            lock (_gate)
            {
                if (State is RecordingState.Completed or RecordingState.Failed)
                {
                    return _stopResult!;
                }

                if (State == RecordingState.Idle)
                {
                    return VideoSinkResult.Fail("The session was never started.");
                }

                // Snapshot the length before marking the session as finished, so the pause
                // accounting stops at the moment recording stops rather than at whenever
                // Finish() happens to return.
                _finishedElapsed = Elapsed;

                // Finalizing makes further pause calls return false while Finish runs.
                State = RecordingState.Finalizing;
            }

            VideoSinkResult result;
            try
            {
                // Finish runs outside _gate, so Elapsed and pause calls are not blocked by a slow
                // shutdown.
                result = Describe(_sink.Finish());
            }
            catch (Exception exception)
            {
                // Convert a synchronous sink shutdown failure into a salvageable result rather
                // than retrying Finish.
                RecordWriteFailure(exception, unexpected: true);
                result = Describe(VideoSinkResult.Fail(
                    "The recording could not be closed properly: " + exception.Message
                    + " Whatever was captured up to that point is still in the file, which some players will open and some will refuse.")) with
                    {
                        FramesWritten = FramesWritten,
                    };
            }
            // Earlier frame-write failures do not turn a finished file into a failure. They only
            // replace the message.
            if (result.Success)
            {
                var writeFailure = LastWriteError;
                if (!string.IsNullOrEmpty(writeFailure))
                {
                    result = result with
                    {
                        Message = "The recording stopped early. " + writeFailure,
                    };
                }
            }

            lock (_gate)
            {
                _stopResult = result;
                // Completed or Failed is set together with the result under the lock, so later
                // Stop calls return that same result.
                State = result.Success ? RecordingState.Completed : RecordingState.Failed;
            }

            StateChanged?.Invoke(this, State);
            return result;
        }
    }

    private VideoSinkResult Describe(VideoSinkResult result)
    {
        var actual = _sink.ActualFormat ?? _format;

        return result with
        {
            OutputPath = _outputPath,
            Width = actual?.Width ?? 0,
            Height = actual?.Height ?? 0,
            FramesPerSecond = actual?.FramesPerSecond ?? 0,
        };
    }

    public virtual void Dispose()
    {
        // Only the first Dispose call does anything, even if several threads call it.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // A Stop still finalising on another thread is waited for, so the sink is released only
        // after it returns - but not for ever: a Finish that hangs must not keep the process alive.
        var entered = Monitor.TryEnter(_stopGate, TimeSpan.FromSeconds(30));
        try
        {
            // A session still in Finalizing is not stopped again here.
            if (State is RecordingState.Recording or RecordingState.Paused)
            {
                Stop();
            }

            // The sink is released only after any Stop above has returned.
            _pacer.Dispose();
            _sink.Dispose();
        }
        finally
        {
            if (entered) Monitor.Exit(_stopGate);
        }
    }
}
