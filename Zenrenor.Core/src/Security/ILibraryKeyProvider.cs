namespace Zenrenor.Core.Security;

/// <summary>Hands out the library's 32-byte data key, creating it on first use.</summary>
public interface ILibraryKeyProvider
{
    byte[] GetOrCreateKey();
}
