using Zenrenor.App.Settings;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Presets;

namespace Zenrenor.App.Services;

/// <summary>
/// Queries the machine for what a capture will probably need, once a second, so the answer is
/// already sitting in the session's warmed state when the user presses the hotkey.
/// </summary>
public sealed class WarmCapturePath : IDisposable
{
    /// <summary>
    /// Both the grace delay and OnDisplaysChanged depend on this being the warm period; a shorter
    /// one would make the tick's overlap guard drop more passes.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How long a fresh launch waits before its first warm.
    /// </summary>
    public static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(30);

    private readonly SnapShell _shell;
    private readonly Timer _timer;
    /// <summary>
    /// Set to 1 while a Tick is inside the warm. It is exchanged atomically, so the timer, WarmNow
    /// and a display change never run two warms at once.
    /// </summary>
    private int _ticking;
    private volatile bool _disposed;

    /// <summary>
    /// Set only by Start. Tick does nothing until it is true, so WarmNow before Start brings up the
    /// timer but warms nothing.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// Set to 1 once the repeating schedule runs. It is read by OnDisplaysChanged to ignore
    /// reconfigurations before warming has begun.
    /// </summary>
    private int _timerRunning;

    /// <summary>
    /// Whether <see cref="Start"/> schedules the first warm after the grace period. True on
    /// Windows 11 and later.
    /// </summary>
    internal Func<bool> GraceWarmingIsWorthIt { get; init; } =
        static () => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    /// <summary>How long <see cref="Start"/> waits before the first warm; defaults to <see cref="StartupGrace"/>.</summary>
    internal TimeSpan Grace { get; init; } = StartupGrace;

    public WarmCapturePath(SnapShell shell)
    {
        ArgumentNullException.ThrowIfNull(shell);
        _shell = shell;
        // Created stopped. Nothing fires until Start or WarmNow calls Change, so construction
        // alone never touches the session.
        _timer = new Timer(_ => Tick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // Unhooked in Dispose; without that the session's topology would keep this instance alive
        // and keep queuing ticks.
        _shell.Session.Topology.Changed += OnDisplaysChanged;
    }

    /// <summary>
    /// Arms warming and, where it is worth it, schedules the first warm after the grace period.
    /// </summary>
    public void Start()
    {
        if (_disposed) return;
        _armed = true;
        if (!GraceWarmingIsWorthIt()) return;
        // The first warm comes after Grace, then once per Interval. On older systems warming waits
        // for WarmNow instead.
        _timer.Change(Grace, Interval);
    }

    /// <summary>
    /// Brings up the repeating warm once; later calls do nothing.
    /// </summary>
    private void StartTimerOnce()
    {
        // Exchange rather than a read then a write, so two racing callers cannot both reset the
        // schedule and push the next tick back.
        if (Interlocked.Exchange(ref _timerRunning, 1) == 1) return;
        _timer.Change(Interval, Interval);
    }

    /// <summary>
    /// Warms immediately and starts the once-per-second schedule from then.
    /// </summary>
    public void WarmNow()
    {
        // Once disposed, a later call must not restart a timer nothing will ever dispose.
        if (_disposed) return;
        StartTimerOnce();
        // Queued, not warmed inline, so the caller does not wait on the warm.
        ThreadPool.QueueUserWorkItem(_ => Tick());
    }

    /// <summary>Used only by the verification script, to get a warmed state without waiting a second.</summary>
    internal void WarmNowAndWaitForTest() => Tick();

    /// <summary>
    /// A display reconfigured, so the configuration the warmed state was built for is gone.
    /// Warm again at once rather than leaving the next capture to take the miss.
    /// </summary>
    private void OnDisplaysChanged(object? sender, EventArgs e)
    {
        // A reconfiguration can arrive as an overlapping burst; the tick's own flag collapses the
        // burst into one pass, and the pass that runs reads the configuration that has changed.
        //
        // And not at all until the timer is running — see StartTimerOnce.
        if (_disposed || Volatile.Read(ref _timerRunning) == 0) return;
        ThreadPool.QueueUserWorkItem(_ => Tick());
    }

    private void Tick()
    {
        // Both flags are checked before the overlap flag is taken, so a disposed or unarmed path
        // never holds _ticking.
        if (_disposed || !_armed) return;
        // A tick from the timer Start set up marks the schedule as running, so display changes are
        // honoured from then on even though StartTimerOnce never ran.
        Volatile.Write(ref _timerRunning, 1);
        // Dropped, not queued, if the last one is still going: the loop overlapping is what would
        // make this unbounded, and the next tick is one second away anyway.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            // Computed here rather than inside PrepareForLikelyCapture, so the session takes the
            // options it is handed and touches nothing else.
            _shell.Session.PrepareForLikelyCapture(OptionsForTheNextCapture());
            // A warm that lands after Dispose would otherwise sit in the session forever:
            // nobody else will ever ask for, or discard, what it held.
            if (_disposed) _shell.Session.DiscardPrepared();
        }
        catch (Exception)
        {
            // Best-effort. A failed warm is exactly what the fallback path is for: the press
            // computes, and behaves as it did before this existed.
        }
        finally
        {
            // Cleared in finally, so a warm that throws does not leave every later tick dropped.
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    /// <summary>
    /// The options the next press would be capturing with. Matches what the triggers themselves
    /// ask — quick capture applied to the configured <c>all-in-one</c> preset —
    /// so what was warmed is what is asked for and the key matches.
    /// </summary>
    internal CaptureOptions OptionsForTheNextCapture()
    {
        // Read fresh on every tick, so a settings change is picked up by the next warm without
        // re-arming.
        AppSettings settings = _shell.Settings.Current;
        // First whose Id is "all-in-one", not First(): that is the preset every trigger captures
        // with.
        CapturePreset fromPreset = _shell.Presets.FirstOrDefault(p => p.Id == "all-in-one")
            ?? _shell.Presets.FirstOrDefault()
            ?? CapturePreset.Defaults[0];
        // Built through the session's own OptionsFor, the same way a press builds them, so the
        // prepared key equals the requested key.
        return _shell.Session.OptionsFor(settings.QuickCapture.ApplyTo(fromPreset, settings.IncludeCursor));
    }

    public void Dispose()
    {
        // A second Dispose returns here and does not dispose the timer or discard twice.
        if (_disposed) return;
        // Set before the timer is disposed, so a tick already in flight sees it and discards what
        // it prepared.
        _disposed = true;
        _shell.Session.Topology.Changed -= OnDisplaysChanged;
        _timer.Dispose();
        // Only these two exception types are swallowed, so that disposal still completes when the
        // session cannot discard; anything else propagates.
        try { _shell.Session.DiscardPrepared(); } catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
    }
}
