using Zenrenor.App.Settings;
using Zenrenor.Core.Library;

namespace Zenrenor.App.Services;

/// <summary>
/// Tidies up once a day, and never on a schedule that wakes a busy computer.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="RetentionPolicy"/> decides what is old enough and whether retention is on
/// at all. This only decides WHEN, and it decides the time by asking
/// <see cref="InUse"/> rather than by waiting for the clock to say something.
/// </para>
/// <para>
/// A schedule that runs when nothing is happening runs exactly as often - once
/// a day - without ever being noticed.
/// </para>
/// <para>
/// The last time it ran is kept outside this object, not held in memory, so being
/// switched off and back on, or signing out, does not cause an immediate run. And the
/// check waits for five minutes after start-up.
/// </para>
/// </remarks>
public sealed class ScheduledCleanup : IDisposable
{
    /// <summary>How long after start-up the first check runs.</summary>
    public static readonly TimeSpan FirstCheckAfter = TimeSpan.FromMinutes(5);

    /// <summary>How often a check runs after that. A check that finds nothing is cheap.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);

    /// <summary>How long has to pass between actual sweeps.</summary>
    public static readonly TimeSpan SweepEvery = TimeSpan.FromHours(24);

    private readonly RetentionPolicy _retention;
    private readonly Func<DateTimeOffset?> _readLastRun;
    private readonly Action<DateTimeOffset> _writeLastRun;
    private readonly Func<bool> _isAGoodMoment;
    private readonly Action<int>? _announceDeleted;
    private readonly System.Threading.Timer _timer;
    private int _ticking;
    private bool _disposed;

    /// <param name="readLastRun">
    /// Null means it has never run.
    /// </param>
    /// <param name="writeLastRun">Records a completed sweep, including an empty one.</param>
    public ScheduledCleanup(
        RetentionPolicy retention,
        Func<DateTimeOffset?> readLastRun,
        Action<DateTimeOffset> writeLastRun,
        Func<bool>? isAGoodMoment = null,
        Action<int>? announceDeleted = null)
    {
        _retention = retention;
        _readLastRun = readLastRun;
        _writeLastRun = writeLastRun;
        _isAGoodMoment = isAGoodMoment ?? InUse.IsAGoodMoment;
        _announceDeleted = announceDeleted;

        // The timer is created stopped, with an infinite due time and period, so nothing runs
        // until Start is called.
        _timer = new System.Threading.Timer(
            _ => Tick(),
            state: null,
            dueTime: Timeout.InfiniteTimeSpan,
            period: Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// The daily sweep a host starts where it opens the library: the last run is kept in settings, and
    /// a sweep that sent captures to the Recycle Bin says how many on the bar.
    /// </summary>
    public static ScheduledCleanup StartFor(LibraryIndex library, SettingsStore settings)
    {
        var cleanup = new ScheduledCleanup(new RetentionPolicy(library), () => settings.Current.LastCleanupUtc,
            when => settings.Update(s => s with { LastCleanupUtc = when }),
            announceDeleted: deleted => Avalonia.Threading.Dispatcher.UIThread.Post(() => SnapApplication.Bar?.Announce(
                $"{deleted} old capture{(deleted == 1 ? "" : "s")} sent to the Recycle Bin automatically.")));
        cleanup.Start();
        return cleanup;
    }

    /// <summary>Begin checking.</summary>
    public void Start()
    {
        if (_disposed) return;
        // The first tick comes five minutes after Start and then every hour; calling Start again
        // restarts that schedule.
        _timer.Change(FirstCheckAfter, CheckEvery);
    }

    /// <summary>Whether a sweep is due. <see cref="DateTimeOffset"/> compares by instant, so this is right whatever time zone the machine is in.</summary>
    public static bool IsDue(DateTimeOffset? lastRun, DateTimeOffset now)
    {
        if (lastRun is not { } then) return true;
        // A clock set back, or a settings file copied from another machine, must
        // not mean the tidying stays up late forever waiting for now to catch up.
        if (then > now) return true;
        // For example, a run at 09:00 becomes due at 09:00 the next day, exactly 24 hours later.
        return now - then >= SweepEvery;
    }

    /// <summary>
    /// Sweep if it is time and if the machine is not being used.
    /// </summary>
    public void SweepIfDue(DateTimeOffset now)
    {
        if (_disposed) return;

        try
        {
            // The due check comes first because it is cheap and false on most hourly ticks.
            if (!IsDue(_readLastRun(), now)) return;
            // When the moment is not good, no last-run time is written, so the next hourly tick
            // asks again.
            if (!_isAGoodMoment()) return;

            var result = _retention.AutoRunIfConsented();
            // The time is recorded even when retention is off or nothing was deleted, so a sweep
            // is not retried every hour for a day.
            _writeLastRun(now);

            // The user is told only when retention actually ran and deleted at least one item.
            if (result?.Ran == true && result.Deleted > 0) _announceDeleted?.Invoke(result.Deleted);
        }
        catch (Exception)
        {
            // The next tick tries again.
        }
    }

    private void Tick()
    {
        // A sweep of a large library can take longer than the hour between ticks.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        // UTC is passed so that the stored last-run time does not depend on the local offset.
        try { SweepIfDue(DateTimeOffset.UtcNow); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    public void Dispose()
    {
        // The flag is set before the timer is disposed, so a tick already in progress returns
        // early in SweepIfDue.
        _disposed = true;
        _timer.Dispose();
    }
}
