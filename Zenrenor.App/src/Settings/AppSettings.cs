using static Zenrenor.App.Design.Tokens;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Input;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Styles;

namespace Zenrenor.App.Settings;

/// <summary>
/// All persisted user state — single versioned document.
/// Window placement, theme, bar position, presets, picked colours, recent paths, first-run
/// flag, PrintScreen-rebind tracking, shortcut overrides, storage folder and the
/// opt-in access decision (default OFF, the "just works" local capture).
/// </summary>
public sealed record AppSettings
{
    /// <summary>Document version for future migrations.</summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// Empty until a folder is picked. Code that reads it must treat empty as no folder chosen.
    /// </summary>
    public string StorageFolder { get; init; } = string.Empty;

    /// <summary>
    /// Not initialised, so a fresh document starts with the enum's first member.
    /// </summary>
    public ThemePreference Theme { get; init; }

    /// <summary>The Brand screen picker (ADR-013, DESIGN §22.2).</summary>
    public ThemePalette Palette { get; init; }

    /// <summary>
    /// Off by default. Captures of the editor window are allowed only once this is turned on.
    /// </summary>
    public bool AllowEditorCapture { get; init; }

    /// <summary>
    /// Starts as a new instance, so Bar is not null for a fresh document.
    /// </summary>
    public BarSettings Bar { get; init; } = new();

    /// <summary>
    /// False on a fresh document, so first-run steps run until this is set.
    /// </summary>
    public bool FirstRunCompleted { get; init; }

    /// <summary>
    /// Tracks whether this app took over the PrintScreen binding, so only a rebind it made itself
    /// is undone.
    /// </summary>
    public bool PrintScreenReleasedByUs { get; init; }

    /// <summary>Covers the capture menu's delayed groups (3, 5, 10 s).</summary>
    public bool ShowCountdown { get; init; } = true;

    /// <summary>
    /// Left at the enum's default value until the user picks another mode.
    /// </summary>
    public ShortcutCaptureMode ShortcutMode { get; init; }

    /// <summary>"Scan before sharing" (DESIGN §17.1) — on by default, one click to disable.</summary>
    public bool ScanBeforeSharingEnabled { get; init; } = true;

    /// <summary>
    /// The Email panel's default for "Place in message text" (DESIGN §7.13): embed the
    /// captures inline rather than attach them. Off by default — capture stays an attachment.
    /// </summary>
    public bool EmailPlaceInMessageTextDefault { get; init; }

    /// <summary>The Settings screen's Rolling buffer band (DESIGN §21) — one rhythm, every device.</summary>
    public RollingBufferSettings RollingBuffer { get; init; } = new();

    /// <summary>The Settings screen's Cursor band (DESIGN §21).</summary>
    public bool IncludeCursor { get; init; }

    /// <summary>The Settings screen's Cursor band — the warm ring draw-in (DESIGN §21.4's cue).</summary>
    public bool HighlightCursor { get; init; }

    /// <summary>The Settings screen's Timelapse strip (DESIGN §21.4).</summary>
    public TimelapseSettings Timelapse { get; init; } = new();

    /// <summary>The Settings Capture band's quick-capture bindings (DESIGN §21.1).</summary>
    public QuickCaptureSettings QuickCapture { get; init; } = new();

    /// <summary>Hard cap on a recording, in minutes (default 60).</summary>
    public int RecordingMaxMinutes { get; init; } = 60;

    /// <summary>Loopback audio mix in the record timer popover (capture feature; default off).</summary>
    public bool CaptureSystemAudio { get; init; }

    /// <summary>Microphone mix; governed by the platform permission (DESIGN §12.9).</summary>
    public bool CaptureMicrophone { get; init; }

    /// <summary>
    /// No default is set, so this stays null until a device is chosen. Callers must treat null as
    /// no specific microphone picked.
    /// </summary>
    public string MicrophoneDeviceId { get; init; }

    /// <summary>
    /// Null until a webcam is chosen, the same as MicrophoneDeviceId.
    /// </summary>
    public string WebcamDeviceId { get; init; }

    /// <summary>The webcam bubble from the record timer popover (DESIGN §12.5.3 / §12.5.4).</summary>
    public bool CaptureWebcam { get; init; }

    /// <summary>The bubble's last-placed top-left, physical pixels of its chosen output — null until first placed.</summary>
    public int? WebcamBubbleX { get; init; }

    /// <summary>
    /// Set together with WebcamBubbleX. Either one being null means the bubble has not been placed
    /// yet.
    /// </summary>
    public int? WebcamBubbleY { get; init; }

    /// <summary>
    /// Starts at the enum's first member, while BubbleSize starts at Medium on purpose.
    /// </summary>
    public WebcamBubbleShape BubbleShape { get; init; }

    public WebcamBubbleSize BubbleSize { get; init; } = WebcamBubbleSize.Medium;

    /// <summary>User presets; null or empty means the default presets.</summary>
    public IReadOnlyList<CapturePreset> Presets { get; init; }

    /// <summary>Eyedropper "last colours" — most-recent-first, newest wins, "clear" wipes it (DESIGN §22.1).</summary>
    public IReadOnlyList<PickedColour> PickedColours { get; init; } = [];

    /// <summary>Rebound shortcuts keyed by <see cref="ShortcutAction"/> name.</summary>
    public IReadOnlyDictionary<string, Hotkey> ShortcutOverrides { get; init; } = new Dictionary<string, Hotkey>();

    /// <summary>Recent captures, newest first, capped in number.</summary>
    public IReadOnlyList<RecentCapture> Recent { get; init; } = [];

    /// <summary>Last editor position so it reopens where you left it (losing it to the void feels buggy).</summary>
    public EditorPlacement EditorWindow { get; init; }

    /// <summary>
    /// The style each tool was last given (DESIGN §7.5) — independent of <see cref="LastUsedToolStyles"/>
    /// because it records what the user <i>asked for</i>, not what was last <i>exercised</i>.
    /// Empty until the user has styled a tool in a document at least once.
    /// </summary>
    public IReadOnlyDictionary<string, AnnotationStyle> ToolDefaults { get; init; } = new Dictionary<string, AnnotationStyle>();

    /// <summary>
    /// The last style each annotation tool actually left on the canvas, keyed by
    /// <c>Tool.Kind</c> — what a fresh document's style options start from in place of
    /// the built-in defaults. Persisted so the look of someone who closes the app
    /// and reopens it the next day is exactly what they last drew with.
    /// </summary>
    public IReadOnlyDictionary<string, AnnotationStyle> LastUsedToolStyles { get; init; } = new Dictionary<string, AnnotationStyle>();

    /// <summary>30-day capture cleanup: last run, so it runs at most once per startup.</summary>
    public DateTimeOffset? LastCleanupUtc { get; init; }

    /// <summary>Capture widget face (DESIGN §3.2, resolved decision 9): "buttons" (default) or "orb".</summary>
    public string WidgetFace { get; init; } = "buttons";

    /// <summary>Crash-report consent (DESIGN §17.3): never sent without an active yes.</summary>
    public bool SendCrashReports { get; init; }

    /// <summary>Set once the first-run prompt has been answered (default OFF until then).</summary>
    public bool CrashReportsAnswered { get; init; }

    /// <summary>The editor's tool columns (DESIGN §4.3): order, thin separators, custom groups, Reset.</summary>
    public ToolbarLayoutSettings Toolbar { get; init; } = new();

    /// <summary>The Export section's triggerless save defaults (DESIGN §16.4; "Set defaults" writes these).</summary>
    public ExportDefaults Export { get; init; } = new();

    /// <summary>A toolbar-placed watermark (DESIGN §5.4) — empty text is "no watermark".</summary>
    public WatermarkPreset Watermark { get; init; } = new();

    /// <summary>The Settings screen's Watermark band (DESIGN §21.2) — saved logo / photo overlays.</summary>
    public IReadOnlyList<WatermarkTemplate> WatermarkTemplates { get; init; } = [];

    /// <summary>The Settings screen's Filmstrip band (DESIGN §21.3).</summary>
    public FilmstripSize FilmstripSize { get; init; }

    /// <summary>Success-toast "what's new" link-out cursor (DESIGN §18.9) — the newest version since acknowledged; empty until the first change.</summary>
    public string LastAcknowledgedVersion { get; init; } = string.Empty;

    /// <summary>First-run coachmark (DESIGN §3.5) — the scroll-edge arrows are one-time.</summary>
    public bool SeenScrollEdgeArrows { get; init; }

    /// <summary>The Settings screen's Open-at-login toggle (DESIGN §21.5): was on by default at first run (ON by default, one click to change).</summary>
    public bool OpenAtLoginDefaultApplied { get; init; }

    /// <summary>The Settings screen's Export section printer target — the writing surface is OS-owned (DESIGN §21.7).</summary>
    public string PrinterName { get; init; } = string.Empty;

    /// <summary>The Settings screen's Export "Open in" external editor — an executable path.</summary>
    public string ExternalEditorPath { get; init; } = string.Empty;

    /// <summary>
    /// Null and an empty list both count as no saved presets here, so a user can never end up with
    /// zero presets: clearing them all brings back CapturePreset.Defaults. This is computed from
    /// Presets at each read and is not a separate stored value.
    /// </summary>
    public IReadOnlyList<CapturePreset> EffectivePresets =>
        Presets is { Count: > 0 } ? Presets : CapturePreset.Defaults;
}
