namespace Zenrenor.Core.Security;

/// <summary>
/// Wraps the library's data key for storage with whatever the operating system offers
/// (DPAPI on Windows, the Keychain on macOS).
/// </summary>
public interface ILibraryKeyProtector
{
    byte[] Protect(byte[] key);

    /// <summary>Throws <see cref="System.Security.Cryptography.CryptographicException"/> when the bytes cannot be unwrapped.</summary>
    byte[] Unprotect(byte[] protectedKey);
}
