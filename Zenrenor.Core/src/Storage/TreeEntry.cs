namespace Zenrenor.Core.Storage;

/// <summary>
/// One file in a folder tree: its path relative to the root, its length and its SHA-256.
/// </summary>
public sealed record TreeEntry(string RelativePath, long Length, string Sha256);
