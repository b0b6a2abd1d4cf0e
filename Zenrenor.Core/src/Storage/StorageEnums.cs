namespace Zenrenor.Core.Storage;

/// <summary>How far the one-time rebrand migration of the data folder has got.</summary>
public enum MigrationPhase
{
    NotStarted,
    Copying,
    Copied,
    Verified,
    Complete,
}

/// <summary>The cloud sync client that owns a folder, if any.</summary>
public enum SyncService
{
    None,
    OneDrive,
    GoogleDrive,
    Dropbox,
    ICloudDrive,
}
