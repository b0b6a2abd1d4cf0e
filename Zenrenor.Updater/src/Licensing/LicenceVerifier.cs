using System.Security.Cryptography;

namespace Zenrenor.Updater.Licensing;

/// <summary>
/// Decides whether a signed licence document may be trusted. The default answer is
/// <i>Reject</i>.
/// </summary>
public sealed class LicenceVerifier
{
    private readonly IReadOnlyList<string> _pinnedKeys;

    /// <summary>Verifies against the keys this build has pinned into its own binary.</summary>
    public LicenceVerifier()
        : this(PinnedLicenceKeys.Default) { }

    /// <summary>
    /// Verifies against <paramref name="pinnedKeysSpkiBase64"/>, each SubjectPublicKeyInfo
    /// encoded as base64. A licence is approved when any one of them verifies it.
    /// </summary>
    public LicenceVerifier(IReadOnlyList<string> pinnedKeysSpkiBase64)
    {
        _pinnedKeys = pinnedKeysSpkiBase64;
    }

    /// <summary>
    /// Whether any key is pinned at all -- the precondition
    /// for this verifier having any chance of approving anything.
    /// </summary>
    public bool HasTrustRoot => _pinnedKeys.Count > 0;

    /// <summary>
    /// Verifies a signed licence document -- <see cref="SignedLicence.ToJson"/>'s output,
    /// or the same bytes read back off disk. Nothing in here touches the disk or the network.
    /// </summary>
    public LicenceVerdict Verify(string signedLicenceJson, string expectedProductId)
    {
        // Checked first so a build with no keys reports that, whatever the document holds.
        if (!HasTrustRoot)
        {
            return LicenceVerdict.Reject(LicenceRejection.NoPinnedKey,
                "This build has no licence key pinned into it, so no licence can be trusted.");
        }

        if (string.IsNullOrWhiteSpace(signedLicenceJson))
        {
            return LicenceVerdict.Reject(LicenceRejection.Unsigned, "No licence document was supplied.");
        }

        if (!SignedLicence.TryParse(signedLicenceJson, out var signed) || signed is null)
        {
            return LicenceVerdict.Reject(LicenceRejection.MalformedDocument,
                "The licence document could not be read.");
        }

        // Ordinal and exact: a null, differently cased or other algorithm name is refused before
        // any key is used.
        if (!string.Equals(signed.Algorithm, SignedLicence.RequiredAlgorithm, StringComparison.Ordinal))
        {
            return LicenceVerdict.Reject(LicenceRejection.UnsupportedAlgorithm,
                $"The licence claims algorithm '{signed.Algorithm ?? "(none)"}'. This build only accepts " +
                $"{SignedLicence.RequiredAlgorithm}.");
        }

        if (string.IsNullOrWhiteSpace(signed.Manifest) || string.IsNullOrWhiteSpace(signed.Signature))
        {
            return LicenceVerdict.Reject(LicenceRejection.MalformedDocument,
                "The licence document is missing the manifest or the signature itself.");
        }

        byte[] manifestBytes;
        byte[] signatureBytes;
        try
        {
            manifestBytes = Convert.FromBase64String(signed.Manifest);
            signatureBytes = Convert.FromBase64String(signed.Signature);
        }
        catch (FormatException)
        {
            return LicenceVerdict.Reject(LicenceRejection.MalformedDocument,
                "The licence document is not valid base64.");
        }

        // The signature is checked over the raw decoded bytes before they are parsed, so unsigned
        // content never reaches the manifest parser.
        if (!SignedByAPinnedKey(manifestBytes, signatureBytes))
        {
            return LicenceVerdict.Reject(LicenceRejection.NotSignedByPinnedKey,
                "This licence is not signed by a key this build trusts.");
        }

        // The answer comes from the signed bytes themselves, parsed only after the signature held.
        if (!LicenceManifest.TryParse(manifestBytes, out var manifest) || manifest is null)
        {
            return LicenceVerdict.Reject(LicenceRejection.MalformedManifest,
                "The signed manifest is not in a form this build understands.");
        }

        // Ordinal comparison, so "180dsnap" does not match "180DSnap".
        if (!string.Equals(manifest.ProductId, expectedProductId, StringComparison.Ordinal))
        {
            return LicenceVerdict.Reject(LicenceRejection.ProductMismatch,
                $"This licence is for '{manifest.ProductId}', not '{expectedProductId}'.");
        }

        return LicenceVerdict.Approve(manifest);
    }

    /// <summary>
    /// True as soon as any one pinned key verifies; an empty list always gives false.
    /// </summary>
    private bool SignedByAPinnedKey(byte[] manifestBytes, byte[] signatureBytes)
    {
        foreach (var spkiBase64 in _pinnedKeys)
        {
            if (!PinnedLicenceKeys.TryImport(spkiBase64, out var key) || key is null)
            {
                continue; // A malformed pinned key fails safe.
            }

            using (key)
            {
                try
                {
                    // P1363 fixed-field format expects r||s of 48 bytes each for P-384, 96 in all;
                    // a DER-encoded signature does not verify here.
                    if (key.VerifyData(manifestBytes, signatureBytes,
                            HashAlgorithmName.SHA384, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    {
                        return true;
                    }
                }
                catch (CryptographicException)
                {
                    // Not signed by this key. Try the next one.
                }
            }
        }

        return false;
    }
}
