namespace Zenrenor.App.Settings;

using Zenrenor.Core.Storage;

/// <summary>
/// Moves the paths held in the settings from the old data root to the new one.
/// </summary>
public static class RebrandSettingsMigration
{
    public static AppSettings MoveStoredPaths(AppSettings settings, string oldRoot, string newRoot)
    {
        // A blank StorageFolder is kept as it is, so an unset folder stays unset and is not given
        // the new root.
        var migrated = settings with
        {
            StorageFolder = string.IsNullOrWhiteSpace(settings.StorageFolder)
                ? settings.StorageFolder
                : RebrandIndexMigration.MovePath(settings.StorageFolder, oldRoot, newRoot),
            Recent = [.. settings.Recent.Select(r => r with { Path = RebrandIndexMigration.MovePath(r.Path, oldRoot, newRoot) })],
        };

        return migrated;
    }
}
