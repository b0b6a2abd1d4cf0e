using Avalonia.Threading;
using SkiaSharp;

namespace Zenrenor.App.Services;

/// <summary>
/// Hands back what startup took (v0.5.9 ticket).
///
/// Read plainly, since the next person to read a Dispose block straight
/// after this one may imagine it closes a leak: everything this releases is
/// memory held by decoding and drawing during startup. There is no native
/// resource attached to any of it, so no Dispose applies.
/// <see cref="SKGraphics.PurgeAllCaches"/> releases the caches Skia keeps for
/// decoded images and drawing that nothing holds any more, trading shared
/// work for memory at a moment nobody is looking.
///
/// The collection that follows runs once, two seconds after startup, while
/// nobody has asked for anything — so its pause is not felt by a person
/// waiting on the window.
/// </summary>
public static class MemoryTrim
{
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(2);

    private static bool _scheduled;

    /// <summary>
    /// Arms the trim exactly once per process. Fires at ApplicationIdle
    /// priority after <see cref="SettleDelay"/>, on the dispatcher's own
    /// timer.
    /// </summary>
    public static void AfterStartup()
    {
        // The flag makes repeat calls no-ops, so only one trim is ever queued per process.
        if (_scheduled) return;
        _scheduled = true;
        // ApplicationIdle priority plus the two-second delay keeps the purge and collection behind
        // pending UI work.
        DispatcherTimer.RunOnce(Trim, SettleDelay, DispatcherPriority.ApplicationIdle);
    }

    private static void Trim()
    {
        SKGraphics.PurgeAllCaches();
        // This is an aggressive full collection across every generation. It runs after the Skia
        // purge, so memory freed by that purge can be reclaimed in the same pause.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive);
    }
}
