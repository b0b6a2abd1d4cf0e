using Avalonia;
using Avalonia.Controls;
using SkiaSharp;
using Zenrenor.App;
using Zenrenor.App.Editor;
using Zenrenor.App.Gallery;
using Zenrenor.App.Recording;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.App.Views;
using Zenrenor.Capture;
using Zenrenor.Capture.Mac;
using Zenrenor.Capture.Mac.Destinations;
using Zenrenor.Capture.Mac.Recording;
using Zenrenor.Capture.Mac.Security;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Destinations;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Export;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Library;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Security;
using Zenrenor.Core.Storage;
using Zenrenor.Core.Recording;
using Zenrenor.CrashReporting;

namespace Zenrenor.Desktop.Mac;

/// <summary>The macOS entry point: wires the shared app to the services and starts the bar.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public static class Program
{
    static LibraryIndex? _library;
    static ThumbnailStore? _thumbnails;
    static TextRecognitionQueue? _recognitionQueue;
    static GalleryWindow? _gallery;
    static AutoTagSettings? _autoTags;
    static ScheduledCleanup? _cleanup;

    static RollingBufferHost? _rollingBuffer;

    static string _libraryFolder = string.Empty;
    static string? _libraryNotice;

    /// <summary>
    /// When the previous run died without a clean exit, read in Main before anything else.
    /// </summary>
    static DateTimeOffset? _previousRunDied;
    static bool _ownsRunMarker;

    static CrashReportQueue? _crashReports;

    static System.Threading.Timer? _crashReportTimer;

    static string MacOsName() => $"macOS {Environment.OSVersion.Version}";

    [STAThread]
    public static int Main(string[] args)
    {
        // Installed first so that a failure while reading the run marker, or anywhere in Run,
        // still reaches the crash log.
        CrashLog.InstallGlobalHandlers();
        CrashFiles.Install();

        // Another live copy owns the run marker, so this one neither reads nor writes it.
        bool livingCopyRanFirst = RunMarker.WrittenByAnotherLiveCopy();

        // Read here, before Run, because Run later calls RunMarker.Begin, which would replace the
        // evidence of the previous run. A second live copy gets null and never owns the marker.
        _previousRunDied = livingCopyRanFirst ? null : RunMarker.PreviousRunDied();
        _ownsRunMarker = !livingCopyRanFirst;

        try
        {
            return Run(args);
        }
        catch (Exception ex)
        {
            CrashLog.Write($"ScreenSnip could not start: {ex}");
            Console.Error.WriteLine("ScreenSnip could not start: " + ex.Message);
            return 1;
        }
    }

    static int Run(string[] args)
    {
        // The status query returns before settings are loaded or crash reporting starts, so it has
        // no side effects.
        if (args.Contains("--print-screen-recording-status", StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine(new MacScreenRecordingPermission().Status);
            return 0;
        }

        var settings = new SettingsStore(SettingsStore.DefaultPath(), new KeychainLibraryKeyProtector());
        if (settings.LoadMessage is { } settingsNotice)
        {
            CrashLog.Write(settingsNotice);
        }

        // After the settings, because whether reports are sent is itself a setting.
        _crashReports = new CrashReportQueue(CrashFiles.Folder,
            () => settings.Current.SendCrashReports,
            () => CrashReport.UserAgentFor(AppVersion.Number(), null, MacOsName()),
            CrashReportSender.SendAsync, CrashLog.Write);

        // A marker that survived its own process died on us: no exit hook ran for it.
        if (_previousRunDied is { } died)
        {
            _crashReports.RecordUncleanShutdown(died);
        }

        // Fires once, a minute after start, because the period is InfiniteTimeSpan. It is disposed
        // when the app exits, so reports that are still pending wait for a later run.
        _crashReportTimer = new System.Threading.Timer(_ =>
            _ = _crashReports.SendPendingAsync(), null,
            TimeSpan.FromMinutes(1), System.Threading.Timeout.InfiniteTimeSpan);

        // The topology owns the translation from native display pixels to the physical
        // coordinates shared by all platforms. It therefore comes before any window placement.
        var topology = new MacDisplayTopology();
        // Window placement has to know the topology before anything works out a window position.
        WindowPlacement.UsePointsFor(topology);
        var windows = new MacWindowEnumerator(topology);
        var coreGraphics = new CoreGraphicsCaptureBackend(topology);
        // Still captures use ScreenCaptureKit, with CoreGraphics beneath it.
        //
        // ZENRENOR_FORCE_COREGRAPHICS=1 is the escape hatch for when this path itself starts
        // misbehaving on a machine.
        ICaptureBackend captureBackend = Environment.GetEnvironmentVariable("ZENRENOR_FORCE_COREGRAPHICS") == "1"
            ? coreGraphics
            : new MacStillsBackend(new ScreenCaptureKitBackend(topology, new MacScreenRecordingPermission()), coreGraphics, CrashLog.Write);

        // An empty storage folder setting falls back to the default root, just as the timelapse
        // folder lambda below does.
        string captureFolder = settings.Current.StorageFolder is { Length: > 0 } folder
            ? folder
            : CaptureStore.DefaultRootFolder();

        var captureStore = new CaptureStore(captureFolder);
        var macClipboard = new MacClipboardService();
        var clipboard = new ClipboardAdapter(macClipboard);
        var router = new CaptureRouter(captureStore, clipboard) { ClipboardGate = Zenrenor.App.Sharing.ClipboardShareGate.CheckAsync };
        // Each route reads the watermark as Settings last saved it.
        router.Watermark = settings.Current.Watermark;
        settings.Changed += (_, current) => router.Watermark = current.Watermark;
        var session = new CaptureSession(captureBackend, windows, topology, router)
        {
            SelectionArea = () => (topology.MonitorUnderPointer() ?? topology.Primary)?.Bounds,
            SelectionSurfaces = () => [.. topology.Monitors.Select(m => m.Bounds)],
            FreezeWindowsWithGrab = true
        };

        BuildLibraryIndexAndWireCompletion(captureFolder, session, settings);

        // The lambda reads _library each time it is called, so it returns null whenever the
        // library failed to open.
        _rollingBuffer = RollingBufferHost.Create(coreGraphics, topology, captureStore, () => _library);

        var recogniser = BuildRecogniser();
        Zenrenor.App.Sharing.ShareGateServices.Recognise = recogniser;

        SnapApplication.Startup = new SnapStartup
        {
            Session = session,
            Settings = settings,
            SendFeedback = FeedbackInbox.CanSend ? FeedbackInbox.SendAsync : null,
            Destinations = new DestinationRegistry { PreSendGate = Zenrenor.App.Sharing.DestinationSendGate.CheckAsync }
                .Add(new MacEmailDestination(macClipboard.SetText))
                .Add(new MacPrinterDestination())
                // Read live, so that Settings can change the editor without a restart.
                .Add(new MacExternalEditorDestination(() =>
                {
                    string name = settings.Current.ExternalEditorPath;
                    return string.IsNullOrWhiteSpace(name) ? null : name;
                })),
            Exporter = new ImageExporter(),
            Hotkeys = new MacHotkeyService(),
            Platform = new MacPlatformIntegration(),
            ScreenRecording = new MacScreenRecordingPermission(),
            OpenEditorBecauseAsked = args.Contains("--editor", StringComparer.OrdinalIgnoreCase),
            Clipboard = macClipboard,
            Recognise = recogniser,
            OpenInEditor = path => EditorLauncher.OpenInExistingWindowOnUiThread(path),
            OpenGallery = ShowGallery,
            OnBarReady = bar =>
            {
                if (_libraryNotice is { } notice)
                {
                    bar.ShowNotice(notice);
                }

                // The bar opens on the active Space and stays: the habit is the bar and then
                // the drag, with no dead click on the previous Space first.
                if (bar.TryGetPlatformHandle()?.Handle is { } barHandle && barHandle != 0)
                {
                    MacSpaces.JoinAllSpaces(barHandle);
                }

                FollowDockPresence(bar);
            },
            StartRecording = target => BuildRecordingSession(target, topology, windows, coreGraphics, captureFolder, settings),
            EnumerateMicrophoneDevices = MacMicrophoneDevices.Enumerate,
            EnumerateWebcamDevices = MacWebcamSource.Enumerate,
            ReadmitFromCapture = window =>
            {
                // A window with no native handle, or a zero handle, is left as it is.
                if (window.TryGetPlatformHandle()?.Handle is not { } handle || handle == 0)
                {
                    return;
                }

                // The exemption is cleared when the window closes, so a stale one does not
                // outlive it.
                if (!MacCaptureReadmission.Readmit(handle))
                {
                    return;
                }

                // Forget is subscribed only when Readmit succeeded, so there is nothing to clear
                // for a window that was never readmitted.
                window.Closed += (_, _) => MacCaptureReadmission.Forget(handle);
            },
            RecordingEditing = MacRecordingEditing.Build(),
            WatchLeftClicks = onLeftButtonDown => MacClickWatch.Watch(topology, onLeftButtonDown),
            PinToAllVirtualDesktops = window =>
            {
                if (window.TryGetPlatformHandle()?.Handle is { } handle && handle != 0)
                {
                    MacSpaces.JoinAllSpaces(handle);
                }
            },
            // Window-server level, not Window.Topmost. Injected the way PinToAllVirtualDesktops
            // is, so the App layer stays off AppKit.
            IsWindowTopmost = window => window.TryGetPlatformHandle()?.Handle is { } handle && handle != 0
                && MacWindowLevel.IsAboveNormalWindows(handle),
            // For the recording boundary only.
            ApplyClickThrough = window =>
            {
                if (window.TryGetPlatformHandle()?.Handle is { } handle && handle != 0
                    && !MacClickThrough.Apply(handle))
                {
                    CrashLog.Write("The recording boundary could not be made click-through; clicks inside the recorded area will not reach the apps underneath.");
                }
            },

            RollingBuffer = _rollingBuffer,

            // The unattended timelapse: it takes its preset and folder from settings rather than
            // opening a dialog, so it can run with nobody at the screen.
            Timelapse = new TimelapseRunner(session, () =>
                    settings.Current.EffectivePresets[0] with { Destination = CaptureDestination.File },
                () => settings.Current.StorageFolder is { Length: > 0 } folder
                    ? folder
                    : CaptureStore.DefaultRootFolder())
        };

        OverlayWindow.BeforeShown = window =>
        {
            // A zero or missing handle means there is no native window to join to Spaces yet.
            if (window.TryGetPlatformHandle()?.Handle is { } handle && handle != 0)
            {
                // Joined on every Space.
                MacSpaces.JoinAllSpaces(handle);
            }
        };
        OverlayWindow.AfterOpened = window =>
        {
            if (window.TryGetPlatformHandle()?.Handle is { } handle && handle != 0)
            {
                // Last, because a level set any earlier is reverted when the window is shown.
                MacSpaces.RaiseAboveMenuBar(handle);
            }
        };

        // The marker is begun only after all wiring succeeds and just before the UI starts. A
        // failure earlier in Run therefore leaves no marker, and the next run does not count it as
        // a crash.
        if (_ownsRunMarker)
        {
            RunMarker.Begin();
            // Both this hook and the finally block below mark a clean end, so EndedCleanly can run
            // twice in one exit.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => RunMarker.EndedCleanly();
        }

        try
        {
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            _crashReportTimer?.Dispose();
            if (_ownsRunMarker)
            {
                RunMarker.EndedCleanly();
            }
        }
    }

    static void ShowGallery()
    {
        // Both fields are copied into locals, so the null check and their use later see the same
        // values.
        var index = _library;
        var thumbnails = _thumbnails;
        if (index is null || thumbnails is null)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                SnapApplication.Bar?.Announce("The capture library could not be opened, so there is nothing to browse yet. Unlock this Mac and restart ScreenSnip if its screen was asleep."));
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Only one gallery at a time: a second request brings the open one forward. Closed
            // clears the field so that the next request builds a fresh window.
            if (_gallery is { } open)
            {
                open.Activate();
                return;
            }

            var window = new GalleryWindow(index, thumbnails,
                SnapApplication.Shell?.EffectiveStorageFolder ?? _libraryFolder)
            {
                OpenCapture = path =>
                {
                    // A saved recording cannot be opened in the still-image editor, so say so
                    // rather than dropping it into an editor that cannot read it.
                    if (string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase))
                    {
                        _gallery?.ShowStatus("Reopening a saved recording from the Library isn't supported on this build yet.");
                        return;
                    }
                    // This starting value is always overwritten through the out parameter.
                    var outcome = ReuseOutcome.Vanished;
                    EditorLauncher.OpenInExistingWindow(path, out outcome);
                    // StayedPut means the existing editor kept its unsaved marks, so the capture
                    // went to a new window instead.
                    if (outcome == ReuseOutcome.StayedPut)
                    {
                        _gallery?.ShowStatus("Opened in a new window — the editor already open has unsaved marks. Save or close it and the next one will open in place.");
                    }
                },
                OpenCaptureInNewWindow = path =>
                {
                    if (string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase))
                    {
                        _gallery?.ShowStatus("Reopening a saved recording from the Library isn't supported on this build yet.");
                        return;
                    }
                    EditorLauncher.Open(path, null);
                },
                AutoTagSettingsForLibrary = _autoTags
            };
            window.Closed += (_, _) => _gallery = null;
            _gallery = window;
            window.Show();
        });
    }

    /// <summary>
    /// Assembles the writer, the sources and the session for one recording.
    ///
    /// Microphone and system audio are mixed into the one audio track the MP4 writer takes.
    /// </summary>
    static (RecordingSession Session, Action StopCapture, Zenrenor.App.Recording.RecordingAudioMonitor? Monitor, IWebcamSource? Webcam) BuildRecordingSession(
        RecordingTarget target, MacDisplayTopology topology, MacWindowEnumerator windows,
        CoreGraphicsCaptureBackend backend, string captureFolder, SettingsStore settings)
    {
        // The size is resolved before any audio or webcam source starts. A display or window that
        // has gone throws here, with nothing yet to dispose.
        var (width, height) = ResolveRecordingSize(target, topology, windows);

        string fileName = $"Recording {DateTime.Now:yyyy-MM-dd HHmmss}.mp4";
        string outputPath = Path.Combine(captureFolder, fileName);

        var format = AudioFormat.Default;
        var sources = StartAudioSources(settings.Current);

        MacWebcamSource? webcam = null;
        RecordingSession session;
        try
        {
            webcam = StartWebcam(settings.Current);

            var sink = new AvAssetWriterVideoSink();
            // The audio track is enabled only when at least one source exists, and this must
            // happen before session.Start opens the writer.
            if (sources.Count > 0)
            {
                sink.EnableAudio(format);
            }

            // 15 frames per second also appears in the sink format and in the frame loop options.
            // All three must change together.
            session = new RecordingSession(sink, 15);
            session.Start(new VideoSinkFormat
            {
                OutputPath = outputPath,
                Width = width,
                Height = height,
                FramesPerSecond = 15
            });
        }
        catch
        {
            foreach (var source in sources)
            {
                source.Dispose();
            }
            webcam?.Dispose();
            throw;
        }

        AudioMixer? mixer = null;
        RecordingAudioMonitor? monitor = null;
        RecordingFrameLoop? frameLoop = null;

        // The order matters: frames stop first, then the mixer, and only then the sources it reads
        // from, then the webcam. frameLoop and mixer may still be null here, either when start
        // failed partway or when there is no audio.
        void StopCapture()
        {
            frameLoop?.Stop();
            mixer?.Dispose();
            foreach (var source in sources)
            {
                source.Dispose();
            }
            webcam?.Dispose();
        }

        try
        {
            frameLoop = new RecordingFrameLoop(backend, session, target,
                new RecordingFrameLoopOptions { FramesPerSecond = 15 }, windows);
            // Stopped can be raised off the UI thread, so the handling is posted to the
            // dispatcher.
            frameLoop.Stopped += (_, reason) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                CrashLog.Write("The recording stopped on its own: " + reason);
                // Through the shell, because reaching into the bar here would leave a live countdown
                // or trimming animation running and the next capture's key handling dead.
                SnapApplication.Bar?.Announce("Recording stopped: " + reason);
                SnapApplication.StopRecordingBecauseItFailed();
            });

            frameLoop.Start();

            if (sources.Count > 0)
            {
                mixer = new AudioMixer(format, sources);
                // Each mixed chunk is handed straight to the session, which writes it into the
                // single MP4 audio track.
                mixer.MixedChunkReady += (_, chunk) => session.OfferAudioChunk(chunk);
                mixer.Start();
                monitor = new RecordingAudioMonitor(sources);
            }
        }
        catch
        {
            try
            {
                StopCapture();
            }
            catch (Exception ex)
            {
                CrashLog.Write("A recording that failed to start could not be stopped", ex);
            }
            try
            {
                session.Stop();
            }
            catch (Exception ex)
            {
                CrashLog.Write("A recording that failed to start could not be finalised", ex);
            }
            throw;
        }

        return (session, StopCapture, monitor, webcam);
    }

    static Zenrenor.Capture.Mac.Recording.MacWebcamSource? StartWebcam(AppSettings current)
    {
        if (!current.CaptureWebcam)
        {
            return null;
        }
        var devices = Zenrenor.Capture.Mac.Recording.MacWebcamSource.Enumerate();
        if (devices.Count == 0)
        {
            return null;
        }
        // A stored device id is used while that device is still present. An empty id, or one that
        // is no longer listed, falls back to the first device.
        var device = (current.WebcamDeviceId is { Length: > 0 } id
            ? devices.FirstOrDefault(d => d.Id == id)
            : null) ?? devices[0];
        var source = new Zenrenor.Capture.Mac.Recording.MacWebcamSource(device);
        try
        {
            source.Start();
            return source;
        }
        catch
        {
            // A webcam that fails to start is disposed here, so the caller only ever receives a
            // started source or an exception.
            source.Dispose();
            throw;
        }
    }

    static List<Zenrenor.Core.Recording.IAudioSource> StartAudioSources(AppSettings current)
    {
        var sources = new List<Zenrenor.Core.Recording.IAudioSource>();
        if (current.CaptureSystemAudio)
        {
            sources.Add(new Zenrenor.Capture.Mac.Recording.MacSystemAudioSource());
        }
        if (current.CaptureMicrophone)
        {
            sources.Add(new Zenrenor.Capture.Mac.Recording.MacMicrophoneSource(current.MicrophoneDeviceId));
        }
        // Sources are started before the list is returned. The caller disposes them on every later
        // failure.
        Zenrenor.Core.Recording.AudioSources.StartAll(sources);
        return sources;
    }

    static (int Width, int Height) ResolveRecordingSize(RecordingTarget target, MacDisplayTopology topology,
        MacWindowEnumerator windows)
    {
        switch (target.Kind)
        {
            case RecordingSourceKind.Region:
                // A Region target is expected to carry a Region; if it does not, Value throws.
                var region = target.Region!.Value;
                return (region.Width, region.Height);
            case RecordingSourceKind.Display:
                var monitor = topology.Monitors.FirstOrDefault(m => m.Id == target.MonitorId)
                    ?? throw new InvalidOperationException(
                        $"Display '{target.MonitorId}' was not found.");
                return (monitor.Bounds.Width, monitor.Bounds.Height);
            case RecordingSourceKind.Window:
                var window = windows.GetTopLevelWindows().FirstOrDefault(w => w.Handle == target.WindowHandle)
                    ?? throw new InvalidOperationException("The window being recorded could not be found.");
                return (window.Bounds.Width, window.Bounds.Height);
            default:
                throw new InvalidOperationException(
                    $"Unknown recording target kind: {target.Kind}.");
        }
    }

    static Func<SKBitmap, CancellationToken, Task<RecognisedText>>? BuildRecogniser()
    {
        var recogniser = new MacTextRecogniser();
        if (!recogniser.IsAvailable)
        {
            CrashLog.Write("Text recognition is unavailable: Apple Vision reported no recognition languages in this session, which is what a Mac with no display attached and awake does.");
            return null;
        }

        // The delegate keeps this one recogniser for the rest of the process.
        return (bitmap, cancellation) => recogniser.RecogniseAsync(
            bitmap, TextRecognitionOptions.Default, cancellation);
    }

    /// <summary>
    /// Opens the library and subscribes the capture-completion handler. Reads no settings —
    /// the caller has already resolved the capture folder. The completion handler is
    /// subscribed only when the index opens; without a library there is nothing to index.
    /// </summary>
    static void BuildLibraryIndexAndWireCompletion(string captureFolder, CaptureSession session, SettingsStore settings)
    {
        LibraryIndex? library;
        LibraryRecoveryReport report;
        try
        {
            // The index lives in a hidden folder inside the capture folder, so a different storage
            // folder gets its own library.
            var indexFolder = Path.Combine(captureFolder, ".index");
            Directory.CreateDirectory(indexFolder);
            string databasePath = Path.Combine(indexFolder, "library.db");

            library = LibraryIndex.OpenOrRecover(databasePath, out report, new MacShellIntegration(),
                keyProvider: new LibraryKeyStore(databasePath, new KeychainLibraryKeyProtector()),
                videoFrameDecoder: MacRecordingEditing.FirstFrame,
                videoDimensions: MacRecordingEditing.Dimensions);

            // A notice is recorded and kept for the bar only when a recovery actually took place.
            if (report.Recovered)
            {
                if (report.Notice is { } notice)
                {
                    CrashLog.Write(notice);
                    _libraryNotice = notice;
                }
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("The capture library could not be opened: " + ex.Message);
            // With no library, the completion handler is never subscribed and the gallery shows
            // its unavailable message.
            library = null;
        }

        if (library is null)
        {
            return;
        }

        // The handler captures this local, not the static field.
        var opened = library;
        _library = opened;
        TagServices.Bind(new LibraryTags(opened));
        Zenrenor.App.Editor.Dialogs.SmartRedactServices.Bind(new Zenrenor.App.Editor.Dialogs.LibraryRedaction(opened));
        _libraryFolder = captureFolder;
        // If the index supplies no thumbnail store, one is placed beside the database file.
        _thumbnails = opened.Thumbnails ?? ThumbnailStore.BesideDatabase(opened.DatabasePath);
        var autoTags = _autoTags = AutoTagSettings.BesideDatabase(opened.DatabasePath);
        // Held in the field so its timer lives as long as the app.
        _cleanup = ScheduledCleanup.StartFor(opened, settings);
        StartTextRecognitionQueue(opened);

        session.Completed += (_, e) =>
        {
            // A capture that was not written to disk has no stored result, so there is nothing to
            // index.
            var stored = e.Routed?.Stored;
            if (stored is null)
            {
                return;
            }

            UsageCounters.Count(stored.Metadata.CreatedUtc);
            try
            {
                var id = opened.Upsert(CaptureRecord.FromCapture(stored.Path, stored.Metadata, stored.Bytes));
                // The rules are applied to each stored capture, as the Windows program's LibraryHost does.
                if (autoTags.Load() is { Count: > 0 } rules && opened.Get(id) is { } saved)
                {
                    new AutoTagger(opened, autoTags.HistoryPath).Apply(saved, rules);
                }
            }
            catch (Exception ex)
            {
                // The capture itself succeeded — the screenshot is on disk — so a library
                // write that fails must never turn that into a reported failure.
                CrashLog.Write("The capture at " + stored.Path + " could not be indexed: " + ex.Message);
            }
        };
    }

    /// <summary>
    /// Starts the Vision queue when recognition is available on this host
    /// (<see cref="MacTextRecogniser.IsAvailable"/>); does nothing on an unavailable host.
    /// A failure to start is logged but non-fatal — the gallery still works without text search.
    /// </summary>
    static void StartTextRecognitionQueue(LibraryIndex index)
    {
        try
        {
            // The check is repeated here because this method can be reached even when
            // BuildRecogniser returned null.
            var recogniser = new MacTextRecogniser();
            if (!recogniser.IsAvailable)
            {
                return;
            }
            var queue = new TextRecognitionQueue(
                index,
                async (path, token) =>
                {
                    // The image is decoded at a reduced size capped by 2048. A file that cannot be
                    // decoded yields empty text rather than an error.
                    using var bitmap = ThumbnailStore.DecodeScaled(path, 2048);
                    if (bitmap is null)
                    {
                        return RecognisedText.Empty;
                    }
                    return await recogniser.RecogniseAsync(
                        bitmap, TextRecognitionOptions.Default, token).ConfigureAwait(false);
                },
                2);
            queue.Start();
            _recognitionQueue = queue;
        }
        catch (Exception ex)
        {
            CrashLog.Write("Text recognition could not be started: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows the Dock icon while any window other than the bar is visible and shown in the
    /// taskbar, and drops it the instant nothing is left but the bar.
    ///
    /// Rather than enumerate the places windows are shown, this watches every window opening,
    /// closing and changing visibility, and re-evaluates on each one.
    /// </summary>
    static void FollowDockPresence(Window bar)
    {
        void Evaluate()
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is not
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            {
                return;
            }

            // The bar never counts, and neither do hidden windows or windows kept out of the
            // taskbar.
            var others = lifetime.Windows.Where(w => !ReferenceEquals(w, bar)
                && w.IsVisible && w.ShowInTaskbar).ToList();

            // A line is logged only when Show returns true.
            if (MacDockPresence.Show(others.Count > 0))
            {
                CrashLog.Write(others.Count > 0
                    ? "Dock icon shown for: " + string.Join(", ", others.Select(w => w.GetType().Name)) + "."
                    : "Dock icon hidden: only the bar is up, so it can reach a full-screen app.");
            }
        }

        // Posted, so the evaluation runs on the UI thread after the window event has finished.
        void EvaluateOnUi() => Avalonia.Threading.Dispatcher.UIThread.Post(Evaluate);

        Window.WindowOpenedEvent.AddClassHandler<Window>((_, _) => EvaluateOnUi());
        Window.WindowClosedEvent.AddClassHandler<Window>((_, _) => EvaluateOnUi());

        // A window shown or hidden without opening or closing also changes the answer, so
        // visibility is watched at class level too.
        Avalonia.AvaloniaObjectExtensions.AddClassHandler<Window>(
            Visual.IsVisibleProperty.Changed,
            (_, _) => EvaluateOnUi());

        // An initial evaluation, because windows may already be open before any handler fires.
        Evaluate();
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<SnapApplication>()
        .UsePlatformDetect()
        .WithInterFont()
        .With(new MacOSPlatformOptions
        {
            // The bar runs without a Dock icon; FollowDockPresence shows one while another
            // window is up.
            ShowInDock = false
        })
        .LogToTrace()
        .AfterSetup(builder =>
        {
            // Instance is set by the time AfterSetup runs, which is what the null-forgiving
            // operator relies on.
            builder.Instance!.Name = "ScreenSnip";
        });
}
