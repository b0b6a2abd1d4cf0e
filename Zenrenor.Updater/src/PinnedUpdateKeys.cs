using System.Collections.Generic;
using System.Security.Cryptography;

namespace Zenrenor.Updater;

/// <summary>
/// The public half of the update signing keys compiled into this build.
/// </summary>
/// <remarks>
/// Values are base64-encoded <c>SubjectPublicKeyInfo</c> DER. Filling this in is what
/// gives every app its fixed point for the trust chain to hold from. A build with no keys stays
/// on today's behaviour rather than refusing to run at all.
/// </remarks>
public static class PinnedUpdateKeys
{
    /// <summary>The steady-state release-signing key.</summary>
    public const string ReleaseKeySpkiBase64 =
        "MHYwEAYHKoZIzj0CAQYFK4EEACIDYgAEKxBFVTm4tcN6p0T9s70Dkq/YEdVJjdiIRQC5uzCCp51/+C0hHiVFqq8nNsipqbFebhGyWPmcfp2KgA/9CRsSyPcJepDiCcv01WW5JNW1pVcqyFxv7UwGpVum4Ize/LNC";

    /// <summary>The offline recovery key.</summary>
    public const string RecoveryKeySpkiBase64 =
        "MHYwEAYHKoZIzj0CAQYFK4EEACIDYgAEI94QIi6bJo5Eicrqlh/i99yCZjcP0labfZORK4HOFUKzSjaqR4LSCxidL/d6xwyP5/7Jkbu6bRu91T2KCdKMbLP/Dm9JMnAlZ0VG5X5YbbF3xeuyZph7Z8/x1aXN9gL9";

    /// <summary>
    /// Tries to load one pinned key.
    /// </summary>
    /// <remarks>
    /// Public-key-only import: nothing here can sign, which is exactly what must never be loadable
    /// from an artifact a user downloaded and executes.
    /// </remarks>
    public static bool TryImport(string spkiBase64, out ECDsa? key)
    {
        key = null;

        byte[] der;
        try
        {
            // Malformed base64 reports false instead of throwing, so a bad pinned string only
            // removes that one key.
            der = Convert.FromBase64String(spkiBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        // Every failure path below disposes of this instance. Only on success is ownership handed
        // to the caller, who must dispose of it.
        var imported = ECDsa.Create();
        try
        {
            imported.ImportSubjectPublicKeyInfo(der, out int bytesRead);
            if (bytesRead != der.Length)
            {
                // Trailing bytes are not a key we trust, they are ambiguity we do not want.
                imported.Dispose();
                return false;
            }

            // Only 384-bit keys are accepted, which matches the SHA384 used by the verifier.
            if (imported.KeySize != 384)
            {
                imported.Dispose();
                return false;
            }
        }
        catch (CryptographicException)
        {
            imported.Dispose();
            return false;
        }

        key = imported;
        return true;
    }

    /// <summary>
    /// A stable short identifier for a key, for the manifest's <c>KeyId</c> and for logs.
    /// </summary>
    public static string KeyId(string spkiBase64) =>
        Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(spkiBase64))[..8]).ToLowerInvariant();

    /// <summary>The keys this build trusts for its own package.</summary>
    public static IReadOnlyList<string> Default { get; } =
        new[] { ReleaseKeySpkiBase64, RecoveryKeySpkiBase64 }
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .ToArray();
}
