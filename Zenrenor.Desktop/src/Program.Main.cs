using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Threading;
using SkiaSharp;
using Velopack;
using Zenrenor.App;
using Zenrenor.App.Editor;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.App.Gallery;
using Zenrenor.App.Recording;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.App.Views;
using Zenrenor.Capture;
using Zenrenor.Capture.Windows;
using Zenrenor.Capture.Windows.Recording;
using Zenrenor.Capture.Windows.Security;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Destinations;
using Zenrenor.Core.Export;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Recording.Transcription;
using Zenrenor.Core.Storage;
using Zenrenor.CrashReporting;
using Zenrenor.Updater;

namespace Zenrenor.Desktop;

/// <summary>
/// The Windows entry point: the installer's hooks, the worker and developer modes, then the shared
/// app wired to the Windows services.
/// </summary>
internal static partial class Program
{
    private const int GwlExStyle = -20;

    private static WindowsCapturePlatform? _platform;
    private static LibraryHost? _library;
    private static GalleryWindow? _gallery;
    private static RollingBufferHost? _rollingBuffer;
    private static ScheduledCleanup? _cleanup;
    private static Mutex? _singleInstance;
    private static EventWaitHandle? _quitSignal;
    private static EventWaitHandle? _activationSignal;

    /// <summary>Editors the timing mode has closed, held weakly to count the ones still alive.</summary>
    private static readonly List<WeakReference> ClosedEditors = new();

    /// <summary>The developer modes that run once the bar is up, each ending the app itself.</summary>
    private static readonly string[] ShotSwitches =
    [
        "--capture-gallery", "--capture-editor", "--capture-bar", "--capture-settings", "--capture-first-run",
        "--capture-quick-annotate", "--capture-recording-review", "--capture-gif-export", "--capture-crop-overlay",
        "--capture-template-chooser", "--capture-rolling-buffer-consent", "--capture-smart-redact",
        "--capture-batch-dialog", "--capture-desktop-proof", "--drive-editor", "--drive-gallery", "--time-overlay",
    ];

    /// <summary>
    /// Windows UI and clipboard work need a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The installer runs this copy with its own arguments; it handles them and exits here.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Asked before uninstall, so a running copy does not hold on to files that are
                // about to be removed.
                AskRunningInstanceToQuit();
                HkcuRunKey.RemoveOnUninstall();
            })
            .OnBeforeUpdateFastCallback(_ => AskRunningInstanceToQuit())
            .Run();

        // Installed before Run, so a failure during startup is still logged.
        Zenrenor.Core.Diagnostics.CrashLog.InstallGlobalHandlers();
        CrashLog.Install();
        CrashNotice.Install();

        try
        {
            return Run(args);
        }
        catch (Exception ex)
        {
            CrashLog.Write($"ScreenSnip could not start: {ex}");
            return 1;
        }
    }

    private static int Run(string[] args)
    {
        // Children of a running copy: no single-instance claim and no UI.
        if (ValueOf(args, "--recording-worker") is { } pipe)
        {
            return RunRecordingWorker(pipe);
        }
        // Needs exactly four arguments. Unlike Has, the switch name here is compared
        // case-sensitively.
        if (args.Length == 4 && args[0] == "--video-worker")
        {
            return RunVideoWorker(args[1], args[2], args[3]);
        }
        // The installer's hand-shake outside Velopack: 0 when a running copy was asked to quit.
        if (Has(args, "--quit"))
        {
            return AskRunningInstanceToQuit() ? 0 : 1;
        }

        if (Has(args, "--self-test"))
        {
            AttachConsole();
            return SelfTest.RunAsync(Has(args, "--clipboard"), Has(args, "--library"), Has(args, "--share-gate"))
                .GetAwaiter().GetResult();
        }

        // When several switches are given, the first in ShotSwitches order wins.
        var shotMode = ShotSwitches.FirstOrDefault(s => Has(args, s));
        if (shotMode is not null)
        {
            AttachConsole();
        }
        if (Has(args, "--developer-shots"))
        {
            DeveloperShots.TurnOn();
        }

        // Claimed before the platform, settings or library are created, so a second copy only
        // signals the first copy and exits 0.
        if (!TryClaimSingleInstance(out _))
        {
            SignalRunningInstance();
            return 0;
        }

        _platform = WindowsCapturePlatform.Create();
        var platform = _platform;

        var settings = new SettingsStore(SettingsStore.DefaultPath(), new DpapiLibraryKeyProtector());
        if (settings.LoadMessage is { } settingsNotice)
        {
            CrashLog.Write(settingsNotice);
        }
        var policy = ManagedPolicyReader.Read().WithUpdateState(new WindowsRegistryPolicySource().Read());

        // As the macOS program: the single-instance claim above means this copy owns the run marker,
        // read before this run begins its own. Reports are sent only with consent, once, a minute after start.
        var crashReports = new CrashReportQueue(CrashFiles.Folder, () => settings.Current.SendCrashReports,
            () => CrashReport.UserAgentFor(AppVersion.Number(), policy.UpdateChannel, $"Windows {Environment.OSVersion.Version}"),
            CrashReportSender.SendAsync, CrashLog.Write);
        // This must run before RunMarker.Begin below, or it would read this run's own marker.
        if (RunMarker.PreviousRunDied() is { } died)
        {
            crashReports.RecordUncleanShutdown(died);
        }
        // The `using` keeps the one-shot timer referenced until Run returns. An unreferenced Timer
        // can be collected before it fires.
        using var crashReportTimer = new Timer(_ => _ = crashReports.SendPendingAsync(), null, TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);

        // Re-read on each call, so later storage changes reach recordings and timelapses. The
        // store below keeps the folder chosen at launch.
        string CaptureFolder() => policy.EffectiveStorageFolder(settings.Current.StorageFolder, CaptureStore.DefaultRootFolder());
        var captureFolder = CaptureFolder();

        var store = new CaptureStore(captureFolder);
        var clipboard = new WindowsClipboardService();
        var router = new CaptureRouter(store, new ClipboardAdapter(clipboard)) { ClipboardGate = GateClipboardAsync };
        // Each route reads the watermark as Settings last saved it.
        router.Watermark = settings.Current.Watermark;
        settings.Changed += (_, current) => router.Watermark = current.Watermark;
        var session = new CaptureSession(platform.Backend, platform.Windows, platform.Topology, router);

        // If the library fails, the app still starts. _library then stays null and every use of it
        // must allow for that.
        try
        {
            _library = LibraryHost.Create(captureFolder, new WindowsShellIntegration());
            if (_library.RecoveryNotice is { } notice)
            {
                CrashLog.Write(notice);
            }
            var library = _library;
            TagServices.Bind(new LibraryTags(library.Index));
            SmartRedactServices.Bind(new LibraryRedaction(library.Index));
            // Held in the field so its timer lives as long as the app.
            _cleanup = ScheduledCleanup.StartFor(library.Index, settings);
            session.Completed += (_, e) =>
            {
                // Only captures that were actually stored are counted and indexed.
                if (e.Routed?.Stored is { } stored)
                {
                    Zenrenor.Core.Diagnostics.UsageCounters.Count(stored.Metadata.CreatedUtc);
                    library.Record(stored);
                }
            };
        }
        catch (Exception ex)
        {
            CrashLog.Write("The capture library could not be opened", ex);
        }

        // Reads the field each time, so a library that failed to open gives the buffer none.
        _rollingBuffer = RollingBufferHost.Create(platform.Backend, platform.Topology, store, () => _library?.Index!);

        var recogniser = BuildRecogniser();
        Zenrenor.App.Sharing.ShareGateServices.Recognise = recogniser;
        FleetBeacon.ReportInBackground(CrashLog.Write);
        AccessibilityRelease.Install();
        GpuMemoryTrim.InstallForAllWindows();

        var destinations = BuildDestinations(settings, clipboard);
        destinations.PreSendGate = GateDestinationSendAsync;

        SnapApplication.Startup = new SnapStartup
        {
            Session = session,
            Settings = settings,
            ScreenRecording = new WindowsScreenRecordingPermission(),
            Destinations = destinations,
            Exporter = new ImageExporter(),
            Hotkeys = new Win32HotkeyService(),
            Platform = new WindowsPlatformIntegration(),
            Policy = policy,
            Clipboard = clipboard,
            Recognise = recogniser,
            RecognisedText = path => _library?.Index is { } index && index.GetByPath(path) is { } record
                ? index.RecognisedText(record.Id)
                : null,
            OpenGallery = ShowGallery,
            OpenInEditor = path => EditorLauncher.OpenInExistingWindowOnUiThread(path),
            StartRecording = target => BuildRecordingSession(target, settings, CaptureFolder()),
            RecoverRecording = RecoverableRecordingSink.Recover,
            EnumerateMicrophoneDevices = () => WasapiAudioSource.EnumerateDevices(AudioSourceKind.Microphone),
            EnumerateWebcamDevices = () => new WebcamDeviceEnumerator().Enumerate(),
            ExcludeFromCapture = ExcludeFromCaptures,
            ReadmitFromCapture = ReadmitFromCaptures,
            ApplyClickThrough = ApplyClickThroughToWindow,
            PinToAllVirtualDesktops = PinWindowToAllVirtualDesktops,
            IsWindowTopmost = IsWindowTopmost,
            WatchLeftClicks = platform.Windows.WatchLeftClicks,
            IsRecordingControlVisible = window => window.TryGetPlatformHandle()?.Handle is { } h && h != 0
                && platform.Windows.IsRecordingControlVisible(h),
            IsRecordingControlExcluded = window => window.TryGetPlatformHandle()?.Handle is { } h && h != 0
                && platform.Windows.IsExcludedFromCapture(h),
            CaptureScrolling = RunScrollingCapture,
            ProbeScrollEdges = ProbeScrollEdgesAt,
            RecordingEditing = new RecordingEditing
            {
                ReadFrames = ReadRecordingFrames,
                ApplyEdit = ApplyRecordingEdit,
                BurnIn = BurnInAnnotatedRecording,
                ExportGif = ExportRecordingAsGif,
                OpenPlayback = OpenRecordingPlayback,
                FirstFrame = LibraryHost.DecodeFirstVideoFrame,
                ReadTranscript = ReadRecordingTranscript,
                Transcribe = TranscribeRecordingAsync,
            },
            CheckForUpdate = new UpdateCheck().CheckForUpdatesAsync,
            SendFeedback = FeedbackInbox.CanSend ? FeedbackInbox.SendAsync : null,
            DeveloperShot = DeveloperShots.Enabled() ? PhotographEveryWindow : null,
            HostDiagnostics = () => [.. ReadInstallLines(), DescribeUpdatePolicy()],
            RollingBuffer = _rollingBuffer,
            Timelapse = new TimelapseRunner(session,
                () => settings.Current.EffectivePresets[0] with { Destination = CaptureDestination.File },
                CaptureFolder),
            // A copy started at sign-in (--tray) stays in the tray even when --editor is also given.
            OpenEditorBecauseAsked = Has(args, "--editor") && !Has(args, "--tray"),
            DiagnosticMode = shotMode is not null,
            OnBarReady = bar =>
            {
                // Shot modes start only once the bar exists, because some of them photograph it.
                if (shotMode is not null)
                {
                    RunShotMode(shotMode, args, bar, session);
                }
            },
        };

        // A copy that cannot update itself checks nothing and contacts nothing.
        if (shotMode is null && policy.UpdatesEnabled && SnapApplication.Startup.Platform.CanUpdateItself)
        {
            _ = CheckForUpdatesInBackgroundAsync();
        }
        SnapApplication.CatchPressesDuringStartup();

        // Begins only after setup succeeds. The marker is ended from both ProcessExit and the
        // finally, so either way of leaving records a clean end.
        RunMarker.Begin();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RunMarker.EndedCleanly();
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            RunMarker.EndedCleanly();
            // Cleanup is disposed before the library whose index it uses; the platform goes last.
            _cleanup?.Dispose();
            _library?.Dispose();
            _platform?.Dispose();
        }
    }

    /// <summary>
    /// The one automatic check, at this machine's own offset after launch so a fleet does not ask
    /// all at once, answered through the tray hint.
    /// </summary>
    private static async Task CheckForUpdatesInBackgroundAsync()
    {
        try
        {
            await Task.Delay(UpdateCheckSchedule.OffsetFor(Environment.MachineName)).ConfigureAwait(false);
            var outcome = await UpdateService.CheckAsync(CrashLog.Write, CancellationToken.None).ConfigureAwait(false);
            // Posted to the UI thread, because after ConfigureAwait(false) the code continues on a
            // pool thread.
            Dispatcher.UIThread.Post(() => TellTheUser(outcome));
        }
        catch (Exception ex)
        {
            CrashLog.Write("The update check at launch failed", ex);
        }
    }

    /// <summary>Starts the developer mode named on the command line once the bar exists.</summary>
    private static void RunShotMode(string mode, string[] args, CaptureBarWindow bar, CaptureSession session)
    {
        // Defaults to a temp file named after the switch: "--capture-bar" gives "capture-bar.png".
        var path = ValueOf(args, mode) ?? Path.Combine(Path.GetTempPath(), mode.TrimStart('-') + ".png");
        var sample = ValueOf(args, "--sample") ?? string.Empty;
        var dark = Has(args, "--dark");
        switch (mode)
        {
            case "--capture-gallery": CaptureGalleryWindow(path, dark); break;
            case "--capture-editor": CaptureEditorWindow(path, sample, ValueOf(args, "--tool"), dark, Has(args, "--editing")); break;
            case "--capture-bar": CaptureOwnBar(bar, path); break;
            case "--capture-settings": CaptureSettingsWindow(bar, path, Has(args, "--to-end")); break;
            // A missing or unparsable step means step 0.
            case "--capture-first-run": CaptureFirstRunWindow(path, int.TryParse(ValueOf(args, "--step"), out var step) ? step : 0); break;
            case "--capture-quick-annotate": CaptureQuickAnnotateWindow(path, sample); break;
            case "--capture-recording-review": CaptureRecordingReviewWindow(path, dark); break;
            case "--capture-gif-export": CaptureGifExportDialog(path, dark); break;
            case "--capture-crop-overlay": CaptureCropOverlay(path); break;
            case "--capture-template-chooser": CaptureTemplateChooser(path); break;
            case "--capture-rolling-buffer-consent": CaptureRollingBufferConsent(path); break;
            case "--capture-smart-redact": CaptureSmartRedactWindow(path, Has(args, "--incomplete-scan")); break;
            case "--capture-batch-dialog": CaptureBatchDialog(path); break;
            case "--capture-desktop-proof": CaptureDesktopProof(path); break;
            case "--drive-editor": DriveEditor(path); break;
            case "--drive-gallery": DriveGallery(path); break;
            case "--time-overlay":
                var timing = new OverlayTimingRun
                {
                    Warm = Has(args, "--warm"),
                    Trials = int.TryParse(ValueOf(args, "--trials"), out var trials) && trials > 0 ? trials : 5,
                    ReportPath = ValueOf(args, mode) ?? Path.Combine(Path.GetTempPath(), "snap-overlay-timing.txt"),
                };
                // Not awaited: the run ends the app itself when it finishes.
                _ = timing.RunAsync(session);
                break;
        }
    }

    /// <summary>
    /// Exact, case-insensitive match, so "--Tray" counts but "--tray=1" does not.
    /// </summary>
    private static bool Has(string[] args, string name) =>
        args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    private static TranscriptionRun Failed(string message) => new()
    {
        Result = new TranscriptionResult { Outcome = TranscriptionOutcome.Failed, Message = message },
    };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(
        string directory, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);

    /// <summary>
    /// Runs one recording edit in a worker process, so a decoder that fails takes the worker down and
    /// not the app. The request and the result cross as JSON files.
    /// </summary>
    private static TResult RunVideoOperation<TRequest, TResult>(
        string operation, TRequest request, string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        // Fails before any worker or temp file is created.
        if (!File.Exists(sourcePath))
        {
            return VideoOperationFailed<TResult>("The recording is no longer there.");
        }

        var json = CreateVideoWorkerJson();
        // A fresh name for each call, so overlapping operations never share request or result
        // files.
        var requestPath = Path.Combine(Path.GetTempPath(), $"jaldaRex-video-{Guid.NewGuid():N}.json");
        var resultPath = requestPath + ".result";
        try
        {
            File.WriteAllText(requestPath, JsonSerializer.Serialize(request, json));
            using var worker = TranscriberProcess.Start(RecordingWorkerExecutable,
                ["--video-worker", operation, requestPath, resultPath]);
            _ = worker.DrainAsync(CancellationToken.None);
            int exit;
            try
            {
                // Blocks the calling thread. On cancellation the worker is killed and its partial
                // output removed.
                exit = worker.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                worker.Kill();
                TryDelete(destinationPath);
                return VideoOperationFailed<TResult>("Stopped before it finished.");
            }

            // Success depends only on a readable result file. The exit code appears only in the
            // failure message.
            if (File.Exists(resultPath) && JsonSerializer.Deserialize<TResult>(File.ReadAllText(resultPath), json) is { } result)
            {
                return result;
            }
            TryDelete(destinationPath);
            return VideoOperationFailed<TResult>($"The recording could not be processed (the worker ended with code {exit}).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            CrashLog.Write($"The video {operation} could not run", ex);
            TryDelete(destinationPath);
            return VideoOperationFailed<TResult>("The recording could not be processed: " + ex.Message);
        }
        finally
        {
            // Both scratch files are removed on every path, including success.
            TryDelete(requestPath);
            TryDelete(resultPath);
        }
    }

    /// <summary>
    /// The worker side of <see cref="RunVideoOperation"/>: 0 when a result was written, 2 when the
    /// request was refused.
    /// </summary>
    private static int RunVideoWorker(string operation, string requestPath, string resultPath)
    {
        // Relative paths or a missing request are refused with 2, and no result file is written.
        if (!Path.IsPathFullyQualified(requestPath) || !Path.IsPathFullyQualified(resultPath) || !File.Exists(requestPath))
        {
            return 2;
        }

        var json = CreateVideoWorkerJson();
        var text = File.ReadAllText(requestPath);
        // An unknown operation or a null request also gives 2. The parent then reports failure
        // with that code.
        object? result = operation switch
        {
            "trim" => JsonSerializer.Deserialize<TrimRequest>(text, json) is { } trim ? ApplyRecordingEditLocal(trim) : null,
            "burn" => JsonSerializer.Deserialize<BurnInRequest>(text, json) is { } burn ? BurnInAnnotatedRecordingLocal(burn) : null,
            "gif" => JsonSerializer.Deserialize<GifExportRequest>(text, json) is { } gif ? ExportRecordingAsGifLocal(gif) : null,
            _ => null,
        };
        if (result is null)
        {
            return 2;
        }
        // Written by the result's runtime type, so the parent can read it back as the TResult it
        // expects.
        File.WriteAllText(resultPath, JsonSerializer.Serialize(result, result.GetType(), json));
        return 0;
    }

    /// <summary>
    /// TResult must be GifEncodeResult or VideoSinkResult; any other type throws
    /// InvalidCastException here.
    /// </summary>
    private static TResult VideoOperationFailed<TResult>(string message) =>
        (TResult)(typeof(TResult) == typeof(GifEncodeResult) ? GifEncodeResult.Fail(message) : (object)VideoSinkResult.Fail(message));

    private static void TryDelete(string path)
    {
        try
        {
            // A file that is already gone is not an error.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A scratch file left behind is harmless.
        }
    }

    /// <summary>
    /// Hands images to the Windows clipboard service and turns its answer into the outcome the
    /// capture router expects.
    /// </summary>
    internal sealed class ClipboardAdapter(IClipboardService clipboard) : IImageClipboard
    {
        public ClipboardOutcome SetImage(SKBitmap bitmap, string? filePath)
        {
            var result = clipboard.SetImage(bitmap, filePath);
            return result.Success
                ? ClipboardOutcome.Ok(result.Formats.ToArray())
                : ClipboardOutcome.Fail(result.Message ?? "The clipboard refused the image.");
        }
    }

    private sealed partial class OverlayTimingRun
    {
        /// <summary>
        /// Times the region overlay and the editor opening, <see cref="Trials"/> times each, with the
        /// machine's load beside them, writes the report to <see cref="ReportPath"/> and ends the app.
        /// </summary>
        internal async Task RunAsync(CaptureSession session)
        {
            var exit = 0;
            try
            {
                await Task.Delay(1200).ConfigureAwait(false);
                if (Warm)
                {
                    // The warm-up open is untimed and left out of the figures.
                    await Dispatcher.UIThread.InvokeAsync(() => OverlayWindow.TimeOneOpenAsync(session));
                }

                var lines = new List<string>();
                var overlays = new List<double>();
                var editors = new List<double>();
                var loads = new List<MachineLoad.Reading>();
                for (var i = 0; i < Trials; i++)
                {
                    // Sampled before each trial, so each report line shows the load under which
                    // that trial ran.
                    loads.Add(MachineLoad.Sample());
                    var overlay = await Dispatcher.UIThread.InvokeAsync(() => OverlayWindow.TimeOneOpenAsync(session));
                    var editor = await Dispatcher.UIThread.InvokeAsync(() => TimeOneEditorAsync(session));
                    // The overlay figure is the sum of its five stages; the editor figure is its
                    // show time alone.
                    var total = overlay.GrabMs + overlay.ConvertMs + overlay.ConstructMs + overlay.ShowMs + overlay.FirstFrameMs;
                    overlays.Add(total);
                    editors.Add(editor.ShowMs);
                    lines.Add($"Trial {i + 1}: overlay {total:0} ms (grab {overlay.GrabMs:0}, convert {overlay.ConvertMs:0}, "
                        + $"construct {overlay.ConstructMs:0}, show {overlay.ShowMs:0}, first frame {overlay.FirstFrameMs:0}) "
                        + $"at {overlay.Width}x{overlay.Height}; editor {editor.ShowMs:0} ms; {loads[^1]}");
                }

                lines.Add($"Median: overlay {Median(overlays):0} ms, editor {Median(editors):0} ms over {Trials} trial(s){(Warm ? ", after one warm-up" : "")}.");
                lines.Add(MachineLoad.Verdict(loads));
                File.WriteAllLines(ReportPath, lines);
                foreach (var line in lines) Console.WriteLine(line);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Timing failed: " + ex);
                exit = 1;
            }

            // Always shuts down, with exit 1 if the timing failed. It runs on the UI thread
            // because the lifetime belongs to it.
            await Dispatcher.UIThread.InvokeAsync(() =>
                (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IControlledApplicationLifetime)?.Shutdown(exit));
        }
    }
}
