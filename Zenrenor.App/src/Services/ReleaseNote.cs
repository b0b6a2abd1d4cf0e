namespace Zenrenor.App.Services;

/// <summary>
/// A record of what has shipped (ticket .17). Exists as data rather than two
/// strings in a view because what a fresh launch is allowed to say deserves a
/// testable home — and because `Version` is the honesty clause: a note is
/// shown with its own version's name on it, never as "what changed" for a
/// release it did not come from.
/// リリースノートとバージョン名のデータ。表示は別。
/// </summary>
public sealed record ReleaseNote(string Version, params IReadOnlyList<string> Highlights);
