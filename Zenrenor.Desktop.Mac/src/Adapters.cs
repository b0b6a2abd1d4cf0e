using System.Runtime.Versioning;
using Zenrenor.App.Recording;
using Zenrenor.App.Services;
using Zenrenor.Capture;
using Zenrenor.Capture.Mac;
using Zenrenor.Capture.Recording;
using Zenrenor.Core.Captures;
using Zenrenor.Capture.Mac.Recording;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Recording;

namespace Zenrenor.Desktop.Mac;

/// <summary>
/// Hands images to the Cocoa clipboard service and turns its answer into the
/// outcome the capture service expects. This is only wiring.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class ClipboardAdapter : IImageClipboard
{
    private readonly MacClipboardService _clipboard;

    public ClipboardAdapter(MacClipboardService clipboard) => _clipboard = clipboard;

    /// <summary>
    /// 96 DPI is the default when the caller gives no resolution.
    /// </summary>
    public ClipboardOutcome SetImage(SkiaSharp.SKBitmap bitmap, string filePath) =>
        SetImage(bitmap, filePath, 96);

    public ClipboardOutcome SetImage(SkiaSharp.SKBitmap bitmap, string filePath, int dpi)
    {
        var outcome = _clipboard.SetImage(bitmap, filePath, dpi);
        // A refusal with no message of its own still gives the user a sentence.
        return outcome.Success
            ? ClipboardOutcome.Ok(outcome.Formats.ToArray())
            : ClipboardOutcome.Fail(outcome.Message ?? "The clipboard refused the image.");
    }
}

/// <summary>
/// Finder, default applications and the shell, through the Cocoa and
/// LaunchServices overlay.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacPlatformIntegration : IPlatformIntegration
{
    /// <summary>
    /// With no Print Screen key there is no state to read, so it is always Unsupported.
    /// </summary>
    public PrintScreenState ReadPrintScreenState() => PrintScreenState.Unsupported;

    public PlatformActionResult SetPrintScreenReleased(bool released) =>
        // Not "not supported yet": macOS has no Print Screen key at all, so
        // there is nothing the application could do with the setting.
        PlatformActionResult.Fail("macOS has no Print Screen key to release. Use a shortcut in Settings instead.");

    public PlatformActionResult RevealInFileManager(string path) =>
        Try(() => _shell.RevealInFileManager(path), "Finder could not show that file.");

    public PlatformActionResult OpenFolder(string folder) =>
        Try(() => _shell.RevealInFileManager(folder), "Finder could not open that folder.");

    public PlatformActionResult OpenFile(string path) =>
        Try(() => _shell.OpenWithDefaultApplication(path), "Nothing on this Mac opens that file.");

    public PlatformActionResult OpenLink(string url)
    {
        // Re-validate at this boundary too: this is the only thing that ever
        // reaches the OS as a URL.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            return PlatformActionResult.Fail("Only web addresses can be opened.");

        return Try(() =>
        {
            // `open <url>` asks Launch Services for the default browser. ArgumentList
            // never joins its entries, so the address cannot become a second command.
            var start = new System.Diagnostics.ProcessStartInfo("/usr/bin/open");
            // "--" ends the option list, so an address can never be read as an option to open,
            // whatever it starts with.
            start.ArgumentList.Add("--");
            start.ArgumentList.Add(parsed.AbsoluteUri);
            start.UseShellExecute = false;
            // Process.Start can return null when no new process is started; the using declaration
            // accepts null, and the process is not waited for.
            using var process = System.Diagnostics.Process.Start(start);
        }, "The browser could not be opened.");
    }

    public PlatformActionResult ComposeMessage(string to, string subject, string body)
    {
        // A null link means the recipient did not pass MailtoLink's check, and nothing is started.
        var link = MailtoLink.Build(to, subject, body);
        if (link is null) return PlatformActionResult.Fail("That is not an email address.");

        // `open '<mailto:...>'` asks LaunchServices for whatever handles the URL.
        // The message itself is only ever a draft in that program - nothing here sends it.
        var opened = Try(() =>
        {
            var start = new System.Diagnostics.ProcessStartInfo("/usr/bin/open");
            // The same guard for the mailto link: a crafted recipient cannot turn into an option.
            start.ArgumentList.Add("--");
            start.ArgumentList.Add(link);
            start.UseShellExecute = false;
            using var process = System.Diagnostics.Process.Start(start);
        }, "Your email program could not be opened.");

        // The reply is rebuilt rather than returning Try's "Done.", so the user is told plainly
        // that the message was not sent.
        return opened.Success
            ? PlatformActionResult.Ok("An email was opened. Nothing has been sent - it is yours to read, change and send.")
            : PlatformActionResult.Fail("Your email program could not be opened.");
    }

    // No self-update on macOS, so no update surface is shown or acted on.
    public bool CanUpdateItself => false;

    public PlatformActionResult SetAutomaticUpdates(bool enabled, string? channel = null) =>
        PlatformActionResult.Fail("This Mac version cannot update itself yet. A newer version has to be installed by hand.");

    /// <summary>
    /// Always false, because the automatic updates question is never asked on macOS.
    /// </summary>
    public bool AutomaticUpdatesAnswered() => false;

    // macOS asks for screen recording access only once; after a refusal the
    // capture just comes back without the content. This opens the pane directly.
    public PlatformActionResult OpenScreenRecordingSettings() =>
        Try(() =>
        {
            var start = new System.Diagnostics.ProcessStartInfo("/usr/bin/open");
            start.ArgumentList.Add("--");
            // This link opens the Screen Recording pane under Privacy & Security.
            start.ArgumentList.Add("x-apple.systempreferences:com.apple.preference.security?Privacy_ScreenCapture");
            start.UseShellExecute = false;
            using var process = System.Diagnostics.Process.Start(start);
        }, "System Settings could not be opened. Open it yourself and look under Privacy & Security, then Screen Recording.");

    // The live answer is read here, every time, and System Settings is one
    // link away.
    public SoundAccess MicrophoneAccess() => MacMicrophoneSource.Access() switch
    {
        Zenrenor.Capture.Mac.Recording.MicrophoneAccess.NotDetermined => SoundAccess.Undecided,
        Zenrenor.Capture.Mac.Recording.MicrophoneAccess.Granted => SoundAccess.Granted,
        _ => SoundAccess.Unavailable,
    };

    public SoundAccess SystemAudioAccess() =>
        // The system track rides the screen capture session, so its access IS
        // the screen recording grant.
        !MacSystemAudioSource.IsAvailable ? SoundAccess.Unavailable
        : new MacScreenRecordingPermission().Status switch
        {
            ScreenRecordingPermissionStatus.NotDetermined => SoundAccess.Undecided,
            ScreenRecordingPermissionStatus.Granted => SoundAccess.Granted,
            _ => SoundAccess.Unavailable,
        };

    public PlatformActionResult OpenMicrophoneSettings() =>
        Try(() =>
        {
            var start = new System.Diagnostics.ProcessStartInfo("/usr/bin/open");
            start.ArgumentList.Add("--");
            // This link opens the Microphone pane under Privacy & Security.
            start.ArgumentList.Add("x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone");
            start.UseShellExecute = false;
            using var process = System.Diagnostics.Process.Start(start);
        }, "System Settings could not be opened. Open it yourself and look under Privacy & Security, then Microphone.");

    // The microphone level check. Null when access is not granted or the
    // device cannot be started.
    public IAudioSource? OpenMicrophoneLevelCheck(string deviceId)
    {
        // The access check comes first so that a device is never opened without a granted
        // microphone.
        if (MacMicrophoneSource.Access() != Zenrenor.Capture.Mac.Recording.MicrophoneAccess.Granted) return null;
        var source = new MacMicrophoneSource(deviceId);
        try
        {
            source.Start();
            return source;
        }
        catch (System.Exception error)
        {
            // Either the microphone opens or the check says nothing; a source
            // that failed to start is released here.
            CrashLog.Write("The microphone level check could not start", error);
            // On success the caller owns the started source and must dispose it; only the failure
            // path releases it here.
            source.Dispose();
            return null;
        }
    }

    // --- Open at login -------------------------------------------------------

    public bool CanOpenAtLogin => OperatingSystem.IsMacOSVersionAtLeast(13);

    public OpenAtLoginState OpenAtLoginStatus() => MacLoginItem.Status() switch
    {
        MacLoginItemStatus.NotRegistered or MacLoginItemStatus.NotFound => OpenAtLoginState.Disabled,
        MacLoginItemStatus.Enabled => OpenAtLoginState.Enabled,
        MacLoginItemStatus.RequiresApproval => OpenAtLoginState.NeedsApproval,
        _ => OpenAtLoginState.Unsupported,
    };

    public OpenAtLoginDefaultCheck CheckOpenAtLoginDefault()
    {
        // Nothing to check anywhere but an installed copy; a development run
        // is left alone.
        if (!OpenAtLoginDefault.IsInstalledMacApp(
                System.Environment.ProcessPath, System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)))
            return OpenAtLoginDefaultCheck.Steady;

        // NotFound is the one status reported as Missing; statuses outside the four listed are
        // left Steady.
        return MacLoginItem.Status() switch
        {
            MacLoginItemStatus.NotRegistered or MacLoginItemStatus.Enabled or MacLoginItemStatus.RequiresApproval => OpenAtLoginDefaultCheck.Ready,
            MacLoginItemStatus.NotFound => OpenAtLoginDefaultCheck.Missing,
            _ => OpenAtLoginDefaultCheck.Steady,
        };
    }

    public PlatformActionResult SetOpenAtLogin(bool enabled)
    {
        var result = enabled ? MacLoginItem.Register() : MacLoginItem.Unregister();
        if (result.Accepted) return PlatformActionResult.Ok(enabled
            ? "Asked macOS to open ScreenSnip at login."
            : "ScreenSnip will no longer open at login.");

        // The refusal is logged with its code and text, while the user only sees the friendlier
        // message below.
        CrashLog.Write($"SMAppService {(enabled ? "register" : "unregister")} refused: {result.ErrorCode} {result.ErrorText}");
        // Error code 11 is treated as the state where macOS waits for the user's approval; every
        // other refusal points to adding the item by hand.
        return PlatformActionResult.Fail(result.ErrorCode == 11
            ? "macOS is holding this until you allow ScreenSnip in System Settings › Login Items."
            : "macOS did not accept the change. You can add ScreenSnip yourself in System Settings › Login Items.");
    }

    public PlatformActionResult OpenLoginItemsSettings()
    {
        // The login item helper reports failure as false, not as an exception, so Try is not
        // needed here.
        if (!MacLoginItem.OpenSystemSettings())
            return PlatformActionResult.Fail("System Settings could not be opened. Open it yourself and look under General, then Login Items.");
        return PlatformActionResult.Ok("Done.");
    }

    /// <summary>
    /// Any exception becomes a failure with the given user message; the exception text goes only to
    /// the crash log.
    /// </summary>
    private static PlatformActionResult Try(System.Action action, string whenItFails)
    {
        try
        {
            action();
            return PlatformActionResult.Ok("Done.");
        }
        catch (System.Exception error)
        {
            CrashLog.Write(whenItFails + " " + error.Message);
            return PlatformActionResult.Fail(whenItFails);
        }
    }

    private readonly MacShellIntegration _shell = new();
}

/// <summary>
/// The recording jobs on macOS: reading frames, trimming, burning in
/// annotations, exporting a GIF and playback, all over AVFoundation frame
/// sources.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacRecordingEditing
{
    private const string Unreadable = "This recording could not be opened.";

    public static RecordingEditing Build() => new()
    {
        ReadFrames = ReadFrames,
        ApplyEdit = ApplyEdit,
        BurnIn = BurnIn,
        ExportGif = ExportGif,
        OpenPlayback = OpenPlayback,

        // The thumbnail decoder is one frame: nothing past it is ever decoded.
        FirstFrame = FirstFrame,
    };

    // One frame only; any failure is answered with no picture.
    internal static SkiaSharp.SKBitmap? FirstFrame(string path)
    {
        try
        {
            using var source = AvAssetFrameSource.Open(path);
            // The timestamp is dropped; a source that opens but yields no frame gives null, just
            // like a failure.
            return source is not null && source.TryReadNextFrame(out var frame, out _) ? frame : null;
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    // One header read, no frame: this is what keeps a library scan's cost with
    // the number of files rather than with their length.
    internal static bool Dimensions(string path, out int width, out int height)
    {
        try
        {
            var facts = AvAssetProbe.Read(path);
            width = facts.Width;
            height = facts.Height;
            // A readable header with a zero or negative side still counts as unreadable.
            return facts.Readable && width > 0 && height > 0;
        }
        catch (System.Exception)
        {
            // The out values are set to zero on failure so callers never read stale sizes.
            width = 0;
            height = 0;
            return false;
        }
    }

    // One walk over the movie, keeping a frame only where a requested instant
    // falls at or before it. Frames before the next mark are released as the
    // walk leaves them; a frame that covers several marks is kept once.
    internal static IReadOnlyList<RecordingFrame> ReadFrames(
        FinishedRecording recording, IReadOnlyList<TimeSpan> at)
    {
        if (at.Count == 0) return Array.Empty<RecordingFrame>();

        // Marks may arrive in any order; sorting lets one forward walk serve them all, and the
        // frames come back in time order, not the caller's order.
        var positions = at.OrderBy(t => t).ToList();
        var results = new List<RecordingFrame>(positions.Count);
        var next = 0;

        // Opening at the earliest mark skips the decode below it.
        using var source = AvAssetFrameSource.Open(recording.Path, positions[0]);
        if (source is null) return Array.Empty<RecordingFrame>();

        // The walk stops at the last mark, at the end of the movie or at the first frame that
        // fails to decode, so a short or damaged movie returns fewer frames than marks.
        while (next < positions.Count && source.TryReadNextFrame(out var bitmap, out var timestamp) && bitmap is not null)
        {
            // A frame that ends before the next mark is never handed out, so it is freed here
            // rather than left to the collector.
            if (timestamp < positions[next])
            {
                bitmap.Dispose();
                continue;
            }

            // The mark has arrived: every mark this frame covers shares it.
            while (next < positions.Count && timestamp >= positions[next]) next++;
            // Ownership of the bitmap passes to the caller with the result list; the source is
            // disposed on return but the kept frames are not.
            results.Add(new RecordingFrame(timestamp, bitmap));
        }

        return results;
    }

    // The kept range, decoded from the source and written again through
    // AVAssetWriter at 8 Mbit/s.
    internal static VideoSinkResult ApplyEdit(TrimRequest request)
    {
        using var source = AvAssetFrameSource.Open(request.Source.Path);
        if (source is null) return VideoSinkResult.Fail(Unreadable);
        using var sink = new AvAssetWriterVideoSink();

        // 8_000_000 bits per second is 8 Mbit/s; the output keeps the source's size and frame
        // rate.
        return VideoTrimmer.ApplyEdit(source, sink, request.DestinationPath, request.Range,
            request.Source.Width, request.Source.Height, request.Source.FramesPerSecond, 8_000_000);
    }

    // The same range with the annotations drawn into every frame.
    internal static VideoSinkResult BurnIn(BurnInRequest request)
    {
        using var source = AvAssetFrameSource.Open(request.Source.Path);
        if (source is null) return VideoSinkResult.Fail(Unreadable);
        using var sink = new AvAssetWriterVideoSink();

        // The same bit rate as a plain trim, so a burned-in copy is not smaller than a trimmed
        // one.
        return VideoBurnIn.Burn(source, sink, request.DestinationPath, request.Plan,
            request.Source.Width, request.Source.Height, request.Source.FramesPerSecond,
            8_000_000, request.Edit);
    }

    // The range as an animated GIF at the plan's size and frame rate.
    internal static GifEncodeResult ExportGif(GifExportRequest request)
    {
        using var source = AvAssetFrameSource.Open(request.Source.Path);
        if (source is null) return GifEncodeResult.Fail(Unreadable);

        return VideoGifExporter.Export(source, request.DestinationPath,
            request.Source.Width, request.Source.Height, request.Plan.FramesPerSecond,
            request.Range, new GifEncodeOptions { LoopCount = request.LoopForever ? 0 : 1 },
            request.Plan.Width, request.Plan.Height);
    }

    internal static IRecordingPlaybackEngine OpenPlayback(FinishedRecording recording) =>
        new MacPlaybackEngineAdapter(
            new FrameSourcePlaybackEngine(
                at => AvAssetFrameSource.Open(recording.Path, at), recording.Duration));
}

/// <summary>
/// Presents the frame-source playback engine to the player. A frame nobody
/// listens for is released at once.
/// </summary>
internal sealed class MacPlaybackEngineAdapter : IRecordingPlaybackEngine, IDisposable
{
    private readonly FrameSourcePlaybackEngine _engine;

    public MacPlaybackEngineAdapter(FrameSourcePlaybackEngine engine)
    {
        _engine = engine;

        _engine.FrameReady += bitmap =>
        {
            // The subscriber is read once into a local so an unsubscribe between the check and the
            // call cannot lose the frame; a subscriber then owns the bitmap.
            if (FrameReady is { } subscribed) subscribed(bitmap);
            else bitmap.Dispose();
        };
        _engine.PositionChanged += position => PositionChanged?.Invoke(position);
        _engine.Ended += () => Ended?.Invoke();
    }

    public event Action<SkiaSharp.SKBitmap>? FrameReady;
    public event Action<TimeSpan>? PositionChanged;
    public event Action? Ended;

    public TimeSpan Duration => _engine.Duration;
    public TimeSpan Position => _engine.Position;
    public bool IsPlaying => _engine.IsPlaying;
    public bool HasAudio => _engine.HasAudio;

    public bool Muted { get => _engine.Muted; set => _engine.Muted = value; }
    public double Volume { get => _engine.Volume; set => _engine.Volume = value; }

    public void Play() => _engine.Play();
    public void Pause() => _engine.Pause();
    public void Seek(TimeSpan position) => _engine.Seek(position);

    /// <summary>
    /// Disposing the adapter disposes the engine it wraps, so the adapter owns the engine passed
    /// in.
    /// </summary>
    public void Dispose() => _engine.Dispose();
}
