using System.Security.Cryptography;
using Zenrenor.Core.Security;

namespace Zenrenor.Capture.Windows.Security;

/// <summary>
/// DPAPI-backed key protection for the library.
///
/// Protection only changes how the key is stored. The scope is the current user, so another local account cannot
/// unprotect it.
/// </summary>
public sealed class DpapiLibraryKeyProtector : ILibraryKeyProtector
{
    /// <summary>
    /// No extra entropy is used; the key is bound only to the current user's credentials.
    /// </summary>
    public byte[] Protect(byte[] key) => ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedKey) => ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser);
}
