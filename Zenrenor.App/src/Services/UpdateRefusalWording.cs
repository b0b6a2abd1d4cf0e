namespace Zenrenor.App.Services;

/// <summary>Why an update was refused, as the end of a sentence the tray can show.</summary>
public static class UpdateRefusalWording
{
    /// <param name="rejection">An <c>UpdateRejection</c> name, as the update history keeps it.</param>
    public static string Sentence(string rejection) => rejection switch
    {
        "NoPinnedKey" => "this copy has no key to check updates against",
        "Unsigned" => "the update was not signed",
        "MalformedSignature" or "UnsupportedAlgorithm" or "NotSignedByPinnedKey"
            => "the update's signature did not check out",
        "MalformedManifest" => "the update's description could not be read",
        "HashMismatch" or "SizeMismatch" or "FileNameMismatch" or "WrongFile" or "UnsafeFileName" or "PackageMissing"
            => "the downloaded update did not match what was published",
        "AppIdMismatch" or "WrongApp" => "the update was for a different app",
        "ChannelMismatch" or "WrongChannel" => "the update was for a different channel",
        "VersionMismatch" or "WrongVersion" => "the update did not carry the version it claimed",
        "DowngradeRefused" or "Replay" => "the update offered an older version",
        "UpdatesDisabled" => "updates are turned off",
        "ManagedInstall" => "your organisation manages updates on this computer",
        "FeedUnavailable" => "the update server could not be reached",
        _ => "the update was refused (" + rejection + ")",
    };
}
