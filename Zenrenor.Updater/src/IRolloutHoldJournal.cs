namespace Zenrenor.Updater;

/// <summary>
/// Remembers when an installation was first held back for rollout staging.
/// </summary>
public interface IRolloutHoldJournal
{
    /// <summary>
    /// Returns when this installation was first held back for
    /// <paramref name="version"/> if that has been recorded, and otherwise records
    /// <paramref name="now"/> and returns it.
    /// </summary>
    DateTimeOffset FirstHeldBack(string version, DateTimeOffset now);
}
