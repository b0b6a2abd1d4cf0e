using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Win32;
using Zenrenor.App;
using Zenrenor.App.Editor;
using Zenrenor.App.Gallery;
using Zenrenor.App.Recording;
using Zenrenor.App.Services;
using Zenrenor.App.Sharing;
using Zenrenor.App.Views;
using Zenrenor.Capture;
using Zenrenor.Capture.Windows;
using Zenrenor.Core;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Destinations;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Storage;
using Zenrenor.Core.Styles;
using SkiaSharp;

namespace Zenrenor.Desktop;

internal static partial class Program
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<SnapApplication>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
        // ZENRENOR_RENDER_MODE=software forces Avalonia off the GPU and onto
        // software rendering.
        var renderMode = Environment.GetEnvironmentVariable("ZENRENOR_RENDER_MODE");
        if (string.Equals(renderMode, "software", StringComparison.OrdinalIgnoreCase))
        {
            builder = builder.With(new Win32PlatformOptions
            {
                RenderingMode = new[] { Win32RenderingMode.Software }
            });
        }
        return builder;
    }

    /// <summary>
    /// Excludes a window from OS capture/cast, from its native handle.
    /// </summary>
    private static void ExcludeFromCaptures(Avalonia.Controls.Window window)
    {
        if (window.TryGetPlatformHandle()?.Handle is { } h && h != 0)
        {
            _platform.Windows.ExcludeOwnWindow(h);
        }
    }

    /// <summary>
    /// Lifts the capture exclusion `ExcludeFromCaptures` put on a window.
    /// </summary>
    private static void ReadmitFromCaptures(Avalonia.Controls.Window window)
    {
        if (window.TryGetPlatformHandle()?.Handle is { } h && h != 0)
        {
            _platform.Windows.ReadmitOwnWindow(h);
        }
    }

    private static void ApplyClickThroughToWindow(Avalonia.Controls.Window window)
    {
        if (window.TryGetPlatformHandle()?.Handle is { } h && h != 0)
        {
            _platform.Windows.SetClickThrough(h);
        }
    }

    /// <summary>
    /// Shows the window on every virtual desktop, so switching desktops does
    /// not lose it.
    /// </summary>
    private static void PinWindowToAllVirtualDesktops(Avalonia.Controls.Window window)
    {
        if (window.TryGetPlatformHandle()?.Handle is { } h && h != 0)
        {
            _platform.Windows.PinToAllVirtualDesktops(h);
        }
    }

    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
    private static partial nint GetWindowLongPtr(nint hWnd, int nIndex);

    /// <summary>
    /// Whether a window is actually topmost: `WS_EX_TOPMOST` set in its extended
    /// style, read from the window itself rather than from `Window.Topmost`.
    /// </summary>
    private static bool IsWindowTopmost(Avalonia.Controls.Window window)
    {
        if (window.TryGetPlatformHandle()?.Handle is not { } h || h == 0)
        {
            return false;
        }
        // 0x8 is WS_EX_TOPMOST.
        return (GetWindowLongPtr(h, GwlExStyle) & 0x8) != 0;
    }

    /// <summary>
    /// Claims the single-instance guard.
    /// </summary>
    private static bool TryClaimSingleInstance(out Mutex? mutex)
    {
        mutex = null;

        try
        {
            // Taking initial ownership means the first copy holds the mutex from here on; the out
            // flag is the only way to tell a fresh claim from one that already existed.
            var guard = new Mutex(true, AppPaths.SingleInstanceName, out var owned);
            if (!owned)
            {
                // A losing copy logs who holds the lock before returning false, so the refusal can
                // name the running copy from its owner file.
                RecordWhoHoldsTheLock();
                // The losing copy still gets the mutex handed back through the out parameter even
                // though it does not own it; the caller decides what to do with it.
                mutex = guard;
                return false;
            }

            // Kept in a static field so the mutex lives as long as the process; a collected mutex
            // would release the name and let a second copy claim it.
            _singleInstance = guard;
            // The owner file is written before the listeners start, so any copy that loses the
            // race from here on can read who holds the lock.
            AnnounceThisCopyHoldsTheLock();
            StartListeningForSecondLaunch();
            StartListeningForQuitRequest();
            return true;
        }
        catch (Exception)
        {
            // Couldn't create the guard at all. Starting anyway is the right
            // fallback: refusing to start on a named-mutex failure would strand
            // a user over a plumbing problem rather than a real duplicate.
            return true;
        }
    }

    /// <summary>
    /// Writes who is running to the one place a refused start looks. If this
    /// fails there is nowhere left to put it but the crash log.
    /// </summary>
    private static void AnnounceThisCopyHoldsTheLock()
    {
        if (!InstanceOwner.Record(
            AppPaths.InstanceOwnerPath,
            RunningVersion(),
            Environment.ProcessPath,
            Environment.ProcessId))
        {
            Zenrenor.Core.Diagnostics.CrashLog.Write(
                "The single-instance owner file could not be written, so the next "
                + "copy that loses the race will not be able to name this one.");
        }
    }

    /// <summary>
    /// Reads the owner file and writes the line. Called from the losing path
    /// only.
    /// </summary>
    private static void RecordWhoHoldsTheLock()
    {
        Zenrenor.Core.Diagnostics.CrashLog.Write(
            InstanceOwner.NotStartingMessage(
                AppPaths.SingleInstanceName,
                RunningVersion(),
                AppPaths.InstanceOwnerPath));
    }

    /// <summary>
    /// The version this copy was built at, from the entry assembly's
    /// informational version, or "unknown" when there is none.
    /// </summary>
    private static string RunningVersion()
    {
        try
        {
            var attribute = System.Reflection.Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<System.Reflection
                    .AssemblyInformationalVersionAttribute>();

            return string.IsNullOrWhiteSpace(attribute?.InformationalVersion)
                ? "unknown"
                : attribute.InformationalVersion;
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// The names of the signals a second launch and the installer open to
    /// reach the running instance.
    /// </summary>
    private static string ActivationSignalName => AppPaths.ActivationSignalName;
    private static string QuitSignalName => AppPaths.QuitSignalName;

    /// <summary>
    /// Asks the already-running instance to quit.
    /// </summary>
    /// <returns>
    /// `true` when the quit signal was found and set.
    /// </returns>
    public static bool AskRunningInstanceToQuit()
    {
        try
        {
            // A false here means no instance is listening, either because none is running or
            // because its listener could not create the event.
            if (!EventWaitHandle.TryOpenExisting(QuitSignalName, out var signal))
            {
                return false;
            }

            using (signal)
            {
                signal.Set();
            }
            return true;
        }
        catch (Exception)
        {
            // The handshake is a politeness, not a guarantee.
            return false;
        }
    }

    private static void StartListeningForQuitRequest()
    {
        try
        {
            // Auto-reset, so one Set wakes the listener once and the event goes back to
            // unsignalled.
            _quitSignal = new EventWaitHandle(
                initialState: false,
                EventResetMode.AutoReset,
                QuitSignalName);
        }
        catch (Exception)
        {
            // Without the event there is nothing to wait on, so no listener thread is started; the
            // installer's request then finds no signal and AskRunningInstanceToQuit returns false.
            return;
        }

        var thread = new Thread(() =>
        {
            // Blocks until the installer sets the signal (see
            // AskRunningInstanceToQuit); otherwise this thread simply dies
            // with the process.
            try
            {
                _quitSignal.WaitOne();
            }
            catch (Exception)
            {
                return;
            }

            // Marshals back onto `Dispatcher.UIThread`, as the second-launch
            // listener below does.
            Dispatcher.UIThread.Post(SnapApplication.QuitCleanly);
        })
        {
            // A background thread does not keep the process alive while it waits.
            IsBackground = true,
            Name = "jaldaRex quit listener",
        };
        thread.Start();
    }

    private static void StartListeningForSecondLaunch()
    {
        try
        {
            // Auto-reset, so each second launch's Set brings the front door forward once, and the
            // loop goes back to waiting.
            _activationSignal = new EventWaitHandle(
                initialState: false,
                EventResetMode.AutoReset,
                ActivationSignalName);
        }
        catch (Exception)
        {
            return;
        }

        var thread = new Thread(() =>
        {
            // Loops for the life of the process because any number of later launches may signal;
            // the quit listener, by contrast, fires once.
            while (true)
            {
                try
                {
                    _activationSignal.WaitOne();
                }
                catch (Exception)
                {
                    // A failed wait ends the loop for good; later launches can still set the event
                    // but nothing brings the window forward.
                    break;
                }

                // Avalonia windows can only be touched from the UI thread.
                Dispatcher.UIThread.Post(BringToFront);
            }
        })
        {
            IsBackground = true,
            Name = "jaldaRex second-launch listener",
        };
        thread.Start();
    }

    private static void BringToFront()
    {
        SnapApplication.BringFrontDoorForward();
    }

    /// <summary>
    /// Asks the already-running instance to come forward. Best-effort only:
    /// if the signal can't be delivered, the second copy still exits rather
    /// than sitting there doing nothing.
    /// </summary>
    private static void SignalRunningInstance()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(ActivationSignalName, out var signal))
            {
                using (signal)
                {
                    signal.Set();
                }
            }
        }
        catch (Exception)
        {
            // The handshake is a convenience, not a guarantee - the running
            // instance is already doing the right thing without it.
        }
    }

    private static void ShowGallery()
    {
        // Without a library there is nothing to show, so the call does nothing.
        if (_library == null)
        {
            return;
        }

        // Posted, not called: the tray's click handler should return before a
        // window starts loading its projection.
        Dispatcher.UIThread.Post(() =>
        {
            // Not a second gallery: the one already open is brought forward.
            if (_gallery != null)
            {
                _gallery.Focus();
                return;
            }

            var shell = SnapApplication.Shell;
            _gallery = new GalleryWindow(
                _library.Index,
                _library.Thumbnails,
                shell?.EffectiveStorageFolder)
            {
                // A recording opens for review; anything else goes to the editor.
                OpenCapture = path =>
                {
                    if (string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase))
                    {
                        OpenRecordingForReview(path);
                        return;
                    }
                    EditorLauncher.OpenInExistingWindow(path);
                },
                OpenCaptureInNewWindow = path => EditorLauncher.Open(path, null),
                AutoTagSettingsForLibrary = _library.AutoTags,
            };

            // Readmit before Dispose: the handle is needed to lift the exclusion, and clearing the
            // field afterwards lets the next ShowGallery open a fresh window.
            var gallery = _gallery;
            gallery.Closed += (_, _) =>
            {
                // Logged and continued rather than thrown: the OS may still be
                // destroying the window.
                try
                {
                    ReadmitFromCaptures(gallery);
                }
                catch (Exception ex)
                {
                    Zenrenor.Core.Diagnostics.CrashLog.Write(
                        $"removing closed window {gallery.GetType().Name} from the capture exclusion failed", ex);
                }

                _gallery = null;
            };

            // Excluded before Show so the gallery is never visible to a capture, even for its
            // first frame.
            ExcludeFromCaptures(gallery);

            gallery.Show();

            // A log line, not a UI string.
            Zenrenor.Core.Diagnostics.CrashLog.Write(
                $"Gallery topmost after front-most pass: {gallery.Topmost}.");
        });
    }

    private static void OpenRecordingForReview(string path)
    {
        var shell = SnapApplication.Shell;
        if (shell == null)
        {
            return;
        }
        var reopen = new RecordingReopenContext { RecordingPath = path, Shell = shell };
        // The status is set before the probe starts, and replaced when it finishes, so the user
        // sees something during a slow decode.
        _gallery?.ShowStatus("Opening recording…");
        // Decoding a whole recording is the expensive half of opening one, and
        // nothing in the decode needs the UI thread, so it runs off it.
        _ = Task.Run(reopen.Probe)
            .ContinueWith(reopen.OnProbed);
    }

    /// <summary>
    /// Reads a recording's size, frame count and frame rate, or null when it
    /// can't be read.
    /// </summary>
    private static (int Width, int Height, int FrameCount, int FramesPerSecond)? ProbeRecording(string path)
    {
        try
        {
            // Any exception from the decoder becomes null, so the caller sees one result for both
            // a missing and an unreadable file.
            return Zenrenor.Capture.Windows.Recording.Mp4SourceReaderDecoder.TryCountFramesForReview(path, out var width, out var height, out var frameCount, out var fps)
                ? (width, height, frameCount, fps)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// One editor's timing: how long until the window is shown, and whether
    /// closed editors are still alive afterwards.
    /// </summary>
    private static async Task<OverlayTiming> TimeOneEditorAsync(CaptureSession session)
    {
        var desktop = session.Topology.VirtualDesktop;
        using var source = new SKBitmap(desktop.Width, desktop.Height);
        source.Erase(new SKColor(48, 96, 144));
        var clock = Stopwatch.StartNew();
        using var document = new CaptureDocument(source.Copy(), null);
        var window = new EditorWindow(document, null, Array.Empty<FilmstripEntry>());

        window.Show();
        // Waiting for a Background-priority no-op lets every higher-priority dispatcher work,
        // including layout, run first.
        await Dispatcher.UIThread.InvokeAsync(delegate {}, DispatcherPriority.Background);
        await Task.Delay(400);                        // let measure/arrange/render finish
        var shown = clock.Elapsed.TotalMilliseconds;

        window.Close();
        // Nothing may hold `window` from here on.
        ClosedEditors.Add(new WeakReference(window));
        await Task.Delay(400);
        // Collect, wait for finalizers, then collect again, so objects freed by finalizers are
        // gone too before IsAlive is counted.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "snap-editor-alive.txt"), $"{ClosedEditors.Count(w => w.IsAlive)} of {ClosedEditors.Count} closed editors still alive; accessibility {AccessibilityRelease.LastResult}");

        return new OverlayTiming(0, 0, 0, shown, 0, desktop.Width, desktop.Height);
    }

    /// <summary>
    /// The value following a `-flag` on the command line, if any.
    /// </summary>
    private static string? ValueOf(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        // The flag must have a following argument; a flag in last place gives null, as does a
        // missing one. The flag match ignores case.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// Gives a destination send the same pre-publish decision gate that clipboard and share use.
    /// A redacted result is written to the clipboard scratch file so the destination receives
    /// the exact PNG bytes that were decided on.
    /// </summary>
    private static async Task<DestinationPayload?> GateDestinationSendAsync(
        DestinationPayload payload, CancellationToken cancellationToken)
    {
        // The file is decoded only when the payload carries no bitmap; a decoded copy is disposed
        // on return, so it is used only within this method.
        using var decoded = payload.Bitmap is null && File.Exists(payload.FilePath)
            ? SKBitmap.Decode(payload.FilePath)
            : null;
        // No bitmap and no readable file means nothing to check, and the send is dropped by
        // returning null.
        if ((payload.Bitmap ?? decoded) is not { } bitmap)
        {
            return null;
        }

        var gate = await SharePiiGate.CheckAsync(ActiveWindow(), bitmap, payload.FilePath, actionVerb: "send this",
            cancellationToken: cancellationToken, ShareDestinationKind.Destination).ConfigureAwait(false);
        // A declined gate returns null, the same as having no image, so the send does not happen.
        if (!gate.Proceed)
        {
            return null;
        }
        if (!gate.Redacted)
        {
            // Unredacted payloads go out as they came, file path and bitmap unchanged.
            return payload;
        }
        using var image = SKImage.FromBitmap(gate.Bitmap!);
        // PNG is lossless, so the quality value does not change the bytes the destination
        // receives.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        var path = ClipboardScratch.Shared.Write(data.ToArray());
        // Path and bitmap are both swapped, so the file and the in-memory image the destination
        // gets match the redacted result.
        return payload with { FilePath = path, Bitmap = gate.Bitmap };
    }

    /// <summary>
    /// Shows the shared clipboard decision before any image reaches the real clipboard service.
    /// One send yields the exact decided image; copying never re-detects or encodes a second result.
    /// </summary>
    private static async Task<ClipboardGateDecision> GateClipboardAsync(
        SKBitmap bitmap, string? sourcePath, CancellationToken cancellationToken)
    {
        var result = await SharePiiGate.CheckAsync(ActiveWindow(), bitmap, sourcePath, actionVerb: "copy this to the clipboard",
                cancellationToken: cancellationToken, ShareDestinationKind.Clipboard)
            .ConfigureAwait(false);
        return result.Proceed
            ? ClipboardGateDecision.Allow(result.Bitmap, result.Message)
            : ClipboardGateDecision.Block(result.Message ?? "Nothing was copied.");
    }

    private static Window? ActiveWindow()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // Falls back to the first visible window when none is active (a hidden one cannot own a dialog), and
        // to null when there is no desktop lifetime.
        return lifetime?.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime?.Windows.FirstOrDefault(w => w.IsVisible);
    }

    /// <summary>
    /// Registers the places a capture can be sent: email, printer, external
    /// editor, Word, and the cloud destinations.
    /// </summary>
    private static DestinationRegistry BuildDestinations(
        Zenrenor.App.Settings.SettingsStore settings,
        Zenrenor.Capture.IClipboardService clipboard)
    {
        var registry = new DestinationRegistry();
        var current = new DestinationSettingsContext { Settings = settings };

        // The printer comes from settings, not a hardcoded name.
        registry.Add(new Desktop.Destinations.EmailDestination(clipboard.SetText));
        // The settings are read each time the delegate runs, so a printer changed in settings
        // applies to the next print without rebuilding the registry.
        registry.Add(new Desktop.Destinations.PrinterDestination(current.GetPrintSettings));

        // The external editor's path comes from settings; an empty one means none.
        registry.Add(new Desktop.Destinations.ExternalEditorDestination(current.GetExternalEditorPath));
        registry.Add(new Zenrenor.Core.Destinations.WordDestination(
            () => SnapApplication.Shell?.EffectiveStorageFolder
                  ?? Zenrenor.Core.Storage.CaptureStore.DefaultRootFolder(),
            // Handed to the platform's own file opener, so whatever is
            // installed as the .docx handler gets it.
            path => SnapApplication.Shell?.Platform.OpenFile(path)));
        registry.AddUnbuiltCloudDestinations();
        return registry;
    }

    /// <summary>
    /// Builds a delegate for the recognizer, or `null` when
    /// Windows has no OCR language pack installed.
    /// </summary>
    private static Func<SKBitmap, CancellationToken, Task<Zenrenor.Core.Recognition.RecognisedText>>? BuildRecogniser()
    {
        var recogniser = new Zenrenor.Capture.Windows.Recognition.WindowsOcrTextRecogniser();
        if (!recogniser.IsAvailable)
        {
            Zenrenor.Core.Diagnostics.CrashLog.Write(
                "Text recognition is unavailable: Windows has no OCR language pack installed.");
            return null;
        }
        return (bitmap, cancellation) => recogniser.RecogniseAsync(
            bitmap, Zenrenor.Core.Recognition.TextRecognitionOptions.Default, cancellation);
    }

    /// <summary>
    /// Where this copy came from, as the installer recorded it in the
    /// registry: its source, scope and version.
    /// </summary>
    private static IReadOnlyList<string> ReadInstallLines()
    {
        var values = new Dictionary<string, string?>
        {
            ["InstallSource"] = null,
            ["InstallScope"] = null,
            ["Version"] = null,
        };

        try
        {
            // HKLM first so a per-machine record wins over a per-user one,
            // and every value is resolved separately.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var key = hive.OpenSubKey(@"SOFTWARE\garsaLor\MITERIO Snap");
                if (key is null)
                {
                    continue;
                }
                // The key list is copied because values are assigned while iterating, which the
                // dictionary's own key collection does not allow.
                foreach (var name in values.Keys.ToList())
                {
                    // Only values still unset are taken, so a value found in HKLM is never
                    // overwritten by HKCU, while values missing from HKLM can still come from
                    // HKCU.
                    if (values[name] is null &&
                        key.GetValue(name) is string s)
                    {
                        values[name] = s;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is SecurityException ||
                                   ex is System.IO.IOException ||
                                   ex is UnauthorizedAccessException)
        {
            // Any read failure replaces all three lines with one, even if some values were already
            // found.
            return new[] { "Install details: the registry could not be read." };
        }

        return new[]
        {
            "Install source: " + (values["InstallSource"] ?? "not recorded"),
            "Install scope: " + (values["InstallScope"] ?? "not recorded"),
            "Installed version: " + (values["Version"] ?? "not recorded"),
        };
    }

    [SupportedOSPlatform("windows")]
    private static TimeSpan RememberWhenWeFirstSaw(string offeredVersion)
    {
        try
        {
            // CreateSubKey opens the key if it exists, so the first-seen record survives between
            // runs.
            using var key = Registry.CurrentUser.CreateSubKey(
                @"SOFTWARE\garsaLor\MITERIO Snap");
            if (key is null)
            {
                return TimeSpan.Zero;
            }

            var recordedVersion = key.GetValue("FirstSawVersion") as string;
            var recordedAt = key.GetValue("FirstSawVersionAtUtc") as string;

            // The stored time counts only for the same version; a new version offered, or an
            // unreadable time, restarts the clock at now with zero elapsed.
            if (string.Equals(recordedVersion, offeredVersion, StringComparison.OrdinalIgnoreCase) &&
                DateTime.TryParse(
                    recordedAt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var sawAt))
            {
                return DateTime.UtcNow - sawAt;
            }

            key.SetValue("FirstSawVersion", offeredVersion);
            // Round-trip format, which the invariant parse above reads back as UTC.
            key.SetValue("FirstSawVersionAtUtc", DateTime.UtcNow.ToString("O"));
            return TimeSpan.Zero;
        }
        catch (Exception ex) when (ex is SecurityException or IOException or UnauthorizedAccessException)
        {
            return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// One line describing the update policy read from the registry.
    /// </summary>
    private static string DescribeUpdatePolicy()
    {
        try
        {
            var policy = new Zenrenor.Updater.WindowsRegistryPolicySource().Read();
            return "Update policy: updates " +
                $"{(policy.Enabled ? "on" : "off")}, " +
                $"channel {policy.Channel}, from {policy.Source}" +
                (policy.IsLockedByPolicy ? ", locked by policy." : ".");
        }
        catch (Exception ex)
        {
            return "Update policy: could not be read (" + ex.Message + ").";
        }
    }

    /// <summary>
    /// Which edges the scrollable target at the middle of a region can still
    /// be scrolled towards.
    /// </summary>
    private static Zenrenor.Core.Captures.ScrollEdges ProbeScrollEdgesAt(
        Zenrenor.Core.Geometry.PhysicalRect region)
    {
        // The midpoint uses integer division: a region at 10 with width 101 probes x = 60.
        var x = region.X + region.Width / 2;
        var y = region.Y + region.Height / 2;

        try
        {
            using var source = new Zenrenor.Capture.Windows.Scrolling.UiaScrollDriver().Acquire(x, y);
            if (source is null)
            {
                // Undecided resolves to "go on trying downwards", not to a skip
                // that would over-blame the user.
                return Zenrenor.Core.Captures.ScrollEdges.Down;
            }

            var edges = Zenrenor.Core.Captures.ScrollEdges.None;

            // Only when the target reports a vertical position at all.
            if (source.VerticalPosition is {} top && !source.IsAtVerticalEnd)
            {
                edges |= Zenrenor.Core.Captures.ScrollEdges.Down;
            }

            if (source.CanScrollHorizontally && !source.IsAtHorizontalEnd)
            {
                edges |= Zenrenor.Core.Captures.ScrollEdges.Right;
            }

            return edges;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.InvalidOperationException)
        {
            // A COM or invalid-operation failure is treated as undecided, the same as finding no
            // source.
            return Zenrenor.Core.Captures.ScrollEdges.Down;
        }
    }

    /// <summary>
    /// Runs a scrolling capture off the UI thread.
    /// </summary>
    private static Task<Zenrenor.App.Services.ScrollingCapture> RunScrollingCapture(
        Zenrenor.App.Services.ScrollingCaptureRequest request,
        CancellationToken cancellationToken)
        => Task.Run(new ScrollingCaptureContext { Request = request, CancellationToken = cancellationToken }
            .CaptureScrolling, cancellationToken);

    /// <summary>
    /// Stands a recording up: names the output file and starts a session
    /// writing to it.
    /// </summary>
    private static (RecordingSession Session, Action Finish, RecordingAudioMonitor AudioMonitor, IWebcamSource Webcam) BuildRecordingSession(
        RecordingTarget target,
        Zenrenor.App.Settings.SettingsStore settings,
        string captureFolder)
    {
        var (outputWidth, outputHeight) = ResolveRecordingSize(target);

        var file = System.IO.Path.Combine(
            captureFolder,
            $"Recording {DateTime.Now:yyyy-MM-dd HHmmss}-{Guid.NewGuid():N}.mp4");
        var session = new RemoteRecordingSession(target, settings.Current, file, outputWidth, outputHeight);

        session.Start(new VideoSinkFormat
        {
            OutputPath = file,
            Width = outputWidth,
            Height = outputHeight,
            FramesPerSecond = 15,
        });
        return (session, () => { }, session.AudioMonitor, session.Webcam);
    }
}
