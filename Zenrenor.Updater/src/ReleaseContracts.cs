namespace Zenrenor.Updater;

/// <summary>
/// What an application run is <i>entitled</i> to believe about the release it is verifying.
/// These values ride ahead of the transport rather than being parsed out of it: the
/// transport's own feed can be exactly what is being attacked.
/// </summary>
public sealed record ExpectedRelease
{
    /// <summary><c>MITERIO-Connect</c> or <c>MITERIO-Snap</c>: which software the transport is after.</summary>
    public required string AppId { get; init; }

    /// <summary>The channel that app follows, so one app's feed cannot drift to the other's.</summary>
    public required string Channel { get; init; }

    /// <summary>The release this updater was asked to deliver, exactly as the feed stated it.</summary>
    public required string Version { get; init; }

    /// <summary>
    /// The package's file name, which is what the manifest names (the signed manifest
    /// covers the file name, not only size and hash).
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>
    /// The version already running, for the downgrade/replay check. Inside the signed
    /// manifest, a perfectly genuine old release is still a downgrade.
    /// </summary>
    public required string RunningVersion { get; init; }
}

/// <summary>
/// What a transport learned from its feed, unverified. Exists so that a network path can never
/// hand the updater something it could mistake for a verified fact.
/// </summary>
public sealed record OfferedRelease
{
    /// <summary>
    /// Unlike ExpectedRelease, these fields come straight from the feed and carry no signature, so
    /// they must not be trusted on their own.
    /// </summary>
    public required string AppId { get; init; }
    public required string Channel { get; init; }
    public required string Version { get; init; }
    public required string FileName { get; init; }

    /// <summary>
    /// The hash the feed <i>claims</i> for the download, if it states one at all. This can
    /// accelerate a redundant check; it is never the thing that is verified.
    /// </summary>
    public string? AdvertisedSha256 { get; init; }
}
