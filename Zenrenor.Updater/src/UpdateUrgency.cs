namespace Zenrenor.Updater;

/// <summary>
/// Ordered from least to most out of date.
/// </summary>
public enum UpdateUrgency
{
    /// <summary>Running the version the feed says is current for this channel.</summary>
    Current,

    /// <summary>Behind the current version.</summary>
    Behind,

    /// <summary>Behind for too long.</summary>
    Stale,

    /// <summary>Too far behind the current version.</summary>
    TooFarBehind,
}
