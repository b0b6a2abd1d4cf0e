using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture;

/// <summary>
/// Captures frames of the recorded source on a dedicated thread and offers them to the writer.
/// </summary>
public sealed class RecordingFrameLoop : IDisposable
{
    private readonly ICaptureBackend _backend;
    private readonly RecordingSession _session;
    private readonly RecordingTarget _target;
    private readonly RecordingFrameLoopOptions _options;
    private readonly IWindowLifetime? _lifetime;
    private readonly object _gate = new();

    private CancellationTokenSource? _stopping;
    private Thread? _thread;
    /// <summary>
    /// Set at construction, so SinceProgress counts from creation until the first pass stamps it.
    /// </summary>
    private long _lastProgress = Stopwatch.GetTimestamp();
    private bool _disposed;

    /// <summary>Time since the capture loop last started a pass — the app's backstop for a hung file write.</summary>
    public TimeSpan SinceProgress => Stopwatch.GetElapsedTime(Volatile.Read(ref _lastProgress));

    public RecordingFrameLoop(
        ICaptureBackend backend,
        RecordingSession session,
        RecordingTarget target,
        RecordingFrameLoopOptions options,
        IWindowLifetime? windowLifetime)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(target);

        _backend = backend;
        _session = session;
        _target = target;
        _options = options ?? RecordingFrameLoopOptions.Default;
        _lifetime = windowLifetime;

        if (_options.FramesPerSecond is < 1 or > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Frame rate must be between 1 and 60.");
        }
    }

    /// <summary>True while the capture thread is running.</summary>
    public bool IsRunning
    {
        get { lock (_gate) return _thread is not null; }
    }

    /// <summary>Raised when capture stops itself, with the reason.</summary>
    public event EventHandler<string>? Stopped;

    /// <summary>Screen grabs that failed since the last <see cref="Start"/>.</summary>
    public int GrabFailures { get; private set; }

    /// <summary>Frames that could not be written since the last <see cref="Start"/>.</summary>
    public int WriteFailures { get; private set; }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        lock (_gate)
        {
            if (_thread is not null)
            {
                throw new InvalidOperationException("The recording frame loop is already running.");
            }

            GrabFailures = 0;
            WriteFailures = 0;
            _stopping = new CancellationTokenSource();
            _thread = new Thread(() => Run(_stopping.Token))
            {
                IsBackground = true,
                Name = "ScreenSnip recording",
                Priority = ThreadPriority.AboveNormal
            };
            _thread.Start();
        }
    }

    /// <summary>
    /// Ends the loop and waits for it, so the file is complete before the caller finalises it.
    /// </summary>
    public void Stop()
    {
        Thread thread;
        lock (_gate)
        {
            if (_thread is null)
            {
                return;
            }

            thread = _thread;
            _stopping?.Cancel();
        }

        // On timeout, _thread and _stopping stay set, so IsRunning stays true and Start still
        // refuses.
        if (!thread.Join(TimeSpan.FromSeconds(2)))
        {
            throw new TimeoutException(
                "Recording capture did not stop; its worker will be terminated if saving cannot finish.");
        }

        lock (_gate)
        {
            _thread = null;
            _stopping?.Dispose();
            _stopping = null;
        }
    }

    private void Run(CancellationToken cancellationToken)
    {
        // True means stop: either cancelled, or the token's source was disposed. A zero or
        // negative wait returns at once without waiting.
        bool WaitOrCancelled(TimeSpan duration)
        {
            if (duration <= TimeSpan.Zero)
            {
                return false;
            }

            try
            {
                return cancellationToken.WaitHandle.WaitOne(duration);
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }

        var interval = TimeSpan.FromSeconds(1.0 / _options.FramesPerSecond);
        var consecutiveFailures = 0;
        var targetGone = 0;

        // A display that is gone ends the recording after about two seconds of failed grabs.
        var lostFailuresAllowed = Math.Max(1, _options.FramesPerSecond * 2);
        var stopReason = "The recording was stopped.";
        bool writeTrouble = false;
        bool finished = false;
        bool minimised = false;
        bool watchesLifetime = _target.Kind == RecordingSourceKind.Window && _lifetime is not null;
        string? lastWriteError = null;
        var options = CaptureOptions.Default with
        {
            Mode = CaptureMode.Window,
            IncludeCursor = _options.IncludeCursor
        };

        // Same shape as the rolling buffer's loop: sleep whatever of the interval was left over.
        while (!cancellationToken.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            // Stamped at the top of every pass, minimised ones included, so SinceProgress grows
            // large only when a single pass hangs, for example in OfferFrame.
            Volatile.Write(ref _lastProgress, started);

            // Audio stopped taking data mid-recording.
            if (_session.AudioWriteFailures >= _options.MaximumConsecutiveFailures)
            {
                stopReason = "Recording stopped: audio could not be written. " + _session.LastWriteError;
                finished = true;
                break;
            }

            if (watchesLifetime)
            {
                // Re-read every pass rather than cached.
                var handle = _target.WindowHandle;

                if (!_lifetime!.Exists(handle))
                {
                    stopReason = "Recording stopped: the window being recorded was closed.";
                    finished = true;
                    break;
                }

                if (_lifetime.IsMinimised(handle))
                {
                    // Hold the video where the last visible frame was instead of filling the file with
                    // solid black.
                    if (!minimised) {
                        minimised = true;
                        // Set once when the window is minimised; the restore branch clears it.
                        _session.SetTargetPaused(true);
                    }

                    // Waits the interval here, since the bottom of the loop is skipped.
                    if (WaitOrCancelled(interval))
                    {
                        break;
                    }
                    continue;
                }

                // It came back, and the recording carries on.
                if (minimised)
                {
                    minimised = false;
                    _session.SetTargetPaused(false);
                }
            }

            try
            {
                CaptureResult result = Grab(options);
                using (result)
                {
                    var frame = result.Success ? result.Bitmap : null;
                    if (frame is not null)
                    {
                        // OfferFrame reports nothing directly. A write failure shows only as the
                        // session's counter moving.
                        var failuresBefore = _session.WriteFailures;
                        _session.OfferFrame(frame);

                        // A frame that could not be written has to count as a failure here, or a
                        // recording whose file has gone away keeps saying "Recording" while writing nothing.
                        if (_session.WriteFailures != failuresBefore)
                        {
                            WriteFailures++;
                            consecutiveFailures++;
                            lastWriteError = _session.LastWriteError;
                            writeTrouble = true;
                        }
                        else
                        {
                            consecutiveFailures = 0;
                            // A written frame clears the display-gone count too, so only an
                            // unbroken run of unavailable grabs ends a display recording.
                            targetGone = 0;
                            writeTrouble = false;
                        }
                    }
                    else
                    {
                        // The backend reports why the grab failed; a closed window ends the recording at once.
                        if (watchesLifetime && result.Failure == CaptureFailure.SourceUnavailable)
                        {
                            stopReason = "Recording stopped: the window being recorded was closed.";
                            finished = true;
                            break;
                        }

                        // A missing display is also counted in GrabFailures and
                        // consecutiveFailures below, so MaximumConsecutiveFailures can end it
                        // before lostFailuresAllowed does.
                        if (_target.Kind == RecordingSourceKind.Display
                            && result.Failure == CaptureFailure.SourceUnavailable)
                        {
                            if (++targetGone >= lostFailuresAllowed)
                            {
                                stopReason =
                                    "Recording stopped: the display being recorded was disconnected. " +
                                    "The recording up to that point has been saved.";
                                finished = true;
                                break;
                            }
                        }

                        GrabFailures++;
                        consecutiveFailures++;
                        // A grab failure clears writeTrouble, so the stop message names whichever
                        // kind of failure came last.
                        writeTrouble = false;
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                                          or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            {
                // A failure here came from grabbing the screen, not from writing the file.
                GrabFailures++;
                consecutiveFailures++;
                writeTrouble = false;
            }

            if (consecutiveFailures >= _options.MaximumConsecutiveFailures)
            {
                stopReason = writeTrouble
                    ? $"Recording stopped: the video file could not be written {consecutiveFailures} " +
                      "times in a row, which usually means the disk is full or the drive was " +
                      $"disconnected. The recording up to that point has been saved. ({lastWriteError})"
                    : $"Recording stopped: {consecutiveFailures} screen grabs in a row failed. " +
                      "That usually means the recorded window closed or the workstation locked.";
                finished = true;
                break;
            }

            var elapsed = Stopwatch.GetElapsedTime(started);
            // Sleep only what is left of the interval. For example, at 20 fps (50 ms) a 30 ms pass
            // sleeps 20 ms, and a pass over 50 ms does not sleep.
            var remaining = interval - elapsed;
            if (remaining > TimeSpan.Zero && WaitOrCancelled(remaining))
            {
                break;
            }
        }

        // Fire it from inside the loop when the loop ended itself, because nobody else knows that.
        if (finished)
        {
            lock (_gate)
            {
                // Cleared here so IsRunning turns false; a later Stop then finds no thread and
                // returns at once.
                _thread = null;
            }

            Stopped?.Invoke(this, stopReason);
        }
    }

    /// <summary>
    /// Region needs Region set and Display needs MonitorId set; a Region target keeps the default
    /// monitor when MonitorId is null.
    /// </summary>
    private CaptureResult Grab(CaptureOptions options) => _target.Kind switch
    {
        RecordingSourceKind.Region => _backend.CaptureRegion(
            _target.Region!.Value,
            _target.MonitorId is null
                ? options
                : options with { MonitorId = _target.MonitorId }),
        RecordingSourceKind.Window => _backend.CaptureWindow(_target.WindowHandle, options),
        RecordingSourceKind.Display => _backend.CaptureDisplay(_target.MonitorId!, options),
        _ => throw new InvalidOperationException($"Unknown recording target kind: {_target.Kind}.")
    };

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Stop, so a Stop that throws TimeoutException is not retried by a second
        // Dispose.
        _disposed = true;
        Stop();
    }
}
