// Stand-in for the OS keystore (ILibraryKeyProtector): this machine has no keystore, so the library key is
// wrapped with AES-GCM under a key kept in a file that only the user can read.
using System.Security.Cryptography;
using Zenrenor.Core.Security;

namespace Zenrenor.StandInHost;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class KeyFileProtector(string keyFile) : ILibraryKeyProtector
{
    byte[] WrappingKey()
    {
        if (File.Exists(keyFile))
        {
            return File.ReadAllBytes(keyFile);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
        byte[] key = RandomNumberGenerator.GetBytes(32);
        using (var file = new FileStream(keyFile, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
        }))
        {
            file.Write(key);
        }
        return key;
    }

    public byte[] Protect(byte[] key)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16], sealedKey = new byte[key.Length];
        using var aes = new AesGcm(WrappingKey(), 16);
        aes.Encrypt(nonce, key, sealedKey, tag);
        return [.. nonce, .. tag, .. sealedKey];
    }

    public byte[] Unprotect(byte[] protectedKey)
    {
        byte[] key = new byte[protectedKey.Length - 28];
        using var aes = new AesGcm(WrappingKey(), 16);
        aes.Decrypt(protectedKey.AsSpan(0, 12), protectedKey.AsSpan(28), protectedKey.AsSpan(12, 16), key);
        return key;
    }
}
