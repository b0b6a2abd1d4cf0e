namespace Zenrenor.Updater;

/// <summary>
/// When an offered update is old enough that settling it at the next exit
/// beats asking politely.
/// </summary>
public static class UpdateStaleness
{
    /// <summary>A week of missed tray offers is long enough to try quietly again.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(7);

    /// <summary>A month of the same is as long as the tray will be patient for.</summary>
    public static readonly TimeSpan TooFarBehindAfter = TimeSpan.FromDays(30);

    /// <summary>Releases missed before routine correction is offered through the tray.</summary>
    public const int StaleAfterReleases = 2;

    /// <summary>Releases missed before the prompt presents an explicit decision.</summary>
    public const int TooFarBehindAfterReleases = 4;

    /// <summary>
    /// Releases behind and days since the last tray offer both move the answer.
    /// </summary>
    public static UpdateUrgency Judge(int missedReleases, TimeSpan behindFor)
    {
        // Zero or negative missed releases means current, whatever the elapsed time says.
        if (missedReleases <= 0)
        {
            return UpdateUrgency.Current;
        }

        // A negative span, such as from a clock moved backwards, counts as no waiting rather than
        // being compared raw.
        var waited = behindFor < TimeSpan.Zero ? TimeSpan.Zero : behindFor;

        // Either measure alone is enough: 4 releases after one day, or 30 days with one release,
        // both grade TooFarBehind.
        if (missedReleases >= TooFarBehindAfterReleases || waited >= TooFarBehindAfter)
        {
            return UpdateUrgency.TooFarBehind;
        }

        // Checked after the worse grade so that, for example, 5 releases grades TooFarBehind
        // rather than Stale.
        if (missedReleases >= StaleAfterReleases || waited >= StaleAfter)
        {
            return UpdateUrgency.Stale;
        }

        // One missed release inside a week, such as 1 release and 3 days, stays Behind.
        return UpdateUrgency.Behind;
    }

    /// <summary>
    /// Whether the prompt stops asking and settles the update at the next exit.
    /// Only the worst grade does this: settling is the one thing done without
    /// asking, so it must be reserved for installations that are genuinely left
    /// behind.
    /// </summary>
    public static bool ShouldSettleForNextExit(UpdateUrgency urgency) =>
        urgency == UpdateUrgency.TooFarBehind;

    /// <summary>
    /// Whether the tray shows its quiet marker for this grade.
    /// </summary>
    public static bool ShouldShowTheQuietMarker(UpdateUrgency urgency) =>
        urgency is UpdateUrgency.Stale or UpdateUrgency.TooFarBehind;
}
