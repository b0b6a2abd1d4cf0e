using System.Security.Cryptography;

namespace Zenrenor.Updater;

/// <summary>
/// Judges whether a package offered by the network is one this build will apply.
/// </summary>
public sealed class PinnedKeyVerifier
{
    private readonly IReadOnlyList<string> _pinnedKeys;

    public PinnedKeyVerifier() : this(PinnedUpdateKeys.Default)
    {
    }

    public PinnedKeyVerifier(IReadOnlyList<string> pinnedKeysSpkiBase64)
    {
        // The list is held as given. An empty list makes HasTrustRoot false, and every Verify call
        // then rejects with NoPinnedKey.
        _pinnedKeys = pinnedKeysSpkiBase64;
    }

    /// <summary>
    /// Whether this build carries any key at all.
    /// </summary>
    /// <remarks>
    /// An unpinned build must report <see cref="UpdateRejection.NoPinnedKey"/>, which is the
    /// predicate that forces self-update off, rather than a generic rejection.
    /// </remarks>
    public bool HasTrustRoot => _pinnedKeys.Count > 0;

    /// <param name="packagePath">The downloaded package on disk.</param>
    /// <param name="signatureJson">
    /// The <c>&lt;File&gt;.sig</c> document exactly as the feed served it, <c>null</c> if the feed
    /// offered none.
    /// </param>
    public UpdateVerdict Verify(string packagePath, string? signatureJson, ExpectedRelease expected)
    {
        // Checked before the signature is even looked at, so an unpinned build reports NoPinnedKey
        // rather than any other rejection.
        if (!HasTrustRoot)
        {
            return UpdateVerdict.Reject(
                UpdateRejection.NoPinnedKey,
                "This build has no update signing key pinned into it, so no update can be trusted. "
                + "Self-update stays off until the release key is generated and pinned.");
        }

        if (string.IsNullOrWhiteSpace(signatureJson))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.Unsigned,
                "No signature was served for " + expected.FileName + ". "
                + "A package with only a checksum proves it arrived intact from the server, not "
                + "that we are the ones who built it.");
        }

        if (!UpdateSignature.TryParse(signatureJson, out UpdateSignature? signature) || signature is null)
        {
            return UpdateVerdict.Reject(
                UpdateRejection.MalformedSignature,
                "The signature file for " + expected.FileName + " could not be read.");
        }

        // The algorithm name must match exactly, using ordinal case. Anything else is refused
        // before any key is tried.
        if (!string.Equals(signature.Algorithm, "ECDSA-P384-SHA384", StringComparison.Ordinal))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.UnsupportedAlgorithm,
                $"The signature claims algorithm '{signature.Algorithm ?? "(none)"}'. This build only "
                + $"accepts {"ECDSA-P384-SHA384"}, so a weaker algorithm cannot be chosen for us.");
        }

        if (string.IsNullOrWhiteSpace(signature.Manifest) || string.IsNullOrWhiteSpace(signature.Signature))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.MalformedSignature,
                "The signature file is missing the manifest or the signature itself.");
        }

        byte[] manifestBytes;
        byte[] signatureBytes;
        try
        {
            manifestBytes = Convert.FromBase64String(signature.Manifest);
            signatureBytes = Convert.FromBase64String(signature.Signature);
        }
        catch (FormatException)
        {
            return UpdateVerdict.Reject(
                UpdateRejection.MalformedSignature,
                "The signature file is not valid base64.");
        }

        // Nothing in the manifest is read before this point. App, channel, version and file are
        // all parsed only from bytes that verified under a pinned key.
        if (!SignedByAPinnedKey(manifestBytes, signatureBytes))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.NotSignedByPinnedKey,
                "The update for " + expected.FileName + " is not signed by a key this build trusts. "
                + "It will not be applied.");
        }

        // The signature is now trusted, so the manifest inside it is genuine and every reason
        // below is a statement about our own release rather than an attacker's.
        if (!UpdateManifest.TryParse(manifestBytes, out UpdateManifest? manifest) || manifest is null)
        {
            return UpdateVerdict.Reject(
                UpdateRejection.MalformedManifest,
                "The signed manifest is not in a form this build understands.");
        }

        // AppId is compared by ordinal, case-sensitive match. Channel and FileName below ignore
        // case.
        if (!string.Equals(manifest.AppId, expected.AppId, StringComparison.Ordinal))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.WrongApp,
                $"The signed manifest is for '{manifest.AppId}', not '{expected.AppId}'.");
        }

        if (!string.Equals(manifest.Channel, expected.Channel, StringComparison.OrdinalIgnoreCase))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.WrongChannel,
                $"The signed manifest is for the {manifest.Channel} channel, but this machine "
                + $"follows {expected.Channel}.");
        }

        // The feed's version string must equal the signed one exactly, so "1.2" and "1.2.0" are
        // treated as different here even though Version.Parse treats them as equal.
        if (!string.Equals(manifest.Version, expected.Version, StringComparison.Ordinal))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.WrongVersion,
                $"The feed offered {expected.Version} but the signature covers {manifest.Version}.");
        }

        // Only runs after the exact-match check, so manifest.Version is also the version the feed
        // offered.
        if (IsNotNewerThanRunning(manifest.Version, expected.RunningVersion))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.Replay,
                $"The signed release is version {manifest.Version}, which is not newer than the "
                + $"version already running ({expected.RunningVersion}). Replaying an old, validly-"
                + "signed build is refused even though the signature is genuine; the way back from a "
                + "bad release is a roll-forward release, not a replay.");
        }

        if (!string.Equals(manifest.FileName, expected.FileName, StringComparison.OrdinalIgnoreCase))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.WrongFile,
                $"The signature covers '{manifest.FileName}' but the downloaded file is "
                + $"'{expected.FileName}'. A signature is not transferable between files.");
        }

        // File checks come last, so every earlier rejection works without the package being on
        // disk.
        if (!File.Exists(packagePath))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.PackageMissing,
                "The package was not found at " + packagePath + ".");
        }

        var onDisk = new FileInfo(packagePath);
        // The size is compared before hashing, so a wrong-length file fails without reading all of
        // it.
        if (onDisk.Length != manifest.Size)
        {
            return UpdateVerdict.Reject(
                UpdateRejection.SizeMismatch,
                $"The package is {onDisk.Length:N0} bytes; the signature covers {manifest.Size:N0}.");
        }

        string actualSha = Sha256Hex(packagePath);
        // The comparison goes through bytes, so letter case in the signed hex does not matter.
        // FixedTimeEquals returns false when the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(actualSha),
                HexOrEmpty(manifest.Sha256)))
        {
            return UpdateVerdict.Reject(
                UpdateRejection.HashMismatch,
                $"The package on disk does not match the signed hash. Signed {manifest.Sha256}, "
                + $"got {actualSha}.");
        }

        return UpdateVerdict.Approve(manifest);
    }

    /// <summary>
    /// True when the signature checks out under at least one pinned key.
    /// </summary>
    /// <remarks>
    /// Every pinned key is tried on every verification, so keeping the recovery key pinned keeps
    /// this code live rather than compiled and never exercised.
    /// </remarks>
    private bool SignedByAPinnedKey(byte[] manifestBytes, byte[] signatureBytes)
    {
        // Keys that fail to import are skipped, so one bad entry does not stop the others from
        // being tried. The first key that verifies ends the loop.
        foreach (string spki in _pinnedKeys)
        {
            if (!PinnedUpdateKeys.TryImport(spki, out ECDsa? publicKey) || publicKey is null)
            {
                continue;
            }

            using (publicKey)
            {
                bool valid;
                try
                {
                    // The signature is expected as raw r||s (P1363), not DER, over SHA-384 of the
                    // manifest bytes.
                    valid = publicKey.VerifyData(
                        manifestBytes,
                        signatureBytes,
                        HashAlgorithmName.SHA384,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                }
                catch (CryptographicException)
                {
                    // A key of the wrong size or an exotic encoding: not this one, try the next.
                    valid = false;
                }

                if (valid)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsNotNewerThanRunning(string offeredVersion, string runningVersion)
    {
        if (!Version.TryParse(offeredVersion, out Version? offered)
            || !Version.TryParse(runningVersion, out Version? running))
        {
            // Cannot compare, so refuse rather than guess. A genuine release with an odd version
            // string is re-cut, which is cheap; a downgrade is not.
            return true;
        }

        // Equal versions count as not newer. For example, offered 2.1.0 against running 2.1.0 is
        // refused as a replay.
        return offered <= running;
    }

    private static byte[] HexOrEmpty(string hex)
    {
        try
        {
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            // An empty hash can never equal a real one, so it correctly fails the comparison.
            return [];
        }
    }

    public static string Sha256Hex(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Lowercase hex, 64 characters, for messages. The comparison itself does not depend on
        // case.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
