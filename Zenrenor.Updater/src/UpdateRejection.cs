/*
 * Reasons an update can be refused; None comes first, so it is the default zero value.
 */
namespace Zenrenor.Updater;

public enum UpdateRejection
{
    None,
    NoPinnedKey,
    Unsigned,
    MalformedSignature,
    UnsupportedAlgorithm,
    MalformedManifest,
    NotSignedByPinnedKey,
    HashMismatch,
    SizeMismatch,
    FileNameMismatch,
    AppIdMismatch,
    ChannelMismatch,
    VersionMismatch,
    DowngradeRefused,
    PackageMissing,
    UpdatesDisabled,
    ManagedInstall,
    FeedUnavailable,
    UnsafeFileName,
    /// <summary>
    /// Each alias shares an earlier member's value, so WrongApp equals AppIdMismatch and ToString
    /// may print either name.
    /// </summary>
    WrongApp = AppIdMismatch,
    WrongChannel = ChannelMismatch,
    WrongVersion = VersionMismatch,
    Replay = DowngradeRefused,
    WrongFile = FileNameMismatch,
}
