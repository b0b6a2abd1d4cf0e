namespace Zenrenor.App.Services;

/// <summary>Result of a hotkey-vs-reclaim overlap check.</summary>
public sealed record ShortcutCheck(bool IsAllowed, string Reason);
