using System.Security.Cryptography;

namespace Zenrenor.Updater.Licensing;

/// <summary>
/// The public half of the key that signs licences -- carried in this file as source rather
/// than as a sidecar file.
///
/// <para>
/// <b>Today this is empty.</b> With no key pinned, <see cref="LicenceVerifier"/> rejects
/// <em>every</em> document with <see cref="LicenceRejection.NoPinnedKey"/>, while
/// <see cref="LicenceSeam.Check"/> still tells the difference between "no licence
/// here at all" and "a licence that cannot be trusted".
/// </para>
/// </summary>
public static class PinnedLicenceKeys
{
    /// <summary>
    /// The licence key, if this build has one; <c>null</c> when none is pinned. When a key
    /// exists, it is added to <see cref="Default"/> <em>here</em>, and nowhere else.
    /// </summary>
    public const string? ReleaseKeySpkiBase64 = null;

    /// <summary>
    /// Imports a pinned key, or <c>false</c> for one that will not import or is not a
    /// P-384 key.
    /// </summary>
    public static bool TryImport(string spkiBase64, out ECDsa? key)
    {
        // Set up front so every false return leaves key null.
        key = null;

        byte[] der;
        try
        {
            der = Convert.FromBase64String(spkiBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(der, out var read);
            // Trailing bytes after the SubjectPublicKeyInfo, or a curve other than 384-bit, both
            // refuse the key.
            if (read != der.Length || ecdsa.KeySize != 384)
            {
                ecdsa.Dispose();
                return false;
            }
        }
        catch (CryptographicException)
        {
            ecdsa.Dispose();
            return false;
        }

        // Ownership passes to the caller, which must dispose it.
        key = ecdsa;
        return true;
    }

    /// <summary>
    /// Null and blank entries are dropped, so while the release key is null this list is empty.
    /// </summary>
    public static IReadOnlyList<string> Default { get; } =
        new[] { ReleaseKeySpkiBase64 }.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k!).ToArray();
}
