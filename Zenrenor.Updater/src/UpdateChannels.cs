namespace Zenrenor.Updater;

/// <summary>
/// Channel names in their one canonical spelling.
/// </summary>
public static class UpdateChannels
{
    public const string Stable = "stable";

    /// <summary>Null or blank is <see cref="Stable"/>; anything else is trimmed and lower-cased.</summary>
    public static string Normalise(string? channel) =>
        string.IsNullOrWhiteSpace(channel) ? Stable : channel.Trim().ToLowerInvariant();
}
