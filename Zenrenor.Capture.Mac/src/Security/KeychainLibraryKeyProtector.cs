using System.Security.Cryptography;
using System.Text;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Security;

namespace Zenrenor.Capture.Mac.Security;

/// <summary>
/// Protects the library keys with a 256-bit master kept in the macOS Keychain, under AES-GCM from
/// the .NET base class library.
///
/// The master is looked up first in the data-protection keychain and then in the legacy one.
///
/// Error mapping: a Keychain that will not answer surfaces as an
/// <see cref="UnauthorizedAccessException"/> and must never cause a regeneration; a blob that is
/// not ours, does not authenticate, or has no master to open it is a
/// <see cref="CryptographicException"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class KeychainLibraryKeyProtector : ILibraryKeyProtector
{
    /// <summary>The service the master key is stored under.</summary>
    private const string Service = "app.screensnip.library-key";
    private const string Account = "library-master-key";

    /// <summary>Envelope version: one byte, then nonce, tag and ciphertext.</summary>
    private const byte Version1 = 1;
    private const int MasterKeyBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private const int ErrSecSuccess = 0;
    private const int ErrSecDuplicateItem = -25299;
    private const int ErrSecItemNotFound = -25300;
    private const int ErrSecMissingEntitlement = -34018;
    private const int ErrSecParam = -50;

    private readonly string _service;
    private readonly string _account;

    public KeychainLibraryKeyProtector()
        : this(Service, AccountFor(Environment.GetEnvironmentVariable("ZENRENOR_DATA_ROOT")))
    {
    }

    /// <summary>
    /// The master key's account, for a data root of its own.
    ///
    /// A separate data root gets its own account, suffixed with a digest of its full path, so two
    /// installs serving different libraries never share a master. Blank and unset keep the
    /// default account name.
    /// </summary>
    internal static string AccountFor(string? dataRoot)
    {
        // A blank or unset root keeps the plain account name, so the default install's master is
        // found under the same name.
        if (string.IsNullOrWhiteSpace(dataRoot)) return Account;
        // The path is made absolute and one trailing separator is trimmed, so "/data" and "/data/"
        // map to the same account. The suffix is the first 8 digest bytes as 16 lowercase hex
        // digits.
        var normalised = Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalised));
        return Account + ":" + Convert.ToHexString(digest.AsSpan(0, 8)).ToLowerInvariant();
    }

    /// <summary>For tests, which must never share the developer's current master key.</summary>
    internal KeychainLibraryKeyProtector(string service, string account)
    {
        _service = service;
        _account = account;
    }

    /// <summary>
    /// Returns opaque ciphertext behind a ScreenSnip-owned header. Non-deterministic per call
    /// (fresh nonce), so not comparison-stable.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">The Keychain would not provide the master.</exception>
    /// <exception cref="CryptographicException">The master key could not be stored in the Keychain.</exception>
    public byte[] Protect(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);

        var master = GetOrCreateMasterKey();
        try
        {
            // Every call draws a fresh nonce. Under AES-GCM a nonce must not repeat under the same
            // key.
            var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
            var ciphertext = new byte[key.Length];
            var tag = new byte[TagBytes];
            using (var aes = new AesGcm(master, TagBytes))
            {
                aes.Encrypt(nonce, key, ciphertext, tag);
                // The layout is byte 0 for the version, bytes 1–12 for the nonce, bytes 13–28 for
                // the tag, then the ciphertext. A 32-byte key becomes a 61-byte blob.
                var blob = new byte[1 + NonceBytes + TagBytes + ciphertext.Length];
                blob[0] = Version1;
                nonce.CopyTo(blob, 1);
                tag.CopyTo(blob, 1 + NonceBytes);
                ciphertext.CopyTo(blob, 1 + NonceBytes + TagBytes);
                return blob;
            }
        }
        finally
        {
            // The master is wiped even when encryption throws.
            CryptographicOperations.ZeroMemory(master);
        }
    }

    /// <exception cref="UnauthorizedAccessException">The Keychain would not provide the master.</exception>
    /// <exception cref="CryptographicException">
    /// The blob is not ours, does not authenticate against the master key, or there is no master
    /// key to open it. The library cannot be opened.
    /// </exception>
    public byte[] Unprotect(byte[] protectedKey)
    {
        ArgumentNullException.ThrowIfNull(protectedKey);
        // The shortest valid blob is 29 bytes, which is an empty key wrapped with no ciphertext.
        if (protectedKey.Length < 1 + NonceBytes + TagBytes)
            throw new CryptographicException("The protected key is too short to be one of ours.");
        if (protectedKey[0] != Version1)
            throw new CryptographicException($"The protected key is format {protectedKey[0]}, which this build cannot read.");

        // Unprotect never creates a master. A missing master fails here instead of producing a new
        // one that could not open existing blobs. Lookup order matches GetOrCreateMasterKey.
        var master = ReadMasterKey(dataProtection: true) ?? ReadMasterKey(dataProtection: false)
            ?? throw new CryptographicException("The master key is not in this user's Keychain, so the library key cannot be unwrapped.");
        try
        {
            var nonce = protectedKey.AsSpan(1, NonceBytes);
            var tag = protectedKey.AsSpan(1 + NonceBytes, TagBytes);
            var ciphertext = protectedKey.AsSpan(1 + NonceBytes + TagBytes);
            var plain = new byte[ciphertext.Length];
            using var aes = new AesGcm(master, TagBytes);
            // A tag mismatch makes Decrypt throw a CryptographicException, so no plaintext is
            // returned for a tampered or foreign blob.
            aes.Decrypt(nonce, ciphertext, tag, plain);
            return plain;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(master);
        }
    }

    /// <exception cref="UnauthorizedAccessException">The Keychain would not provide the master.</exception>
    private byte[] GetOrCreateMasterKey()
    {
        var master = ReadMasterKey(dataProtection: true);
        if (master is not null) return master;

        // A master found only in the legacy keychain is copied into the data-protection keychain.
        var found = ReadMasterKey(dataProtection: false);
        if (found is not null)
        {
            // Whatever status the copy returns, the legacy master is still used and is not removed
            // from the legacy keychain.
            try { _ = Add(found, dataProtection: true); }
            // A failed copy is ignored: the master it returns still opens the library.
            catch (UnauthorizedAccessException) { }
            catch (CryptographicException) { }
            return found;
        }

        var created = RandomNumberGenerator.GetBytes(MasterKeyBytes);
        // The data-protection keychain is tried first, so new masters land there when the build
        // allows it.
        var status = Add(created, dataProtection: true);
        // Builds without the keychain-access-groups entitlement get -34018 or -50 from the
        // data-protection keychain, so the new master goes into the legacy keychain instead.
        if (status is ErrSecMissingEntitlement or ErrSecParam)
            status = Add(created, dataProtection: false);
        // A duplicate means another writer stored a master between the lookup and the insert. The
        // new key is dropped and the stored one read back, so both sides share one master.
        if (status == ErrSecDuplicateItem)
        {
            CryptographicOperations.ZeroMemory(created);
            return ReadMasterKey(dataProtection: true) ?? ReadMasterKey(dataProtection: false)
                ?? throw new CryptographicException("The Keychain reported a duplicate entry it will not return.");
        }
        if (status != ErrSecSuccess)
        {
            CryptographicOperations.ZeroMemory(created);
            throw new CryptographicException($"The master key could not be stored in the Keychain (OSStatus {status}).");
        }
        return created;
    }

    /// <summary>
    /// One lookup, against one keychain. A missing item is null, and so are -34018 and -50 from the
    /// data-protection keychain, which a build without the entitlement gets. Any other failure is
    /// a refusal to answer, not a missing key, and throws rather than let a locked or sleeping Mac
    /// lead to a regenerated master.
    /// </summary>
    private byte[]? ReadMasterKey(bool dataProtection)
    {
        var query = Native.Keychain.BuildQuery(_service, _account, withData: true, dataProtection);
        try
        {
            var status = Native.Keychain.SecItemCopyMatching(query, out var result);
            if (status == ErrSecItemNotFound) return null;
            // These two codes count as missing only for the data-protection keychain. From the
            // legacy keychain they throw.
            if (dataProtection && status is ErrSecMissingEntitlement or ErrSecParam) return null;
            if (status != ErrSecSuccess)
                throw new UnauthorizedAccessException(
                    $"The Keychain would not return the master key (OSStatus {status}). This is a " +
                    "refusal to answer, not a missing key - a locked or sleeping Mac reports -25308 here - so the library key must not be regenerated on the strength of it.");

            // The returned item is released after its bytes are copied, even if copying throws.
            try { return Native.Keychain.CopyBytes(result); }
            finally { if (result != IntPtr.Zero) CoreFoundation.CFRelease(result); }
        }
        finally
        {
            CoreFoundation.CFRelease(query);
        }
    }

    /// <summary>The status of a single insert, which never retries and never overwrites.</summary>
    private int Add(byte[] masterKey, bool dataProtection)
    {
        var attrs = Native.Keychain.BuildAdd(_service, _account, masterKey, dataProtection);
        try
        {
            // An existing item yields a duplicate status and is left untouched.
            return Native.Keychain.SecItemAdd(attrs, out _);
        }
        finally
        {
            CoreFoundation.CFRelease(attrs);
        }
    }
}
