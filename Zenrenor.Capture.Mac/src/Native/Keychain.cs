using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>
/// Security.framework generic-password items: the query and attribute dictionaries and the two
/// item calls. Every dictionary returned here is +1 and released by the caller with CFRelease.
/// </summary>
[SupportedOSPlatform("macos")]
internal static partial class Keychain
{
    private const string Library = "/System/Library/Frameworks/Security.framework/Security";

    [LibraryImport(Library)]
    internal static partial int SecItemCopyMatching(IntPtr query, out IntPtr result);

    [LibraryImport(Library)]
    internal static partial int SecItemAdd(IntPtr attributes, out IntPtr result);

    private static IntPtr Key(string name)
    {
        var value = CoreFoundation.Exported(Library, name);
        return value != IntPtr.Zero ? value : throw new EntryPointNotFoundException($"{name} is not exported by Security.framework.");
    }

    /// <summary>Finds the one generic password under service and account, with its data when asked.</summary>
    internal static IntPtr BuildQuery(string service, string account, bool withData, bool dataProtection)
    {
        var query = Item(service, account, dataProtection);
        if (withData)
        {
            CoreFoundation.CFDictionarySetValue(query, Key("kSecReturnData"), CoreFoundation.True);
            CoreFoundation.CFDictionarySetValue(query, Key("kSecMatchLimit"), Key("kSecMatchLimitOne"));
        }
        return query;
    }

    /// <summary>A new generic password holding <paramref name="secret"/>.</summary>
    internal static IntPtr BuildAdd(string service, string account, byte[] secret, bool dataProtection)
    {
        var attributes = Item(service, account, dataProtection);
        CoreFoundation.SetAndRelease(attributes, Key("kSecValueData"), CoreFoundation.CreateData(secret));
        return attributes;
    }

    /// <summary>The bytes of a CFData returned by <see cref="SecItemCopyMatching"/>.</summary>
    internal static byte[] CopyBytes(IntPtr cfData)
    {
        if (cfData == IntPtr.Zero)
            throw new CryptographicException("The Keychain answered without returning the item's data.");
        return CoreFoundation.DataBytes(cfData);
    }

    private static IntPtr Item(string service, string account, bool dataProtection)
    {
        var item = CoreFoundation.CreateMutableDictionary();
        CoreFoundation.CFDictionarySetValue(item, Key("kSecClass"), Key("kSecClassGenericPassword"));
        CoreFoundation.SetAndRelease(item, Key("kSecAttrService"), CoreFoundation.CreateString(service));
        CoreFoundation.SetAndRelease(item, Key("kSecAttrAccount"), CoreFoundation.CreateString(account));
        if (dataProtection)
            CoreFoundation.CFDictionarySetValue(item, Key("kSecUseDataProtectionKeychain"), CoreFoundation.True);
        return item;
    }
}
