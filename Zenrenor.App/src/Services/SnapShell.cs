using Zenrenor.App.Settings;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Storage;

namespace Zenrenor.App.Services;

/// <summary>
/// The running app's services, built once from the host's <see cref="SnapStartup"/> by
/// <see cref="SnapApplication"/>, plus what the app itself keeps: the shortcuts, the guide
/// makers and the captures recorded in this run.
/// </summary>
public sealed class SnapShell : SnapServices
{
    /// <summary>The most the recent list keeps.</summary>
    private const int MostRecent = 20;

    public required ShortcutBinder Shortcuts { get; init; }

    public Action? MakeGuide { get; set; }

    public Action<IReadOnlyList<string>>? MakeGuideFromCaptures { get; set; }

    /// <summary>The presets in force, read fresh from the settings each time.</summary>
    public IReadOnlyList<CapturePreset> Presets => Settings.Current.EffectivePresets;

    /// <summary>Where captures go: the managed folder, the person's choice, or the default.</summary>
    public string EffectiveStorageFolder =>
        Policy.EffectiveStorageFolder(Settings.Current.StorageFolder, CaptureStore.DefaultRootFolder());

    /// <summary>The file most recently recorded in this run, or null before the first.</summary>
    public string? LastCapturePath { get; private set; }

    /// <summary>Raised after a capture or a file has been added to the recent list.</summary>
    public event EventHandler? CaptureRecorded;

    /// <summary>Records a finished capture; one that was not stored is passed over.</summary>
    public void Record(RoutedCapture? routed)
    {
        if (routed?.Stored is { } stored)
        {
            RecordFile(stored.Path);
        }
    }

    /// <summary>Puts a file at the top of the recent list and makes it the last capture.</summary>
    public void RecordFile(string path)
    {
        LastCapturePath = path;
        Settings.Update(current => current with
        {
            Recent = [new RecentCapture { Path = path, Taken = DateTimeOffset.Now },
                .. current.Recent.Where(r => !string.Equals(r.Path, path, StringComparison.Ordinal)).Take(MostRecent - 1)]
        });
        CaptureRecorded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Drops recent entries whose files are gone. Writes only when something was dropped.</summary>
    public void PruneRecent()
    {
        var recent = Settings.Current.Recent;
        if (recent.All(r => File.Exists(r.Path)))
        {
            return;
        }
        Settings.Update(current => current with { Recent = [.. current.Recent.Where(r => File.Exists(r.Path))] });
    }
}
