namespace Zenrenor.Core.Captures;

/// <summary>
/// A timelapse run. Decides <i>when</i> to shoot and <i>when to stop</i>; it knows nothing about
/// cameras, files or rendering. That keeps it testable without real waiting.
/// </summary>
/// <remarks>
/// Paced by <see cref="Tick"/> rather than an owned timer thread: a thread would have to be
/// stopped from the same place the timer fires, and testing would need real sleeps. The caller
/// drives it — production from a timer, tests with a list of instants.
///
/// Single-caller: <see cref="Tick"/> and <see cref="Start"/> must all be made from the same
/// thread.
/// </remarks>
public sealed class TimelapseSession(TimelapseOptions options, Func<bool> capture, Func<long>? freeBytes = null)
{
    /// <summary>
    /// The options are read in a field initializer below, so a null options still throws there
    /// before this check runs.
    /// </summary>
    private readonly TimelapseOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly Func<bool> _capture = capture ?? throw new ArgumentNullException(nameof(capture));
    /// <summary>
    /// Refuses to build a disk-writing session without a free-space callback, so the OutOfSpace
    /// stop can always fire for it.
    /// </summary>
    private readonly Func<long>? _freeBytes = options.WritesToDisk && freeBytes is null
        ? throw new ArgumentNullException(nameof(freeBytes), "A timelapse that writes to disk needs a free-space callback. Set TimelapseOptions.WritesToDisk to false if the frames genuinely do not reach disk.")
        : freeBytes;
    /// <summary>The longest a run may last, whatever <see cref="TimelapseOptions.MaxDuration"/> asks for.</summary>
    public static readonly TimeSpan AbsoluteDurationCeiling = TimeSpan.FromHours(12);
    private DateTimeOffset _startedAt;
    private DateTimeOffset _nextShutter;

    /// <summary>
    /// The frame stop that no setting removes: however many frames a run asks for, it ends here,
    /// so a timelapse left running cannot fill the disk. It is the frame analogue of
    /// <see cref="AbsoluteDurationCeiling"/>.
    /// </summary>
    public const int AbsoluteFrameCeiling = 20_000;
    /// <summary>
    /// MaxFrames of null means the absolute ceiling; a larger value is cut to it, e.g. 50,000
    /// becomes 20,000.
    /// </summary>
    private int FrameCeiling => Math.Min(_options.MaxFrames ?? AbsoluteFrameCeiling, AbsoluteFrameCeiling);
    /// <summary>
    /// A null MaxDuration, or one of 12 hours or longer, gives the 12 hour ceiling.
    /// </summary>
    private TimeSpan DurationCeiling => _options.MaxDuration is { } d && d < AbsoluteDurationCeiling ? d : AbsoluteDurationCeiling;

    public bool IsRunning { get; private set; }

    public int FramesTaken { get; private set; }

    public TimelapseStop StoppedBecause { get; private set; }

    /// <summary>
    /// Raised once per frame taken, <b>after</b> <see cref="FramesTaken"/> has been updated for it.
    /// </summary>
    public event EventHandler<int>? FrameTaken;
    public event EventHandler<TimelapseStop>? Ended;

    /// <summary>Raised when a catch-up burst met the per-tick cap with shutters still owed — see <see cref="Tick"/>.</summary>
    public event EventHandler<int>? CaughtUp;

    /// <summary>The exception the capture delegate threw most recently, or null. Kept for diagnostics; the failure itself is reported as a <c>false</c> capture and handled by <see cref="TimelapseOptions.StopOnFailure"/>.</summary>
    public Exception? LastFailure { get; private set; }

    /// <summary>The interval actually used, after clamping a degenerate setting to one second.</summary>
    public TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds));

    /// <summary>
    /// When the next shutter is due, or — once a run ends — the value the finished run left behind.
    /// </summary>
    /// <remarks>
    /// After a run ends this is whatever the last tick left, often a future instant, so it is no
    /// way to ask whether another shutter is coming. Ask <see cref="IsRunning"/> for that. This
    /// value is offered for display and testing.
    /// </remarks>
    public DateTimeOffset NextShutter => _nextShutter;

    /// <summary>
    /// Restarting resets frames and stop reason but leaves LastFailure from the previous run.
    /// </summary>
    public void Start(DateTimeOffset now)
    {
        IsRunning = true;
        FramesTaken = 0;
        StoppedBecause = TimelapseStop.None;
        _startedAt = now;
        // With CaptureImmediately the first Tick at the start instant shoots at once; otherwise
        // the first shutter is one Interval later.
        _nextShutter = _options.CaptureImmediately ? now : now + Interval;
    }

    /// <summary>Takes every shutter that is due at <paramref name="now"/>. Returns the number of frames actually produced.</summary>
    public int Tick(DateTimeOffset now)
    {
        if (!IsRunning) { return 0; }

        int taken = 0, attempts = 0;
        // A cap below 1 would make the loop a no-op that never gets to ask whether time is up.
        int maxAttempts = Math.Max(1, _options.MaxCatchUpFrames);

        // Catches up shutter by shutter: after a 60 second pause with a 5 second interval, 12 are
        // owed and at most MaxCatchUpFrames are taken.
        while (IsRunning && now >= _nextShutter)
        {
            // Limits are checked before every shutter, so a run that hit a limit in an earlier
            // tick still stops before shooting again.
            if (ShouldStopBefore(now)) { break; }
            if (attempts >= maxAttempts)
            {
                // The per-tick cap is reached: the remaining debt is dropped, so the next
                // shutter is anchored to "now" rather than to the backlog.
                _nextShutter = now + Interval;
                CaughtUp?.Invoke(this, attempts);
                break;
            }

            bool success;
            try { success = _capture(); }
            catch (Exception ex) { LastFailure = ex; success = false; }

            // A failed attempt without StopOnFailure still uses up the slot and one of the
            // catch-up attempts, but adds no frame.
            if (!success && _options.StopOnFailure)
            {
                Stop(TimelapseStop.CaptureFailed);
                break;
            }

            if (success)
            {
                FramesTaken++;
                taken++;
                FrameTaken?.Invoke(this, FramesTaken);
            }
            attempts++;
            _nextShutter += Interval;

            if (FramesTaken >= FrameCeiling)
            {
                Stop(TimelapseStop.FrameLimit);
                break;
            }
        }

        // Also checked after the loop, so a tick with no shutter due can still end a run that has
        // passed its time limit.
        if (IsRunning && (now - _startedAt) >= DurationCeiling) { Stop(TimelapseStop.TimeLimit); }
        return taken;
    }

    public void Stop() => Stop(TimelapseStop.Stopped);

    /// <summary>
    /// Only the first stop counts: later calls keep the original reason and do not raise Ended
    /// again.
    /// </summary>
    private void Stop(TimelapseStop because)
    {
        if (!IsRunning) { return; }
        IsRunning = false;
        StoppedBecause = because;
        Ended?.Invoke(this, because);
    }

    private bool ShouldStopBefore(DateTimeOffset now)
    {
        if (FramesTaken >= FrameCeiling) { Stop(TimelapseStop.FrameLimit); return true; }
        if ((now - _startedAt) >= DurationCeiling) { Stop(TimelapseStop.TimeLimit); return true; }
        // Free space is queried before each shutter, never between ticks; the session stops once
        // it drops below MinimumFreeBytes.
        if (_freeBytes is not null && _freeBytes() < _options.MinimumFreeBytes) { Stop(TimelapseStop.OutOfSpace); return true; }
        return false;
    }
}
