// Stand-in host: does the platform host's part on Linux (X11) and no more. It wires the real classes the way
// the macOS program's Program.Run wires them, fills the OS seams with the stand-ins beside it, and starts
// Avalonia's classic desktop lifetime.
using Avalonia;
using SkiaSharp;
using Zenrenor.App;
using Zenrenor.App.Editor;
using Zenrenor.App.Gallery;
using Zenrenor.App.Recording;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.App.Sharing;
using Zenrenor.Capture;
using Zenrenor.Capture.Recording;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Destinations;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Library;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Recording.Transcription;
using Zenrenor.Core.Security;
using Zenrenor.Core.Storage;
using Zenrenor.CrashReporting;

namespace Zenrenor.StandInHost;

/// <summary>The OS seams the host fills; the program passes the X11 stand-ins, a test its own.</summary>
internal sealed record Seams(
    ICaptureBackend Backend, IDisplayTopology Topology, IWindowEnumerator Windows, IClipboardService Clipboard,
    IImageClipboard ImageClipboard, IShellIntegration Shell, ILibraryKeyProtector KeyProtector,
    Func<SKBitmap, CancellationToken, Task<RecognisedText>>? Recognise);

internal static class Program
{
    static LibraryIndex? _library;
    static ThumbnailStore? _thumbnails;
    static GalleryWindow? _gallery;
    static TranscriptSidecarStore? _transcripts;
    static AutoTagSettings? _autoTags;
    static ScheduledCleanup? _cleanup;

    internal static LibraryIndex? Library => _library;
    internal static TranscriptSidecarStore? Transcripts => _transcripts;

    [STAThread]
    public static int Main(string[] args)
    {
        // A desktop session has these folders; a fresh home may not, and .NET then answers an empty path.
        foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.DesktopDirectory })
        {
            Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create);
        }
        CrashLog.InstallGlobalHandlers();
        CrashFiles.Install();
        // One copy at a time: a second start asks the running one to come forward and exits.
        if (!OneCopy.TryClaim(Zenrenor.Core.AppPaths.Local(), () => Avalonia.Threading.Dispatcher.UIThread.Post(SnapApplication.BringFrontDoorForward)))
        {
            return 0;
        }
        // Read before this run begins its own marker; a second live copy neither reads nor writes it.
        bool ownsRunMarker = !RunMarker.WrittenByAnotherLiveCopy();
        var previousRunDied = ownsRunMarker ? RunMarker.PreviousRunDied() : null;
        try
        {
            Xlib.XInitThreads();
            var screen = new XlibScreen();
            var clipboard = new XclipClipboard();
            var protector = new KeyFileProtector(Path.Combine(Path.GetDirectoryName(SettingsStore.DefaultPath())!, "library-key-wrap.bin"));
            var settings = new SettingsStore(SettingsStore.DefaultPath(), protector);
            if (settings.LoadMessage is { } notice)
            {
                CrashLog.Write(notice);
            }
            // As the macOS program: sent only with consent, once, a minute after start.
            var crashReports = new CrashReportQueue(CrashFiles.Folder, () => settings.Current.SendCrashReports,
                () => CrashReport.UserAgentFor(AppVersion.Number(), null, System.Runtime.InteropServices.RuntimeInformation.OSDescription),
                CrashReportSender.SendAsync, CrashLog.Write);
            if (previousRunDied is { } died)
            {
                crashReports.RecordUncleanShutdown(died);
            }
            using var crashReportTimer = new Timer(_ => _ = crashReports.SendPendingAsync(), null, TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);
            SnapApplication.Startup = Wire(settings, new Seams(screen, screen, screen, clipboard, clipboard, new TrashShell(),
                protector, TesseractRecogniser.RecogniseAsync), new XlibHotkeys());
            if (ownsRunMarker)
            {
                RunMarker.Begin();
                AppDomain.CurrentDomain.ProcessExit += (_, _) => RunMarker.EndedCleanly();
            }
            return AppBuilder.Configure<SnapApplication>().UsePlatformDetect().WithInterFont().LogToTrace()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            CrashLog.Write("The stand-in host could not start", ex);
            Console.Error.WriteLine("Zenrenor could not start: " + ex.Message);
            return 1;
        }
    }

    internal static SnapStartup Wire(SettingsStore settings, Seams seams, IHotkeyService? hotkeys)
    {
        string Folder() => settings.Current.StorageFolder is { Length: > 0 } folder ? folder : CaptureStore.DefaultRootFolder();
        string captureFolder = Folder();
        var captureStore = new CaptureStore(captureFolder);
        var router = new CaptureRouter(captureStore, seams.ImageClipboard) { ClipboardGate = ClipboardShareGate.CheckAsync };
        router.Watermark = settings.Current.Watermark;
        settings.Changed += (_, current) => router.Watermark = current.Watermark;
        var session = new CaptureSession(seams.Backend, seams.Windows, seams.Topology, router)
        {
            SelectionArea = () => seams.Topology.Primary.Bounds,
            SelectionSurfaces = () => [.. seams.Topology.Monitors.Select(m => m.Bounds)],
            FreezeWindowsWithGrab = true,
        };
        OpenLibrary(captureFolder, session, seams, settings);
        Zenrenor.App.Sharing.ShareGateServices.Recognise = seams.Recognise;
        return new SnapStartup
        {
            Session = session,
            Settings = settings,
            Destinations = new DestinationRegistry { PreSendGate = Zenrenor.App.Sharing.DestinationSendGate.CheckAsync }
                .Add(new WordDestination(Folder, path => seams.Shell.OpenWithDefaultApplication(path))).AddUnbuiltCloudDestinations(),
            Exporter = new Zenrenor.Core.Export.ImageExporter(),
            Hotkeys = hotkeys,
            Platform = new XdgPlatformIntegration(),
            ScreenRecording = new NoScreenRecordingPermission(),
            Clipboard = seams.Clipboard,
            Recognise = seams.Recognise,
            OpenInEditor = path => EditorLauncher.OpenInExistingWindowOnUiThread(path),
            OpenGallery = ShowGallery,
            RollingBuffer = RollingBufferHost.Create(seams.Backend, seams.Topology, captureStore, () => _library!),
            Timelapse = new TimelapseRunner(session,
                () => settings.Current.EffectivePresets[0] with { Destination = CaptureDestination.File }, Folder),
            StartRecording = target => Recording.Start(target, seams, Folder()),
            EnumerateMicrophoneDevices = () => [],
            EnumerateWebcamDevices = () => [],
            RecoverRecording = Recording.Recover,
            RecordingEditing = Recording.Editing(),
            SendFeedback = FeedbackInbox.CanSend ? FeedbackInbox.SendAsync : null,
        };
    }

    // The library lives in a hidden folder inside the capture folder; each stored capture is indexed, and
    // its text recognised in the background when a recogniser is at hand.
    static void OpenLibrary(string captureFolder, CaptureSession session, Seams seams, SettingsStore settings)
    {
        try
        {
            string indexFolder = Path.Combine(captureFolder, ".index");
            Directory.CreateDirectory(indexFolder);
            string databasePath = Path.Combine(indexFolder, "library.db");
            var keys = new LibraryKeyStore(databasePath, seams.KeyProtector);
            var library = LibraryIndex.OpenOrRecover(databasePath, out var report, seams.Shell, keyProvider: keys,
                videoFrameDecoder: Recording.FirstFrame, videoDimensions: Recording.Dimensions);
            if (report.Recovered && report.Notice is { } notice)
            {
                CrashLog.Write(notice);
            }
            _library = library;
            TagServices.Bind(new LibraryTags(library));
            Zenrenor.App.Editor.Dialogs.SmartRedactServices.Bind(new Zenrenor.App.Editor.Dialogs.LibraryRedaction(library));
            _thumbnails = library.Thumbnails ?? ThumbnailStore.BesideDatabase(library.DatabasePath);
            _transcripts = new TranscriptSidecarStore(keys, library);
            _ = Task.Run(() => CatchUpFromDisk(library, captureFolder));
            var autoTags = _autoTags = AutoTagSettings.BesideDatabase(databasePath);
            _cleanup = ScheduledCleanup.StartFor(library, settings);
            if (seams.Recognise is { } recognise)
            {
                new TextRecognitionQueue(library, async (path, token) =>
                {
                    using var bitmap = ThumbnailStore.DecodeScaled(path, 2048);
                    return bitmap is null ? RecognisedText.Empty : await recognise(bitmap, token).ConfigureAwait(false);
                }).Start();
            }
            session.Completed += (_, e) =>
            {
                if (e.Routed?.Stored is not { } stored)
                {
                    return;
                }
                UsageCounters.Count(stored.Metadata.CreatedUtc);
                try
                {
                    var id = library.Upsert(CaptureRecord.FromCapture(stored.Path, stored.Metadata, stored.Bytes));
                    if (autoTags.Load() is { Count: > 0 } rules && library.Get(id) is { } saved)
                    {
                        new AutoTagger(library, autoTags.HistoryPath).Apply(saved, rules);
                    }
                }
                catch (Exception ex)
                {
                    CrashLog.Write("The capture at " + stored.Path + " could not be indexed: " + ex.Message);
                }
            };
        }
        catch (Exception ex)
        {
            CrashLog.Write("The capture library could not be opened: " + ex.Message);
        }
    }

    // As the Windows program's LibraryHost.CatchUpFromDisk, run at start: a recording is not indexed when it is made,
    // so the ones the library does not know yet are added. Recordings are written to the capture folder itself; its
    // subfolders hold the library and the segments of unfinished recordings.
    static int CatchUpFromDisk(LibraryIndex library, string captureFolder)
    {
        try
        {
            int added = 0;
            foreach (var path in Directory.EnumerateFiles(captureFolder, "*" + LibraryMaintenance.Mp4Extension))
            {
                if (library.GetByPath(path) is not null)
                {
                    continue;
                }
                var file = new FileInfo(path);
                Recording.Dimensions(path, out int width, out int height);
                library.Upsert(CaptureRecord.FromCapture(path, new CaptureMetadata
                {
                    CreatedUtc = file.CreationTimeUtc, Mode = CaptureMode.Imported, Width = width, Height = height,
                }, file.Length));
                added++;
            }
            return added;
        }
        catch (Exception ex)
        {
            CrashLog.Write("The recordings in " + captureFolder + " could not be added to the library: " + ex.Message);
            return 0;
        }
    }

    static void ShowGallery() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        if (_library is not { } index || _thumbnails is not { } thumbnails)
        {
            SnapApplication.Bar?.Announce("The capture library could not be opened, so there is nothing to browse yet.");
            return;
        }
        if (_gallery is { } open)
        {
            open.Activate();
            return;
        }
        _gallery = new GalleryWindow(index, thumbnails, SnapApplication.Shell?.EffectiveStorageFolder)
        {
            // A recording opens for review; anything else goes to the editor.
            OpenCapture = path =>
            {
                if (string.Equals(Path.GetExtension(path), LibraryMaintenance.Mp4Extension, StringComparison.OrdinalIgnoreCase))
                {
                    OpenRecordingForReview(path);
                    return;
                }
                EditorLauncher.OpenInExistingWindow(path);
            },
            OpenCaptureInNewWindow = path => EditorLauncher.Open(path, null),
            AutoTagSettingsForLibrary = _autoTags,
        };
        _gallery.Closed += (_, _) => _gallery = null;
        _gallery.Show();
    });

    // As the Windows program's: the recording is probed off the UI thread, then opened in review.
    static void OpenRecordingForReview(string path)
    {
        if (SnapApplication.Shell is not { } shell)
        {
            return;
        }
        _gallery?.ShowStatus("Opening recording…");
        _ = Task.Run(() => VideoFacts.Read(path)).ContinueWith(probe => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (probe.IsCompletedSuccessfully && probe.Result is { } facts)
            {
                RecordingReviewWindow.OpenForExistingFile(shell, path, facts.Width, facts.Height, (int)Math.Round(facts.FramesPerSecond),
                    (int)Math.Round(facts.Duration.TotalSeconds * facts.FramesPerSecond), message => _gallery?.ShowStatus(message));
                return;
            }
            _gallery?.ShowStatus("This recording could not be reopened.");
        }));
    }
}

/// <summary>Stand-in for the OS screen-recording permission: an X server asks for none.</summary>
internal sealed class NoScreenRecordingPermission : IScreenRecordingPermission
{
    public string Name => "X server";
    public ScreenRecordingPermissionStatus Status => ScreenRecordingPermissionStatus.NotRequired;
    public Task<ScreenRecordingPermissionStatus> RequestAsync(CancellationToken cancellationToken = default) => Task.FromResult(Status);
}
