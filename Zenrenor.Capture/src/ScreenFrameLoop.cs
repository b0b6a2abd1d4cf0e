using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Zenrenor.Core.Buffering;
using Zenrenor.Core.Captures;

namespace Zenrenor.Capture;

/// <summary>
/// Captures frames continuously and feeds the <see cref="RollingFrameBuffer"/> for recovery.
/// </summary>
public sealed class ScreenFrameLoop : IDisposable
{
    private readonly ICaptureBackend _backend;
    private readonly IDisplayTopology _topology;
    private readonly RollingFrameBuffer _buffer;
    private readonly ScreenFrameLoopOptions _options;
    private readonly object _gate = new();

    private CancellationTokenSource? _stopping;
    private Thread? _thread;
    private bool _disposed;

    public ScreenFrameLoop(
        ICaptureBackend backend,
        IDisplayTopology topology,
        RollingFrameBuffer buffer,
        ScreenFrameLoopOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(buffer);

        _backend = backend;
        _topology = topology;
        _buffer = buffer;
        _options = options ?? ScreenFrameLoopOptions.Default;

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

    /// <summary>Raised when the loop stops itself rather than being asked to — with the reason.</summary>
    public event EventHandler<string>? Stopped;

    /// <summary>Frames taken into the buffer since the last <see cref="Start"/>.</summary>
    public int FramesCaptured { get; private set; }

    public int GrabFailures { get; private set; }

    /// <summary>The rate actually achieved over the current run.</summary>
    public double AchievedFramesPerSecond { get; private set; }

    /// <summary>
    /// Enables the buffer with the disclosure the user was shown and starts capturing.
    /// </summary>
    /// <param name="disclosureShownToUser">
    /// The exact sentence the person was shown, so it can be kept with the buffer.
    /// It cannot be omitted — a caller that does not have one cannot enable the rolling buffer at all.
    /// </param>
    public void Start(string disclosureShownToUser)
    {
        ArgumentNullException.ThrowIfNull(disclosureShownToUser);
        ObjectDisposedException.ThrowIf(_disposed, this);

        lock (_gate)
        {
            if (_thread is not null)
            {
                throw new InvalidOperationException("The frame loop is already running.");
            }

            // The buffer is enabled before the thread starts, so the first Push finds it on. If
            // Enable throws, no thread is created.
            _buffer.Enable(disclosureShownToUser);

            FramesCaptured = 0;
            GrabFailures = 0;
            AchievedFramesPerSecond = 0;
            _stopping = new CancellationTokenSource();
            _thread = new Thread(() => Run(_stopping.Token))
            {
                IsBackground = true,
                Name = "ScreenSnip rolling buffer",
                Priority = ThreadPriority.BelowNormal
            };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            if (_thread is null)
            {
                return;
            }

            thread = _thread;
            // Cleared before the join, so IsRunning reports false as soon as Stop begins.
            _thread = null;
            _stopping?.Cancel();
        }

        // Waits at most two seconds; the buffer is disabled afterwards either way.
        thread.Join(TimeSpan.FromSeconds(2));
        lock (_gate)
        {
            _stopping?.Dispose();
            _stopping = null;
        }

        _buffer.Disable();
    }

    /// <summary>Returns what the buffer is holding, for crash recovery.</summary>
    public IReadOnlyList<BufferedFrame> Recover() => _buffer.Recover();

    private void Run(CancellationToken cancellationToken)
    {
        var interval = TimeSpan.FromSeconds(1.0 / _options.FramesPerSecond);
        var consecutiveFailures = 0;
        var stopwatch = Stopwatch.StartNew();
        var stopReason = "The rolling buffer was switched off.";

        var options = CaptureOptions.Default with
        {
            Mode = CaptureMode.Window,
            IncludeCursor = false
        };

        while (!cancellationToken.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();

            try
            {
                // Resolved every pass, so a change of primary display is followed without
                // restarting.
                var monitorId = _options.MonitorId ?? _topology.Primary?.Id;
                if (monitorId is null)
                {
                    // No display to capture counts toward the stop limit but not toward
                    // GrabFailures.
                    consecutiveFailures++;
                }
                else
                {
                    using var result = _backend.CaptureDisplay(monitorId, options);
                    var frame = result.Success ? result.Bitmap : null;
                    if (frame is not null)
                    {
                        // A frame the buffer refuses is not counted as captured, yet still resets
                        // the failure run because the grab itself worked.
                        if (_buffer.Push(frame))
                        {
                            FramesCaptured++;
                        }

                        consecutiveFailures = 0;
                    }
                    else
                    {
                        GrabFailures++;
                        consecutiveFailures++;
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // A failed grab is unremarkable — the display mode changed, or the desktop switched.
                GrabFailures++;
                consecutiveFailures++;
            }

            if (consecutiveFailures >= _options.MaximumConsecutiveFailures)
            {
                stopReason =
                    $"The rolling buffer stopped: {consecutiveFailures} screen grabs in a row failed. " +
                    "That usually means the workstation was locked or the display changed.";
                break;
            }

            // The first half second is skipped, where a tiny elapsed time gives a wild rate. For
            // example, 3 frames in 0.1 s would read as 30 fps.
            if (stopwatch.Elapsed.TotalSeconds > 0.5)
            {
                AchievedFramesPerSecond = FramesCaptured / stopwatch.Elapsed.TotalSeconds;
            }

            // Sleep whatever is left of the interval rather than a fixed delay afterwards, otherwise
            // the rate drifts down by the capture time on every pass.
            var elapsed = Stopwatch.GetElapsedTime(started);
            var remaining = interval - elapsed;
            if (remaining > TimeSpan.Zero)
            {
                try
                {
                    if (cancellationToken.WaitHandle.WaitOne(remaining))
                    {
                        break;
                    }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }

        // Reaching this point when cancellation was not asked for is the loop deciding for itself.
        if (consecutiveFailures >= _options.MaximumConsecutiveFailures)
        {
            // Disabled here because, with _thread cleared, a later Stop returns early and would
            // not disable the buffer.
            _buffer.Disable();
            lock (_gate)
            {
                _thread = null;
            }

            Stopped?.Invoke(this, stopReason);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
    }
}
