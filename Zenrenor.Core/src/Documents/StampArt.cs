namespace Zenrenor.Core.Documents;

/// <summary>Suggested stamp artwork.</summary>
public sealed record StampArt(string Id, string Name, string Category, string Path, IReadOnlyList<string> Keywords);
