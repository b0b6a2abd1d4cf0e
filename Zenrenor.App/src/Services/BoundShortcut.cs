namespace Zenrenor.App.Services;

using Zenrenor.Capture;
using Zenrenor.Core.Input;

/// <summary>
/// The outcome of binding one <see cref="Zenrenor.Core.Presets.CapturePreset"/>.
/// A settings page renders this: a shortcut that could not be taken shows as a
/// sentence next to its preset, never as a modal.
/// </summary>
public sealed record BoundShortcut
{
    /// <summary>
    /// Plain words for the key that is almost always the one that fails, kept here rather
    /// than guessed at in a view. The fix for the common case is one Windows setting —
    /// worth saying plainly.
    /// </summary>
    public const string PrintScreenAdvice =
        "Print Screen is not reaching MITERIO Snap, so pressing it will not take a capture. " +
        "Windows keeps the key for its own screen capture while \"Use the Print screen " +
        "key to open screen capture\" is on (Windows Settings, Accessibility, Keyboard), " +
        "and some other screenshot programs take it too. Turn that setting off, or close " +
        "the other program, then restart MITERIO Snap.";

    /// <summary>
    /// The same facts in a line short enough for a place with no room for
    /// <see cref="PrintScreenAdvice"/>, pointing at where the full advice is.
    /// </summary>
    public const string PrintScreenNotice =
        "Print Screen is held by Windows or another program, so it will not start a capture. " +
        "Settings, Shortcuts, has the fix.";

    public required string Id { get; init; }

    public required string Name { get; init; }

    public required Hotkey Hotkey { get; init; }

    public required HotkeyStatus Status { get; init; }

    /// <summary>The reason the platform gave, or null when it was taken.</summary>
    public string? Detail { get; init; }

    /// <summary>True when the shortcut is actually listening.</summary>
    public bool IsActive => Status == HotkeyStatus.Active;

    /// <summary>
    /// True when plain Print Screen could not be taken for any reason other than another
    /// action of this app already using it — the one bind the user can usually free up by
    /// changing a single Windows setting.
    /// </summary>
    public bool IsPrintScreenRefused
        => !IsActive
           && Status != HotkeyStatus.Conflicted
           && Hotkey is { Key: HotkeyKey.PrintScreen, Modifiers: HotkeyModifiers.None };

    /// <summary>
    /// The sentence a surface shows instead of its own wording of the same refusal.
    /// ONE sentence, so the app never asks for the same setting twice in two different words.
    ///
    /// What the platform said (<see cref="Detail"/>) rides along when it gave one, rather than
    /// being replaced: the plain-language reason and the specific one are not the same thing.
    /// </summary>
    public string Warning()
        => IsPrintScreenRefused
            ? (string.IsNullOrWhiteSpace(Detail) ? PrintScreenAdvice : $"{Detail} {PrintScreenAdvice}")
            : Status switch
              {
                  HotkeyStatus.Active => string.Empty,
                  HotkeyStatus.Conflicted => Detail ?? "Another ScreenSnip action already uses this.",
                  HotkeyStatus.Refused => Detail ?? "Windows keeps this combination for itself.",
                  HotkeyStatus.AlreadyTaken => Detail ?? "Another running program holds this combination.",
                  _ => Detail ?? "This shortcut could not be registered."
              };
}
