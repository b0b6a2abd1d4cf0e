namespace Zenrenor.Core.Storage;

/// <summary>
/// What the sidecar rewrite did: how many sidecars were rewritten, how many already pointed at the
/// right place, and which could not be read.
/// </summary>
public sealed record SidecarRewrite(int Rewritten, int AlreadyRight, IReadOnlyList<string> Unreadable);
