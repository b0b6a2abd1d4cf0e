using Zenrenor.Core.Captures;
using Zenrenor.Core.Input;

namespace Zenrenor.Core.Presets;

/// <summary>
/// A named capture recipe: what to capture, where it goes, and the options — so one hotkey or
/// one click re-runs the whole chain. These seed the capture bar.
///
/// <para>
/// <see cref="Hotkey"/> is the preset's <strong>in-app</strong> global hotkey, and it never
/// collides with Windows' own Win+Shift+S. Clipboard and Save-file snips stay reachable from
/// the capture bar.
/// </para>
/// </summary>
public sealed record CapturePreset
{
    /// <summary>Stable identifier — a UIA <c>AutomationId</c> suffix and the settings key.</summary>
    public required string Id { get; init; }

    /// <summary>Display name — the capture bar's tooltip.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Mode is the only setting that is both copied into CaptureOptions and part of what the preset
    /// is, since the capture itself depends on it.
    /// </summary>
    public required CaptureMode Mode { get; init; }

    /// <summary>
    /// Destination is a flag set; region-both combines Folder and Clipboard, so consumers must test
    /// each flag and not compare for equality.
    /// </summary>
    public required CaptureDestination Destination { get; init; }

    public bool IncludeCursor { get; init; }

    public bool IncludeWindowShadow { get; init; }

    /// <summary>Countdown before the shot.</summary>
    public int DelaySeconds { get; init; }

    /// <summary>Filename template for folder-bound captures, e.g. <c>{date}_{time}_{app}</c>.</summary>
    public string FilenameTemplate { get; init; } = "{date}_{time}_{app}";

    /// <summary>
    /// The preset's in-app global hotkey, or null for none.
    /// </summary>
    public Hotkey? Hotkey { get; init; }

    /// <summary>Show the preset's capture-bar button.</summary>
    public bool ShowOnBar { get; init; } = true;

    /// <summary>The capture options this preset implies.</summary>
    public CaptureOptions ToOptions() => new()
    {
        IncludeCursor = IncludeCursor,
        IncludeWindowShadow = IncludeWindowShadow,
        Mode = Mode,
    };

    /// <summary>The seeded presets, in capture-bar order, PrtSc to all-in-one.</summary>
    public static IReadOnlyList<CapturePreset> Defaults =>
    [
        new()
        {
            // Ids are settings keys and automation suffixes, so renaming one orphans any saved
            // settings for that preset; Name, by contrast, is display only.
            Id = "region-clipboard",
            Name = "Region to clipboard",
            Mode = CaptureMode.Region,
            Destination = CaptureDestination.Clipboard,
            Hotkey = new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, HotkeyKey.R),
        },
        new()
        {
            Id = "region-folder",
            Name = "Region to folder",
            Mode = CaptureMode.Region,
            Destination = CaptureDestination.Folder,
            Hotkey = new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, HotkeyKey.S),
        },
        new()
        {
            Id = "region-both",
            Name = "Region to folder and clipboard",
            Mode = CaptureMode.Region,
            Destination = CaptureDestination.Folder | CaptureDestination.Clipboard,
            Hotkey = new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, HotkeyKey.D),
        },
        new()
        {
            Id = "window-editor",
            Name = "Window to editor",
            Mode = CaptureMode.Window,
            Destination = CaptureDestination.Editor,
            Hotkey = new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, HotkeyKey.W),
        },
        new()
        {
            Id = "fullscreen-folder",
            Name = "Full screen to folder",
            Mode = CaptureMode.FullScreen,
            Destination = CaptureDestination.Folder,
            Hotkey = new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, HotkeyKey.F),
        },
        new()
        {
            Id = "all-in-one",
            Name = "Capture anything",
            Mode = CaptureMode.Region,
            Destination = CaptureDestination.Editor,
            // PrtSc with no modifiers: the same drag as every other snip, landing in
            // the editor.
            Hotkey = new Hotkey(HotkeyModifiers.None, HotkeyKey.PrintScreen),
        },
        new()
        {
            Id = "region-quick-annotate",
            Name = "Region to quick annotate",
            Mode = CaptureMode.Region,
            Destination = CaptureDestination.QuickAnnotate,
            Hotkey = new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, HotkeyKey.Q),
        },
        new()
        {
            Id = "region-get-text",
            Name = "Region to Get Text",
            Mode = CaptureMode.Region,
            Destination = CaptureDestination.GetText,
            Hotkey = new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, HotkeyKey.T),
        },
    ];
}
