using Avalonia.Input;
using Zenrenor.Core.Input;

namespace Zenrenor.App.Editor;

/// <summary>
/// Built-in editor keyboard shortcuts. These are fixed today but live as named <see cref="KeyGesture"/>s so a
/// future preferences screen can rebind them without hunting for scattered literals. <c>Del</c> remains a
/// fixed non-rebindable action (<see cref="Key.Delete"/> with no modifier).
/// </summary>
internal static class EditorShortcuts
{
    private const KeyModifiers Ctrl = KeyModifiers.Control;
    private const KeyModifiers CtrlShift = KeyModifiers.Control | KeyModifiers.Shift;

    public static readonly KeyGesture SaveProject = new(Key.S, Ctrl);
    public static readonly KeyGesture ExportImage = new(Key.E, Ctrl);
    /// <summary>
    /// Ctrl+Shift keeps plain Ctrl+C free for the usual copy.
    /// </summary>
    public static readonly KeyGesture CopyToClipboard = new(Key.C, CtrlShift);
    public static readonly KeyGesture Undo = new(Key.Z, Ctrl);
    public static readonly KeyGesture Redo = new(Key.Y, Ctrl);
    public static readonly KeyGesture Duplicate = new(Key.D, Ctrl);
    /// <summary>Non-rebindable: deletes the selection when the canvas is focused.</summary>
    public static readonly KeyGesture Delete = new(Key.Delete);
    public static readonly KeyGesture SelectAll = new(Key.A, Ctrl);
    public static readonly KeyGesture Group = new(Key.G, Ctrl);
    public static readonly KeyGesture Ungroup = new(Key.U, CtrlShift);
    public static readonly KeyGesture SmartRedact = new(Key.H, CtrlShift);
    /// <summary>
    /// D0 and D1 are the top-row digit keys, so Ctrl+0 and Ctrl+1 here mean the main keyboard
    /// digits.
    /// </summary>
    public static readonly KeyGesture ZoomToFit = new(Key.D0, Ctrl);
    public static readonly KeyGesture ActualSize = new(Key.D1, Ctrl);
    /// <summary>
    /// OemPlus is the unshifted '=' key on common layouts, so Ctrl+= zooms in without Shift.
    /// </summary>
    public static readonly KeyGesture ZoomIn = new(Key.OemPlus, Ctrl);
    public static readonly KeyGesture ZoomOut = new(Key.OemMinus, Ctrl);
    /// <summary>
    /// Alt+S, not Ctrl+S, since Ctrl+S is taken by SaveProject.
    /// </summary>
    public static readonly KeyGesture ToggleSnapping = new(Key.S, KeyModifiers.Alt);

    /// <summary>All gestures, keyed by a stable intent name.</summary>
    public static IReadOnlyList<(string Name, KeyGesture Gesture)> All =>
    [
        (nameof(SaveProject), SaveProject),
        (nameof(ExportImage), ExportImage),
        (nameof(CopyToClipboard), CopyToClipboard),
        (nameof(Undo), Undo),
        (nameof(Redo), Redo),
        (nameof(Duplicate), Duplicate),
        (nameof(Delete), Delete),
        (nameof(SelectAll), SelectAll),
        (nameof(Group), Group),
        (nameof(Ungroup), Ungroup),
        (nameof(SmartRedact), SmartRedact),
        (nameof(ZoomToFit), ZoomToFit),
        (nameof(ActualSize), ActualSize),
        (nameof(ZoomIn), ZoomIn),
        (nameof(ZoomOut), ZoomOut),
        (nameof(ToggleSnapping), ToggleSnapping)
    ];

    /// <summary>
    /// Returns whether <paramref name="gesture"/> matches the given <paramref name="hotkey"/>.
    /// Allows configurable editor shortcuts.
    /// </summary>
    public static bool Matches(KeyGesture gesture, Hotkey hotkey)
    {
        // An empty hotkey matches nothing, not even an unmodified gesture such as Delete.
        if (hotkey.IsEmpty) return false;
        var modifiers = KeyModifiers.None;
        // Only Ctrl, Shift and Alt are mapped, so a gesture carrying any other modifier can never
        // match, and the comparison is exact: Ctrl+S does not match a Ctrl+Shift+S hotkey.
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Control)) modifiers |= KeyModifiers.Control;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift)) modifiers |= KeyModifiers.Shift;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt)) modifiers |= KeyModifiers.Alt;
        // Keys are compared by enum name, ignoring case, because Hotkey and Avalonia use separate
        // key enums; a hotkey key whose name differs from Avalonia's never matches.
        return gesture.KeyModifiers == modifiers &&
               string.Equals(gesture.Key.ToString(), hotkey.Key.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
