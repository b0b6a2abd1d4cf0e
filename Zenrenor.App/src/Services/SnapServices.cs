using Avalonia.Controls;
using SkiaSharp;
using Zenrenor.App.Recording;
using Zenrenor.App.Settings;
using Zenrenor.Capture;
using Zenrenor.Core;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Destinations;
using Zenrenor.Core.Export;
using Zenrenor.Core.Feedback;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Recording;

namespace Zenrenor.App.Services;

/// <summary>
/// The services a platform host hands to the shared app: <see cref="SnapStartup"/> carries them in,
/// <see cref="SnapShell"/> holds them while the app runs. A null seam means the platform lacks it,
/// and the surface that would use it says so or stays hidden.
/// </summary>
public abstract class SnapServices
{
    public required CaptureSession Session { get; init; }

    public required SettingsStore Settings { get; init; }

    public required IScreenRecordingPermission ScreenRecording { get; init; }

    public DestinationRegistry Destinations { get; init; } = new();

    public ImageExporter Exporter { get; init; } = new();

    public IPlatformIntegration Platform { get; init; } = new UnsupportedPlatformIntegration();

    public ManagedPolicy Policy { get; init; } = ManagedPolicy.None;

    /// <summary>Keeps a window out of screen captures.</summary>
    public Action<Window>? ExcludeFromCapture { get; init; }

    /// <summary>Lets a window appear in screen captures again.</summary>
    public Action<Window>? ReadmitFromCapture { get; init; }

    public Action<Window>? ApplyClickThrough { get; init; }

    public Action<Window>? PinToAllVirtualDesktops { get; init; }

    /// <summary>Calls back with the physical point of every left button press until disposed.</summary>
    public Func<Action<int, int>, IDisposable>? WatchLeftClicks { get; init; }

    public Func<Window, bool>? IsWindowTopmost { get; init; }

    public Func<Window, bool>? IsRecordingControlVisible { get; init; }

    public Func<Window, bool>? IsRecordingControlExcluded { get; init; }

    public Func<RecordingRecoveryRequest, VideoSinkResult>? RecoverRecording { get; init; }

    public Func<IReadOnlyList<WebcamDevice>>? EnumerateWebcamDevices { get; init; }

    public Func<IReadOnlyList<AudioDevice>>? EnumerateMicrophoneDevices { get; init; }

    public Action<string>? OpenInEditor { get; init; }

    public Action? OpenGallery { get; init; }

    public Func<CancellationToken, Task<UpdateCheckStatus>>? CheckForUpdate { get; init; }

    public Func<FeedbackSubmission, CancellationToken, Task<FeedbackResult>>? SendFeedback { get; init; }

    /// <summary>Development only: photographs every window of interest.</summary>
    public Action? DeveloperShot { get; init; }

    /// <summary>The text already recognised for a capture file, when the library holds it.</summary>
    public Func<string, RecognisedText?>? RecognisedText { get; init; }

    public IClipboardService? Clipboard { get; init; }

    public Func<SKBitmap, CancellationToken, Task<RecognisedText>>? Recognise { get; init; }

    public IRollingBuffer? RollingBuffer { get; init; }

    public Func<RecordingTarget, (RecordingSession Session, Action StopFrameLoop, RecordingAudioMonitor? AudioMonitor, IWebcamSource? Webcam)>? StartRecording { get; init; }

    public Func<ScrollingCaptureRequest, CancellationToken, Task<ScrollingCapture>>? CaptureScrolling { get; init; }

    public Func<PhysicalRect, ScrollEdges>? ProbeScrollEdges { get; init; }

    public TimelapseRunner? Timelapse { get; init; }

    public RecordingEditing? RecordingEditing { get; init; }

    /// <summary>Lines only the host knows (how it was installed, its update policy) for the support file.</summary>
    public Func<IReadOnlyList<string>>? HostDiagnostics { get; init; }
}
