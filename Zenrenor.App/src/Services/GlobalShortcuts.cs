using Zenrenor.Capture;
using Zenrenor.Core.Input;

namespace Zenrenor.App.Services;

/// <summary>
/// The default global shortcuts for actions that are not capture presets.
/// </summary>
/// <remarks>
/// These act on whatever was captured last, or on the app itself, so there is
/// no preset to bind them to. Each is listed in <see cref="All"/> under the id
/// its rebinding is stored under; extra chords for the same action are in
/// <see cref="AllAlternates"/>.
/// </remarks>
internal static class GlobalShortcuts
{
    /// <summary>
    /// Most defaults share Ctrl+Shift, and the recording keys fall back to it as alternates.
    /// </summary>
    private const HotkeyModifiers CtrlShift = HotkeyModifiers.Control | HotkeyModifiers.Shift;

    /// <summary>
    /// A developer aid. Deliberately not in <see cref="All"/> - it is not a
    /// rebindable setting.
    /// </summary>
    public static readonly Hotkey DeveloperShot = new(CtrlShift | HotkeyModifiers.Alt, HotkeyKey.F13);

    /// <summary>Same as the last capture, again.</summary>
    public static readonly Hotkey RepeatLastRegion = new(CtrlShift, HotkeyKey.D5);

    /// <summary>Opens the gallery of captures.</summary>
    public static readonly Hotkey OpenGallery = new(CtrlShift, HotkeyKey.D7);

    /// <summary>Recovers what the rolling capture buffer holds.</summary>
    public static readonly Hotkey RecoverRollingBuffer = new(CtrlShift, HotkeyKey.D2);

    /// <summary>Showing or hiding the floating toolstrip.</summary>
    public static readonly Hotkey ShowOrHideWidget = new(CtrlShift, HotkeyKey.O);

    /// <summary>Extra chords <see cref="ShowOrHideWidget"/> also answers to.</summary>
    public static readonly IReadOnlyList<Hotkey> ShowOrHideWidgetAlternates = new[]
    {
        new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Alt, HotkeyKey.O),
        new Hotkey(CtrlShift, HotkeyKey.F13),
    };

    /// <summary>
    /// Scrolling capture - start a new take, or add the next stitch to one in
    /// progress.
    /// </summary>
    public static readonly Hotkey CaptureScrolling = new(CtrlShift, HotkeyKey.C);

    /// <summary>Extra chords <see cref="CaptureScrolling"/> also answers to.</summary>
    public static readonly IReadOnlyList<Hotkey> CaptureScrollingAlternates = new[]
    {
        new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Alt, HotkeyKey.C),
    };

    /// <summary>Starts or pauses a recording.</summary>
    public static readonly Hotkey StartOrPauseRecording = new(HotkeyModifiers.Shift, HotkeyKey.F10);

    /// <summary>Extra chords <see cref="StartOrPauseRecording"/> also answers to.</summary>
    public static readonly IReadOnlyList<Hotkey> StartOrPauseRecordingAlternates = new[]
    {
        new Hotkey(CtrlShift, HotkeyKey.F10),
        new Hotkey(CtrlShift, HotkeyKey.M),
    };

    public static readonly Hotkey StopRecording = new(HotkeyModifiers.Shift, HotkeyKey.F11);

    /// <summary>Extra chords <see cref="StopRecording"/> also answers to.</summary>
    public static readonly IReadOnlyList<Hotkey> StopRecordingAlternates = new[]
    {
        new Hotkey(CtrlShift, HotkeyKey.F11),
        new Hotkey(CtrlShift, HotkeyKey.E),
    };

    /// <summary>
    /// Each id comes from nameof, so renaming a field changes the id its stored rebinding is looked
    /// up under. A new array is built on every read.
    /// </summary>
    public static IReadOnlyList<(string Id, Hotkey Key)> All => new (string, Hotkey)[]
    {
        (nameof(RepeatLastRegion), RepeatLastRegion),
        (nameof(OpenGallery), OpenGallery),
        (nameof(RecoverRollingBuffer), RecoverRollingBuffer),
        (nameof(ShowOrHideWidget), ShowOrHideWidget),
        (nameof(CaptureScrolling), CaptureScrolling),
        (nameof(StartOrPauseRecording), StartOrPauseRecording),
        (nameof(StopRecording), StopRecording),
    };

    /// <summary>
    /// Every extra chord one of these actions answers to besides its primary
    /// key, paired with the action id that chord answers to.
    /// </summary>
    public static IReadOnlyList<(string Id, Hotkey Key)> AllAlternates
    {
        get
        {
            List<(string Id, Hotkey Key)> all = new();
            // Each alternate is paired with its action's id, so a rebinding stored under that id
            // can be matched against these chords too.
            all.AddRange(ShowOrHideWidgetAlternates.Select(h => (nameof(ShowOrHideWidget), h)));
            all.AddRange(CaptureScrollingAlternates.Select(h => (nameof(CaptureScrolling), h)));
            all.AddRange(StartOrPauseRecordingAlternates.Select(h => (nameof(StartOrPauseRecording), h)));
            all.AddRange(StopRecordingAlternates.Select(h => (nameof(StopRecording), h)));
            return all;
        }
    }
}
