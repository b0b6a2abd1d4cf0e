using System;
using System.Collections.Generic;

namespace Zenrenor.App.Sharing;

/// <summary>
/// Process-local "Share without scanning" snooze.
///
/// Scope is deliberately narrow: one same-process lapse window (30m / 1h /
/// 2h). Off by default — the user must choose it; nothing snoozes silently.
/// It is never persisted: an expired or absent snooze means no snooze.
/// </summary>
public static class ShareGateSnooze
{
    /// <summary>
    /// MinValue means no window: every real time compares later, so IsActive is false until For
    /// arms it, and Clear returns here.
    /// </summary>
    private static DateTime _untilUtc = DateTime.MinValue;
    private static readonly IReadOnlyList<int> _offeredMinutes = Array.AsReadOnly(new[] { 30, 60, 120 });

    /// <summary>The offered lapse windows in minutes.</summary>
    public static IReadOnlyList<int> OfferedMinutes => _offeredMinutes;

    /// <summary>Injectable seam: when this returns false the snooze is
    /// treated as never allowed — IsActive() is false and For() cannot arm.
    /// The UntilUtc accessor reports the raw window independently.
    /// Defaults allow.</summary>
    public static Func<bool> Allowed { get; set; } = () => true;

    /// <summary>The exact window end (UTC). Independent of
    /// <see cref="Allowed"/> (like Clear() — this is state inspection, not
    /// arming).</summary>
    public static DateTime UntilUtc => _untilUtc;

    /// <summary>True when a snooze window is allowed and still open.</summary>
    public static bool IsActive(DateTime utcNow)
    {
        // Allowed is checked on every call, so revoking it ends an open window at once without
        // touching _untilUtc.
        return Allowed() && utcNow < _untilUtc;
    }

    public static bool IsActive()
    {
        return IsActive(DateTime.UtcNow);
    }

    /// <summary>Arm the window. Extends an existing one if it would end later
    /// (re-arming never shortens). Ignored for non-positive minutes.</summary>
    public static void For(int minutes, DateTime utcNow)
    {
        if (!Allowed())
        {
            return;
        }

        // Zero or negative minutes would give an end at or before now; returning keeps the window
        // unchanged.
        if (minutes <= 0)
        {
            return;
        }
        var until = utcNow.AddMinutes(minutes);
        // Only a later end is stored: arming 30 minutes while 2 hours remain leaves the 2-hour end
        // in place.
        if (until > _untilUtc)
        {
            _untilUtc = until;
        }
    }

    public static void For(int minutes)
    {
        For(minutes, DateTime.UtcNow);
    }

    /// <summary>Drop any snooze now.</summary>
    public static void Clear()
    {
        // Not gated by Allowed, so a snooze can always be dropped even after arming is disallowed.
        _untilUtc = DateTime.MinValue;
    }

    /// <summary>Remaining window (zero when not active) — for the
    /// acknowledgement line in the UI. `IsActive(now)` stays the single
    /// arming truth; this is pure presentation over the same `_untilUtc`.</summary>
    public static TimeSpan Remaining(DateTime utcNow)
    {
        // Going through IsActive keeps an expired or disallowed window at zero instead of a
        // negative span.
        if (!IsActive(utcNow))
        {
            return TimeSpan.Zero;
        }

        return _untilUtc - utcNow;
    }
}
