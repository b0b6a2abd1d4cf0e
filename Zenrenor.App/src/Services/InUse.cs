using System.Collections.Concurrent;

namespace Zenrenor.App.Services;

/// <summary>
/// Whether the machine is free enough to have a new version installed over
/// it, so that work in progress is not lost to an installer.
/// </summary>
public static class InUse
{
    /// <summary>How long nothing must have been touched before the moment counts as quiet.</summary>
    public static readonly TimeSpan QuietFor = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Holders are keyed by object identity, so Hold with the same holder a second time only
    /// replaces its reason.
    /// </summary>
    private static readonly ConcurrentDictionary<object, string> Holders = new();

    /// <summary>
    /// Starting from the load time means the first quiet window is measured from start-up, not from
    /// the year 1.
    /// </summary>
    private static long _lastTouchedTicks = DateTime.UtcNow.Ticks;

    /// <summary>Something is running that must not be interrupted by an installer. Natural-length work (a capture, a stitch, an encode) needs no hold - it ends in seconds and the quiet window covers it.</summary>
    public static void Hold(object holder, string why) => Holders[holder] = why;

    /// <remarks>Safe to call with a holder that was never held.</remarks>
    public static void Release(object holder) => Holders.TryRemove(holder, out _);

    /// <summary>The standing reason a holder is holding - <see langword="null"/> when it is not holding at all.</summary>
    internal static string? ReasonFor(object holder) => Holders.TryGetValue(holder, out var why) ? why : null;

    /// <summary>Any interaction counts as being in use, including ones that change nothing else.</summary>
    public static void Touched() =>
        Interlocked.Exchange(ref _lastTouchedTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// Ticks are stored as a long and swapped with Interlocked, so the read and write are each
    /// atomic across threads.
    /// </summary>
    public static DateTime LastTouched => new(Interlocked.Read(ref _lastTouchedTicks), DateTimeKind.Utc);

    /// <summary>Why this is not the moment - <see langword="null"/> when nothing holds it back.</summary>
    public static string? BusyBecause
    {
        get
        {
            if (UnsavedWork.Any)
            {
                return "there is unsaved work open";
            }

            // This returns the first reason found, and when several holders exist the order is
            // whatever the dictionary enumerates.
            foreach (string why in Holders.Values)
            {
                return why;
            }

            return null;
        }
    }

    /// <summary>
    /// Is this an acceptable moment to restart the whole product?
    /// Unsaved annotation work and a standing holder both say no
    /// outright; otherwise the answer depends on how long it has been
    /// since anything was touched.
    /// </summary>
    /// <remarks>
    /// Callers must hold the result no longer than they hold the moment
    /// to act - re-check at the point of use rather than passing a stale
    /// answer around.
    /// </remarks>
    public static bool IsAGoodMoment(DateTime utcNow, TimeSpan? quietFor = null)
    {
        if (UnsavedWork.Any || !Holders.IsEmpty)
        {
            return false;
        }

        TimeSpan idle = utcNow - LastTouched;
        // A touch stamped later than utcNow, for example from a clock set backwards, counts as not
        // quiet rather than idle.
        if (idle < TimeSpan.Zero)
        {
            return false;
        }

        // The boundary is inclusive: with the default of 2 minutes, an idle time of exactly 120
        // seconds counts as a good moment.
        return idle >= (quietFor ?? QuietFor);
    }

    public static bool IsAGoodMoment() => IsAGoodMoment(DateTime.UtcNow);

    /// <summary>Forgets every holder and starts the quiet window over, so idle tests do not see one another.</summary>
    internal static void ResetForTests()
    {
        Holders.Clear();
        Touched();
    }
}
