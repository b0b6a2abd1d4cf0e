using Zenrenor.Updater;

namespace Zenrenor.App.Services;

/// <summary>What an update check came back with, in words the tray and the bar can show as they are.</summary>
public sealed class UpdateCheckStatus
{
    public string RunningVersion { get; set; } = string.Empty;

    public bool UpToDate { get; set; }

    /// <summary>How far behind this copy is.</summary>
    public UpdateUrgency Lateness { get; set; }

    public UpdateAnnouncement? Announcement { get; set; }

    public string Message { get; set; } = string.Empty;
}

/// <summary>How loudly a known update is spoken of: the quiet tray marker, and the sentence beside it.</summary>
/// <param name="Sentence">Null when there is nothing to say.</param>
public sealed record UpdateAnnouncement(bool QuietMarker, string? Sentence)
{
    public static UpdateAnnouncement For(UpdateUrgency lateness, string availableVersion) => new(
        UpdateStaleness.ShouldShowTheQuietMarker(lateness),
        lateness switch
        {
            UpdateUrgency.Current => null,
            UpdateUrgency.Behind => $"Version {availableVersion} is available.",
            UpdateUrgency.Stale => $"Version {availableVersion} has been available for a while.",
            _ => $"This copy is well behind. Version {availableVersion} will be installed when you next close the app.",
        });
}
