using Zenrenor.Core.Presets;

namespace Zenrenor.App.Tray;

/// <summary>
/// Actions the tray menu can trigger.
/// </summary>
public sealed record TrayCommands
{
    /// <summary>
    /// Required members must be set in the object initializer, so every tray host supplies these
    /// seven; the rest may be left unset.
    /// </summary>
    public required Action<CapturePreset> Capture { get; init; }
    public required Action RepeatLastRegion { get; init; }
    public required Action ShowBar { get; init; }
    public required Action OpenSettings { get; init; }
    public required Action<string> OpenCapture { get; init; }
    public required Action OpenCapturesFolder { get; init; }
    public required Action Quit { get; init; }

    /// <summary>
    /// The tray's update entry.
    /// </summary>
    public Action ApplyUpdate { get; init; }

    /// <summary>
    /// Nullable, so a host without an update check leaves it null; the menu cannot invoke it
    /// unconditionally.
    /// </summary>
    public Action? CheckForUpdate { get; init; }

    /// <summary>
    /// Null when the host offers no developer shot; callers test for null before invoking.
    /// </summary>
    public Action? DeveloperShot { get; init; }

    /// <summary>
    /// Save a bug-report file.
    /// </summary>
    public Action? SaveSupportFile { get; init; }

    /// <summary>
    /// Send feedback to the maker.
    /// </summary>
    public Action? SendFeedback { get; init; }

    /// <summary>
    /// The tray's Gallery entry.
    /// </summary>
    public Action OpenGallery { get; init; }

    /// <summary>
    /// The tray's editor entry.
    /// </summary>
    public Action OpenEditor { get; init; }

    /// <summary>
    /// The tray's <c>New guide…</c> entry.
    /// </summary>
    public required Action MakeGuide { get; init; }

    /// <summary>
    /// The tray's <c>Batch process…</c> entry.
    /// </summary>
    public required Action BatchProcess { get; init; }

    /// <summary>
    /// The tray's <c>Grab text…</c> entry.
    /// </summary>
    public Action GrabText { get; init; }

    /// <summary>
    /// The tray's recovery entry for a rolling buffer a crash
    /// left behind.
    /// </summary>
    public Action RecoverRollingBuffer { get; init; }

    /// <summary>
    /// The tray's <c>Record screen</c> entry.
    /// </summary>
    public Action RecordScreen { get; init; }

    /// <summary>
    /// The tray's <c>Stop recording</c> entry.
    /// </summary>
    public Action StopRecording { get; init; }

    /// <summary>
    /// Re-show the recording controls.
    /// </summary>
    public Action ShowRecordingControls { get; init; }

    /// <summary>
    /// Recover recordings a crash left mid-write.
    /// </summary>
    public Action RecoverRecordings { get; init; }
}

/// <summary>
/// The text of the tray's <c>"Update available"</c> menu entry.
/// </summary>
public sealed record TrayUpdateNotice(string MenuText);
