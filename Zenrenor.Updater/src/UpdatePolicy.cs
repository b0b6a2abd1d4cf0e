namespace Zenrenor.Updater;

/// <summary>
/// The update policy in force: whether updates run, on which channel, where that came from,
/// whether an organisation's policy locks it, and the feed to read.
/// </summary>
public sealed record UpdatePolicy
{
    public bool Enabled { get; init; } = true;

    public string Channel { get; init; } = UpdateChannels.Stable;

    /// <summary>Where the answer came from, for messages ("policy", "user preference", "default").</summary>
    public string Source { get; init; } = "default";

    public bool IsLockedByPolicy { get; init; }

    /// <summary>The feed URL or folder, or null for the build's own.</summary>
    public string? FeedUrl { get; init; }
}
