using System.Security.Cryptography;
using System.Text;

namespace Zenrenor.Core.Library;

/// <summary>
/// Authenticated encryption of the library's free-text columns and thumbnails, and the
/// blind-index key its search tokens are hashed with.
/// </summary>
/// <remarks>
/// Both working keys are derived from the one library key with HKDF, so the cipher key and the
/// blind-index key never coincide. A sealed value is <c>nonce (12) | ciphertext | tag (16)</c>
/// under AES-GCM; a value that was tampered with or sealed under another key fails to open.
/// </remarks>
public sealed class LibraryCrypto
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly byte[] ContentInfo = Encoding.ASCII.GetBytes("Zenrenor library content v1");
    private static readonly byte[] BlindIndexInfo = Encoding.ASCII.GetBytes("Zenrenor library blind index v1");

    private readonly byte[] _libraryKey;
    private readonly byte[] _contentKey;

    public LibraryCrypto(byte[] libraryKey)
    {
        ArgumentNullException.ThrowIfNull(libraryKey);
        if (libraryKey.Length != KeySize)
            throw new ArgumentException($"The library key must be {KeySize} bytes.", nameof(libraryKey));
        _libraryKey = (byte[])libraryKey.Clone();
        _contentKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, _libraryKey, KeySize, info: ContentInfo);
    }

    /// <summary>The key <see cref="BlindIndexTokeniser"/> hashes search tokens with.</summary>
    public byte[] DeriveBlindIndexKey() =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, _libraryKey, KeySize, info: BlindIndexInfo);

    public byte[] Encrypt(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var sealedBytes = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_contentKey, TagSize);
        aes.Encrypt(nonce, plaintext,
            sealedBytes.AsSpan(NonceSize, plaintext.Length),
            sealedBytes.AsSpan(NonceSize + plaintext.Length, TagSize));
        return sealedBytes;
    }

    /// <summary>The plaintext, or null when the bytes are too short, altered, or sealed under another key.</summary>
    public byte[]? TryDecrypt(byte[] sealedBytes)
    {
        if (sealedBytes is null || sealedBytes.Length < NonceSize + TagSize)
            return null;
        var length = sealedBytes.Length - NonceSize - TagSize;
        var plaintext = new byte[length];
        try
        {
            using var aes = new AesGcm(_contentKey, TagSize);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize),
                sealedBytes.AsSpan(NonceSize, length),
                sealedBytes.AsSpan(NonceSize + length, TagSize),
                plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Seals text as UTF-8; null is sealed as empty text.</summary>
    public byte[] EncryptText(string? text) => Encrypt(Encoding.UTF8.GetBytes(text ?? string.Empty));

    public string? TryDecryptText(byte[] sealedBytes) =>
        TryDecrypt(sealedBytes) is { } plaintext ? Encoding.UTF8.GetString(plaintext) : null;
}
