using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Zenrenor.App.Editor;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.App.QuickAnnotate;
using Zenrenor.App.Recording;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.App.Sharing;
using Zenrenor.App.Tray;
using Zenrenor.App.Views;
using Zenrenor.Capture;
using Zenrenor.Core.Buffering;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Recording;

namespace Zenrenor.App;

/// <summary>The cross-platform application: resources plus the platform-agnostic startup every host runs.</summary>
public sealed class SnapApplication : Avalonia.Application
{
    private TrayIconHost? _tray;

    // Three refusals in a row with nothing in between is an updating fault worth saying so out loud.
    internal const int RefusalsWorthSaying = 3;

    private WarmCapturePath? _warmCapturePath;

    internal const string PrimaryPresetId = "all-in-one";

    private Zenrenor.App.Recording.RecordingSourceChoice _lastRecordingSourceChoice = Zenrenor.App.Recording.RecordingSourceChoice.Screen;

    private RecordingLauncher? _recordingLauncher;
    private CancellationTokenSource? _recordingRecovery;

    private RecordingTarget? _lastRecordingTarget;
    private PixelRect? _lastRecordingBounds;
    private bool _barWasVisibleBeforeRecording;

    // One per process, never disposed: the process is exiting when it matters.
    private static MemorySampler? _memorySampler;

    // Holds the capture keys from just before the platform entry until the providers exist. Released
    // inside OnBarOpened so the rebind replaces the hold with no gap.
    private static EarlyPressCatcher? _earlyPresses;

    /// <summary>What is already running, handed in by the platform host before <c>AppMain</c> is called.</summary>
    public static SnapStartup? Startup { get; set; }

    /// <summary>The control surface while the application is running.</summary>
    public static Zenrenor.App.Views.CaptureBarWindow? Bar { get; internal set; }

    public static SnapShell? Shell { get; internal set; }

    /// <summary>
    /// What to do with the window when the application is opened while it is already running. Unless the
    /// editor is the front door, the widget is revealed; otherwise the editor is raised.
    /// </summary>
    public static void BringFrontDoorForward()
    {
        if (!(Shell?.Settings.Current.Bar.OpenEditorAtStartup ?? false) && Bar is { } widget)
        {
            widget.Reveal();
            return;
        }
        RaiseTheEditor();
    }

    /// <summary>Restores and activates the editor window. Opens one first if none is open, as the tray item does.</summary>
    private static void RaiseTheEditor()
    {
        var window = EditorLauncher.OpenWindows.Count > 0 ? EditorLauncher.OpenWindows[^1] : null;
        if (window is null)
        {
            EditorLauncher.OpenHome();
            return;
        }
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = Avalonia.Controls.WindowState.Normal;
        }
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Whether <see cref="QuitCleanly"/> has been called. Read by the editor so that closing its last window
    /// does not end the process before the tray and its shortcuts have been removed.
    /// </summary>
    internal static bool QuitRequested { get; private set; }

    /// <summary>
    /// Takes the tray icon and the warm capture path with it, then shuts the application down. Without this,
    /// quitting from the tray left the icon in the menu bar, because Avalonia's own shutdown waits for its
    /// windows to close. If shutdown has not completed within two seconds, the process exits anyway.
    /// </summary>
    public static void QuitCleanly() => QuitCleanly(recordingAlreadyFinished: false);

    /// <summary>
    /// The flag stops the recursion: the posted continuation calls back with true, so the recording
    /// check is skipped the second time.
    /// </summary>
    private static void QuitCleanly(bool recordingAlreadyFinished)
    {
        if (!recordingAlreadyFinished
            && Avalonia.Application.Current is SnapApplication recordingApp
            && recordingApp._recordingLauncher is { IsRecording: true })
        {
            // Quit owns application shutdown while recording: the recording is finished first, then
            // quitting continues as it would have without one.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                await recordingApp.FinishRecordingBeforeQuitAsync().ConfigureAwait(true);
                QuitCleanly(recordingAlreadyFinished: true);
            });
            return;
        }

        // QuitRequested is set only after any recording has been finished, so the editor keeps the
        // process alive until then.
        QuitRequested = true;
        CrashLog.Write("Asked to quit; removing the tray icon and shutting down.");
        if (Avalonia.Application.Current is SnapApplication app)
        {
            // Disposal failures are swallowed so that one stuck resource cannot stop the lifetime
            // Shutdown below from being reached.
            try { app._tray?.Dispose(); } catch (Exception) { }
            try { app._warmCapturePath?.Dispose(); } catch (Exception) { }
        }

        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
        {
            try { life.Shutdown(); } catch (Exception) { }
        }

        // Backstop: if some window keeps the shutdown waiting, this process still ends.
        new Thread(() =>
        {
            Thread.Sleep(2000);
            CrashLog.Write("Shutdown did not complete in 2s; exiting anyway.");
            Environment.Exit(0);
        })
        { IsBackground = true, Name = "jaldaRex quit backstop" }.Start();
    }

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // First frame already in the chosen theme; ThemeSwitch changes it afterwards.
        RequestedThemeVariant = ThemeSwitch.Resolve(Startup?.Settings?.Current.Theme ?? ThemePreference.Dark);
        AvaloniaXamlLoader.Load(this);
        PaletteSwitch.Apply(Startup?.Settings?.Current.Palette ?? default);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        CrashLog.WriteMemory("the UI framework was up");

        if (Startup is null)
        {
            // The platform-specific entry point always provides this object; reaching here directly would
            // mean a new head was added without supplying its services.
            throw new InvalidOperationException("The platform host must set SnapApplication.Startup before the application runs.");
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            SnapShell shell;
            // The shell is created before any window, so the capture exclusion hook and the bar
            // both see the finished shell.
            Shell = shell = BuildShell();
            // Every window is given the shell's capture exclusion as it is created, and open editors
            // are brought up to date whenever the settings change.
            CaptureExclusion.Install(w => CaptureExclusion.Apply(w, shell));
            // Settings may change on any thread. Posting keeps the window access on the UI thread.
            shell.Settings.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                foreach (var editor in desktop.Windows.OfType<EditorWindow>())
                {
                    CaptureExclusion.Apply(editor, shell);
                }
            });
            var bar = new CaptureBarWindow(shell);
            Bar = bar;
            CrashLog.WriteMemory("the widget was constructed, waiting for it to open");
            // With explicit shutdown, hiding or closing the bar does not end the process. Only
            // QuitCleanly, the tray Quit item or the lifetime Shutdown does.
            desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
            desktop.MainWindow = bar;

            // Once Avalonia has restored a window's position and handed its new size to the compositor: after
            // that, every pixel setting works as designed. Doing this earlier fights the restore.
            var barReady = false;
            // Opened can fire again when the window is reopened. The flag makes sure the one-time
            // startup work (shortcuts, tray, warm path) is never run twice.
            bar.Opened += (_, _) =>
            {
                if (barReady)
                {
                    return;
                }

                barReady = true;
                OnBarOpened(shell, bar, desktop);
            };
            // Every finished capture arrives here, whatever the action was: region selections, full screen,
            // window, repeat last, the tray item, and either shortcut.
            Startup.Session.Completed += (_, e) =>
            {
                // At most one editor, and it is the one this capture opens. Taken on every completion, so a
                // reserved editor is never left for the next capture to take.
                var claimedEditor = bar.TakePendingEditor();
                // Re-warmed after every capture so the next one starts from a prepared path.
                _warmCapturePath?.WarmNow();
                if (e.Routed is { OpensEditor: true, Stored: { } stored })
                {
                    EditorLauncher.OpenInExistingWindowOnUiThread(stored.Path, stored.Metadata, claimedEditor);
                }
                if (e.Routed is { OpensQuickAnnotate: true, Stored: { } saved })
                {
                    // Same shell, so the bar-pinned style choices follow it into the screen.
                    QuickAnnotateHost.Open(shell, saved.Path, saved.Metadata);
                }
                if (e.Routed is { OpensGetText: true, Stored: { } saved2 })
                {
                    QuickAnnotateHost.OpenGetText(shell, saved2.Path, msg =>
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => bar.Announce(msg)));
                }
                // Get Text needs a saved file. When storage failed, the bar says why instead of
                // staying silent.
                if (e.Routed is { OpensGetText: true, Stored: null })
                {
                    var storageError = e.Routed.StorageError;
                    // A missing error gives no trailing text; otherwise the error is joined after
                    // a single space.
                    var why = storageError is null ? string.Empty : " " + storageError;
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        bar.Announce("Get Text could not open: the capture could not be saved." + why));
                }
                // A preset that e-mails or prints hands the stored capture to the host's destination
                // of that id; the registry's answer, including "no such destination", goes on the bar.
                foreach (var (flag, id) in new[] { (CaptureDestination.Email, "email"), (CaptureDestination.Print, "printer") })
                {
                    if (e.Routed is { Stored: { } sent } && e.Routed.Preset.Destination.HasFlag(flag))
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(async () => bar.Announce((await shell.Destinations
                            .SendAsync(id, new Zenrenor.Core.Destinations.DestinationPayload { FilePath = sent.Path })).Message));
                    }
                }
                // Its own notice, separate from the save confirmation the bar already gave, because it is a
                // separate promise. Only when the preset asked for it, and only when it did not work.
                if (e.Routed is { } routed && routed.Preset is { } preset
                    && !routed.CopiedToClipboard
                    && preset.Destination.HasFlag(CaptureDestination.Clipboard))
                {
                    var why = e.Routed.ClipboardError ?? "Nothing was copied, and the reason was not recorded.";
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => bar.Announce(
                        "Copy to clipboard is on, but this capture did not reach it. " + why));
                }
            };
            bar.Show();
            CrashLog.WriteMemory("the widget was shown");
            Editor.EditorWindow? opened = null;
            // The "Open when the app starts" option, or a launch that asked for the editor.
            if (Startup?.OpenEditorBecauseAsked == true || shell.Settings.Current.Bar.OpenEditorAtStartup)
            {
                opened = EditorLauncher.OpenHome();
                CrashLog.WriteMemory("the editor was opened");
            }
            else
            {
                // The widget is the front door; the editor is still reachable from it and from the tray.
                CrashLog.WriteMemory("the widget is the front door");
            }
            // Audit harness: open the Home editor then dirty its document, so the close-confirmation
            // dialog can be reached. Inert unless the variable is set.
            if (Environment.GetEnvironmentVariable("ZENRENOR_AUDIT_DIRTY_EDITOR") == "1")
            {
                opened ??= EditorLauncher.OpenHome();
                opened.Session.Document.Add(new ArrowObject
                {
                    Start = new SkiaSharp.SKPoint(30, 30),
                    End = new SkiaSharp.SKPoint(160, 110),
                });
            }
            MemoryTrim.AfterStartup();
        }

        base.OnFrameworkInitializationCompleted();
    }

    internal SnapShell BuildShell()
    {
        var startup = Startup!;
        var shell = new SnapShell
        {
            Session = startup.Session,
            Settings = startup.Settings,
            Shortcuts = new ShortcutBinder(startup.Hotkeys),
            Destinations = startup.Destinations,
            Exporter = startup.Exporter,
            Platform = startup.Platform,
            ExcludeFromCapture = startup.ExcludeFromCapture,
            ReadmitFromCapture = startup.ReadmitFromCapture,
            ApplyClickThrough = startup.ApplyClickThrough,
            WatchLeftClicks = startup.WatchLeftClicks,
            PinToAllVirtualDesktops = startup.PinToAllVirtualDesktops,
            IsWindowTopmost = startup.IsWindowTopmost,
            IsRecordingControlVisible = startup.IsRecordingControlVisible,
            IsRecordingControlExcluded = startup.IsRecordingControlExcluded,
            RecoverRecording = startup.RecoverRecording,
            EnumerateWebcamDevices = startup.EnumerateWebcamDevices,
            EnumerateMicrophoneDevices = startup.EnumerateMicrophoneDevices,
            OpenInEditor = startup.OpenInEditor,
            OpenGallery = startup.OpenGallery,
            CheckForUpdate = startup.CheckForUpdate,
            SendFeedback = startup.SendFeedback,
            DeveloperShot = startup.DeveloperShot,
            RecognisedText = startup.RecognisedText,
            Clipboard = startup.Clipboard,
            ScreenRecording = startup.ScreenRecording,
            Recognise = startup.Recognise,
            RollingBuffer = startup.RollingBuffer,
            StartRecording = startup.StartRecording,
            CaptureScrolling = startup.CaptureScrolling,
            ProbeScrollEdges = startup.ProbeScrollEdges,
            Timelapse = startup.Timelapse,
            RecordingEditing = startup.RecordingEditing,
            Policy = startup.Policy,
            HostDiagnostics = startup.HostDiagnostics,
        };
        // The share gate follows the user's switch in Settings, and policy can lock it on.
        ShareGateServices.IsEnabled = () => shell.Policy.ShouldScanBeforeSharing(shell.Settings.Current.ScanBeforeSharingEnabled);
        ShareGateServices.LockedByPolicy = () => shell.Policy.PiiGateLocked;
        // Recent entries are pruned once, before any surface reads the list.
        shell.PruneRecent();
        // The template chooser is created here, not held by the panel or the editor. Making a guide from
        // chosen captures goes through the same chooser, seeded with those captures.
        TemplateChooserWindow CreateTemplateChooser() =>
            new TemplateChooserWindow(shell.Exporter, path => shell.Platform.RevealInFileManager(path), null);
        shell.MakeGuide = () => ShowDialog(shell, CreateTemplateChooser());
        shell.MakeGuideFromCaptures = paths =>
        {
            var chooser = CreateTemplateChooser();
            chooser.SeedCaptures(paths);
            ShowDialog(shell, chooser);
        };
        return shell;
    }

    private void OnBarOpened(
        SnapShell shell,
        CaptureBarWindow bar,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The hook may show secondary surfaces; it owns its own failure handling.
        Startup!.OnBarReady?.Invoke(bar);

        // Diagnostic mode: the shell is live in-process, but nothing starts system-wide; the bar
        // only docks to its default corner.
        if (Startup.DiagnosticMode)
        {
            bar.DockToDefaultCorner();
            return;
        }

        bar.StartDocking();
        _warmCapturePath = new WarmCapturePath(shell);
        _warmCapturePath.Start();
        // The Print Screen policy is settled before binding, so BindAll sees the key's final
        // owner.
        ApplyPrintScreenPolicy(shell);

        CrashLog.WriteMemory("the shell and widget were built, binding shortcuts");
        // Release comes immediately before BindShortcuts, so there is no moment when a capture key
        // is held by neither the catcher nor the binder.
        var pressedWhileStarting = ReleaseEarlyPresses(shell);
        BindShortcuts(shell, bar);
        // ShowTray builds the recording launcher. The shortcuts bound just before it only read
        // _recordingLauncher when a key is pressed, so they see it once it exists.
        ShowTray(shell, bar, desktop);

        // ??= keeps one sampler per process, even if this method ran again.
        _memorySampler ??= new MemorySampler(TimeSpan.FromHours(1), () => $"editors open {EditorLauncher.OpenWindows.Count}");

        // When the buffer ends on its own, the setting must go with it: otherwise the next launch
        // resumes by itself. Posted to the UI thread, because the buffer's event may arrive elsewhere.
        if (shell.RollingBuffer is { } buffer)
        {
            buffer.StoppedOnItsOwn += (_, reason) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                shell.Settings.Update(current => current with
                {
                    RollingBuffer = current.RollingBuffer with { WasOnAtExit = false }
                });
                bar.Announce(reason);
            });
        }

        // Open at login: applied off the UI thread on every launch; the outcome is logged unless it was
        // already settled.
        _ = Task.Run(() =>
        {
            try
            {
                var outcome = OpenAtLoginDefault.Apply(shell.Settings, shell.Platform);
                if (outcome != OpenAtLoginDefault.Outcome.AlreadyApplied)
                {
                    Zenrenor.Core.Diagnostics.CrashLog.Write($"Open at login default: {outcome}");
                }
            }
            catch (Exception e)
            {
                Zenrenor.Core.Diagnostics.CrashLog.Write("The open-at-login default could not be applied", e);
            }
        });
        // On a first run the consent question and auto-hide are skipped, so the first-run window
        // is not competing with them.
        if (!shell.Settings.Current.FirstRunCompleted)
        {
            ShowFirstRun(shell, bar);
        }
        else
        {
            AskAboutRollingBuffer(shell);
            // When the editor is the front door and the widget is not kept on screen, the widget
            // hides itself.
            var widgetFrontDoor = !shell.Settings.Current.Bar.OpenEditorAtStartup;
            // The widget hides only when the editor is the front door and the widget is not set to
            // stay on screen.
            if (!shell.Settings.Current.Bar.KeepWidgetOnScreen && !widgetFrontDoor)
            {
                bar.HideCompletely();
                CrashLog.WriteMemory("the widget hid itself");
            }
        }
        // A capture chord tapped while the app was starting is run now, deferred one pass at
        // Background priority.
        if (pressedWhileStarting is not null)
        {
            CrashLog.Write($"Running the capture key pressed during startup: {pressedWhileStarting.Name}");
            // Background priority lets the window and tray finish opening before the early capture
            // runs.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => _ = RunShortcut(shell, bar, pressedWhileStarting),
                Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    // Asks only when there is something to decide: a surprise dialog that asks for a decision is
    // hard to forgive.
    private static void AskAboutRollingBuffer(SnapShell shell)
    {
        if (shell.RollingBuffer is not { } buffer)
        {
            return;
        }
        // Asked only when the buffer was on at the last exit and is not already running again.
        if (!shell.Policy.ShouldOfferRollingBufferResume(
                shell.Settings.Current.RollingBuffer.WasOnAtExit, buffer.IsRunning))
        {
            return;
        }

        var window = new RollingBufferConsentWindow(buffer.Buffer, accepted =>
        {
            if (!accepted)
            {
                // Answering it is what clears it, not closing it; an unanswered question was asked again.
                shell.Settings.Update(current => current with
                {
                    RollingBuffer = current.RollingBuffer with { WasOnAtExit = false }
                });
                return;
            }

            // When starting fails, the settings are left as they were, so the offer comes back
            // next time.
            var failure = buffer.Start(buffer.Buffer.Disclosure);
            if (failure is not null)
            {
                CrashLog.Write(failure);
                return;
            }

            shell.Settings.Update(current => current with
            {
                RollingBuffer = new RollingBufferSettings
                {
                    WasOnAtExit = true,
                    LastAcceptedUtc = DateTimeOffset.UtcNow,
                }
            });
        });
        shell.ExcludeFromCapture?.Invoke(window);
        window.Show();
        window.Activate();
    }

    // The same scan the tray item runs, and the same announcement. Announcing "nothing to recover"
    // makes a perfectly working action look broken to somebody who expected a file; not announcing
    // at all makes it look forgotten. Both are reported the same way everything else is.
    private static void RecoverRollingBuffer(SnapShell shell, CaptureBarWindow bar)
    {
        if (shell.RollingBuffer is not { } provider)
        {
            bar.Announce("The rolling buffer is not available in this build.");
            return;
        }
        if (!provider.IsRunning)
        {
            bar.Announce("The rolling buffer is off. Switch it on in Settings first.");
            return;
        }

        var report = provider.Recover();
        bar.Announce(report.Summary);
        // Only opened when something was actually recovered: an empty gallery helps nobody.
        if (report.AnythingRecovered)
        {
            shell.OpenGallery?.Invoke();
        }
    }

    // The display the session considers active, as a recording target with its bounds in
    // physical pixels.
    private static (RecordingTarget Target, PixelRect Bounds)? ResolvePrimaryDisplayTarget(SnapShell shell)
    {
        var monitor = shell.Session.ActiveMonitor();
        if (monitor is null)
        {
            return null;
        }
        var b = monitor.Bounds;
        return (RecordingTarget.ForDisplay(monitor.Id), new PixelRect(b.X, b.Y, b.Width, b.Height));
    }

    // The shortcut reuses the last confirmed target rather than opening a source picker. With no
    // recorded target yet, it records the active display.
    private Task RecordFullScreenAsync(SnapShell shell, CaptureBarWindow bar)
    {
        // Identity and geometry remembered together, because only a pixel rectangle can become a
        // boundary strip.
        (RecordingTarget Target, PixelRect Bounds)? resolved =
            _lastRecordingTarget is { } lastTarget && _lastRecordingBounds is { } lastBounds
                ? (lastTarget, lastBounds)
                : ResolvePrimaryDisplayTarget(shell);
        if (resolved is not { } target)
        {
            bar.Announce("No display was found to record.");
            return Task.CompletedTask;
        }
        return StartRecordingAsync(shell, bar, target.Target, target.Bounds);
    }

    private async Task RecordWithPickerAsync(SnapShell shell, CaptureBarWindow bar)
    {
        // Checked before the picker opens, so nobody chooses a source for a recording that cannot
        // start.
        if (_recordingLauncher is { IsRecording: true })
        {
            bar.Announce("Already recording.");
            return;
        }
        var choice = await RecordingSourcePickerWindow.ChooseAsync(
            _lastRecordingSourceChoice, shell.ExcludeFromCapture, shell).ConfigureAwait(true);
        if (choice is not { } picked)
        {
            return; // cancelled, not an announcement
        }

        RecordingTarget target;
        PixelRect boundaryBounds;
        switch (picked)
        {
            case Zenrenor.App.Recording.RecordingSourceChoice.Window:
                var window = await WindowPickerWindow.ChooseAsync(shell.Session.Windows, shell.ExcludeFromCapture)
                    .ConfigureAwait(true);
                if (window is null)
                {
                    return;
                }
                target = RecordingTarget.ForWindow(window.Handle);
                boundaryBounds = new PixelRect(window.VisibleBounds.X, window.VisibleBounds.Y,
                    window.VisibleBounds.Width, window.VisibleBounds.Height);
                break;
            case Zenrenor.App.Recording.RecordingSourceChoice.Region:
                var selection = await OverlayWindow.SelectRegionAsync(
                    shell.Session, CaptureOptions.Default);
                if (selection.Region is not { } region)
                {
                    // Cancelled (Escape) stays silent; a genuine failure is announced rather than
                    // discarded as plain cancellation.
                    if (selection.FailureMessage is { Length: > 0 } failure)
                    {
                        bar.Announce(failure);
                    }
                    return;
                }
                target = RecordingTarget.ForRegion(region, selection.MonitorId);
                boundaryBounds = new PixelRect(region.X, region.Y, region.Width, region.Height);
                break;
            default:
                var fallback = ResolvePrimaryDisplayTarget(shell);
                if (fallback is not { } display)
                {
                    bar.Announce("No display was found to record.");
                    return;
                }
                target = display.Target;
                boundaryBounds = display.Bounds;
                break;
        }

        // The last choice is remembered only once every step has succeeded. A cancelled pick
        // leaves the earlier choice as the picker's default.
        _lastRecordingSourceChoice = picked;
        await StartRecordingAsync(shell, bar, target, boundaryBounds).ConfigureAwait(true);
    }

    private async Task StartRecordingAsync(
        SnapShell shell,
        CaptureBarWindow bar,
        RecordingTarget target,
        PixelRect boundaryBounds)
    {
        if (_recordingLauncher is null || shell.StartRecording is null)
        {
            return;
        }
        if (_recordingLauncher.IsRecording)
        {
            bar.Announce("Already recording.");
            return;
        }

        // The centre of the target in physical pixels, using integer halves. For example x=100,
        // width=801 gives 100+400=500.
        var cursor = new PixelPoint(boundaryBounds.X + boundaryBounds.Width / 2, boundaryBounds.Y + boundaryBounds.Height / 2);
        // The bar's earlier visibility is captured here. It is handed back on failure or cancel,
        // or stored for the Finished and Discarded handlers after a successful start.
        var barWasVisible = bar.HideForRecording();
        try
        {
            // On macOS a display recording is started through the monitor looked up by its id; the
            // recording itself starts off the UI thread.
            var macMirrorStart = OperatingSystem.IsMacOS() && target.Kind == RecordingSourceKind.Display
                ? DisplayLookup.ById(shell.Session.Topology, target.MonitorId)
                : null;
            var started = await _recordingLauncher.StartAsync(boundaryBounds, cursor, countdownSeconds: 3,
                () => Task.Run(() => shell.StartRecording(target)),
                macMirrorStart).ConfigureAwait(true);
            bar.Announce(started ? "Recording started." : "Recording cancelled.");
            if (started)
            {
                // Target and bounds are stored together only on success, so the full-screen
                // shortcut never pairs a new target with old bounds.
                _lastRecordingTarget = target;
                _lastRecordingBounds = boundaryBounds;
                _barWasVisibleBeforeRecording = barWasVisible;
            }
            else
            {
                bar.RestoreAfterRecording(barWasVisible);
            }
        }
        catch (Exception e)
        {
            CrashLog.Write("The recording could not be started", e);
            bar.Announce("Recording could not start: " + e.Message);
            bar.RestoreAfterRecording(barWasVisible);
        }
    }

    // The controls that can be used without the mouse: the widget's own actions, registered with the
    // binder, then the capture presets. Each goes through the same method its button calls, so the two
    // routes cannot drift apart.
    private void BindShortcuts(SnapShell shell, CaptureBarWindow bar)
    {
        // AddAction chains, so every action here is registered before RebindEverything binds the
        // presets.
        shell.Shortcuts
            .AddAction("repeat-last-region", "Repeat the last region",
                GlobalShortcuts.RepeatLastRegion, bar.RepeatLastRegion)
            .AddAction("open-gallery", "Open the gallery",
                GlobalShortcuts.OpenGallery, () => shell.OpenGallery?.Invoke())
            .AddAction("open-settings", "Open settings",
                default, bar.OpenSettings)
            .AddAction("show-or-hide-widget", "Show or hide the widget",
                GlobalShortcuts.ShowOrHideWidget, ShowTheWidgetHowever, GlobalShortcuts.ShowOrHideWidgetAlternates);

        // Development-only aid: photograph every window of interest.
        if (shell.DeveloperShot is { } developerShot)
        {
            shell.Shortcuts.AddAction("developer-shot", "Photograph every window (development)",
                GlobalShortcuts.DeveloperShot, developerShot);
        }

        if (shell.CaptureScrolling is not null)
        {
            shell.Shortcuts.AddAction("capture-scrolling", "Capture a scrolling page",
                GlobalShortcuts.CaptureScrolling, () => bar.CaptureScrollingAsync(),
                GlobalShortcuts.CaptureScrollingAlternates);
        }

        if (shell.StartRecording is not null)
        {
            shell.Shortcuts
                .AddAction("record-start-or-pause", "Start, pause or resume recording",
                    GlobalShortcuts.StartOrPauseRecording,
                    () => StartOrPauseRecording(shell, bar),
                    GlobalShortcuts.StartOrPauseRecordingAlternates)
               .AddAction("record-stop", "Stop recording",
                    GlobalShortcuts.StopRecording, () => StopRecordingFromShortcut(bar),
                    GlobalShortcuts.StopRecordingAlternates);
        }

        if (shell.RollingBuffer is not null)
        {
            shell.Shortcuts.AddAction("recover-rolling-buffer", "Recover the rolling buffer",
                GlobalShortcuts.RecoverRollingBuffer,
                () => RecoverRollingBuffer(shell, bar));
        }

        RebindEverything(shell, bar);
    }

    /// <summary>
    /// Registers the preset chords and returns each one's answer. Called again whenever the preset or the
    /// overrides change. Returns the answers rather than only writing the log, because the surface that moves
    /// a preset's modifiers must be able to refuse the edit before it is stored.
    /// </summary>
    internal static IReadOnlyList<BoundShortcut> RebindEverything(SnapShell shell, CaptureBarWindow bar)
    {
        // The preset callback discards RunShortcut's task, so a failing capture is never observed
        // here.
        var shortcuts = shell.Shortcuts.BindAll(
            shell.Presets, preset => _ = RunShortcut(shell, bar, preset), shell.Settings.Current.ShortcutOverrides);
        // Named individually, so a refused chord is distinguishable from a missing key.
        foreach (var problem in shortcuts.Where(b => !b.IsActive))
        {
            CrashLog.Write($"Shortcut {problem.Hotkey} for \"{problem.Name}\" is not active: {problem.Warning()}");
        }
        // Said on the bar as well, because the log answers nobody who pressed the key.
        if (shortcuts.Any(b => b.IsPrintScreenRefused))
        {
            bar.ShowNotice(
                "Print Screen is held by Windows or another program, so it will not start a capture. "
                + "Settings, Shortcuts, has the fix.");
        }
        return shortcuts;
    }

    /// <summary>
    /// The shortcut that shows or hides the widget. Toggles the widget when it still exists; when its window
    /// is gone, builds a new one and reveals it; if even that fails, opens the editor instead.
    /// </summary>
    internal static void ShowTheWidgetHowever()
    {
        // Static, and reached from a hotkey. It does nothing unless this application instance is
        // running.
        if (!(Avalonia.Application.Current is SnapApplication))
        {
            return;
        }

        if (Shell is not { } shell)
        {
            return; // still starting
        }

        try
        {
            // A bar reported as gone is replaced rather than toggled. The new one becomes Bar, so
            // later presses toggle it.
            if (Bar is { IsGone: false } bar)
            {
                bar.ToggleVisibility();
                return;
            }

            // A genuinely lost window replaces itself here rather than leaving the process running with
            // nothing on screen to press the key for.
            CrashLog.Write("The widget window was gone, so a new one was built rather than leaving the application running with nothing on screen.");
            var fresh = new CaptureBarWindow(shell);
            Bar = fresh;
            shell.ExcludeFromCapture?.Invoke(fresh);
            fresh.Show();
            fresh.Reveal();
        }
        catch (Exception e)
        {
            CrashLog.Write($"The widget could not be shown ({e.Message}), so the editor was opened instead.");
            // The inner catch ensures a failure to open even the editor is logged instead of
            // escaping into the hotkey callback.
            try { EditorLauncher.OpenHome(); }
            catch (Exception e2) { CrashLog.Write("Nothing could be opened at all: " + e2.Message); }
        }
    }

    // The same behaviour as the bar's Record button: during a recording it toggles pause.
    private void StartOrPauseRecording(SnapShell shell, CaptureBarWindow bar)
    {
        if (_recordingLauncher is null)
        {
            bar.Announce("This build cannot record.");
            return;
        }

        // While recording, this key pauses and resumes instead of starting a second recording.
        if (_recordingLauncher.IsRecording)
        {
            _recordingLauncher.TogglePause();
            return;
        }

        // Otherwise start recording at once, with the same countdown-and-overlay flow as pressing
        // Record on the bar; the Record button still opens the source picker.
        _ = RecordFullScreenAsync(shell, bar);
    }

    // Stopping needs no location. With nothing recording it says so rather than doing
    // nothing silently.
    private void StopRecordingFromShortcut(CaptureBarWindow bar)
    {
        if (_recordingLauncher is not { IsRecording: true })
        {
            bar.Announce("Nothing is being recorded.");
            return;
        }
        _ = _recordingLauncher.StopAsync();
    }

    private static async Task RunShortcut(SnapShell shell, CaptureBarWindow bar, CapturePreset preset)
    {
        // In video shortcut mode the primary preset starts a recording, as the bar's Record
        // button does.
        if (preset.Id == PrimaryPresetId
            && shell.Settings.Current.ShortcutMode == ShortcutCaptureMode.Video
            && bar.StartFullScreenRecording is { } startRecording)
        {
            await startRecording().ConfigureAwait(true);
            return;
        }
        await bar.CaptureWithPreferences(preset);
    }

    /// <summary>Finishes any recording in progress before the process exits.</summary>
    private async Task FinishRecordingBeforeQuitAsync()
    {
        if (_recordingLauncher is not { IsRecording: true } launcher)
        {
            return;
        }

        try
        {
            var stop = launcher.StopAsync();
            // Bounded: a wedged encoder must not make the application impossible to quit.
            if (await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(15))).ConfigureAwait(true) != stop)
            {
                CrashLog.Write("The recording did not finish saving within 15 s of quitting.");
            }
        }
        catch (Exception e)
        {
            CrashLog.Write("The recording could not be finished before quitting", e);
        }
    }

    /// <summary>Stops the recording in progress, if there is one, after it has failed.</summary>
    public static void StopRecordingBecauseItFailed()
    {
        if (Avalonia.Application.Current is not SnapApplication app || app._recordingLauncher is not { IsRecording: true } launcher)
        {
            return;
        }
        _ = launcher.StopAsync();
    }

    internal static RecordingReviewWindow? OnRecordingFinished(SnapShell shell, CaptureBarWindow bar, VideoSinkResult result)
    {
        if (!result.Success)
        {
            bar.Announce(result.Message is { Length: > 0 } m ? "The recording was not saved: " + m : "The recording was not saved.");
            return null;
        }
        // A successful result with no output path has no file to record or review, so it ends with
        // a plain notice.
        if (result.OutputPath is not { Length: > 0 } path)
        {
            bar.Announce("Recording finished.");
            return null;
        }

        shell.RecordFile(path);

        // The result's own note, when it has one, is said once, with the saved file.
        bar.Announce("Recording saved: " + System.IO.Path.GetFileName(path)
            + (result.Message is { Length: > 0 } note ? " — " + note : string.Empty));
        return RecordingReviewWindow.OpenFor(shell, result, bar.Announce);
    }

    /// <summary>Checks for a new version and says, in the tray, what came back. Never installs.</summary>
    private async Task CheckNowAsync(SnapShell shell)
    {
        if (shell.CheckForUpdate is not { } check)
        {
            return;
        }
        _tray?.ShowUpdateReady(new TrayUpdateNotice("Checking..."));
        UpdateCheckStatus status;
        try
        {
            // No cancellation is passed, so a stalled check only leaves "Checking..." on show.
            // Quitting is never blocked by it.
            status = await check(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            _tray?.ShowUpdateReady(new TrayUpdateNotice("Could not check: " + e.Message));
            return;
        }
        if (!status.UpToDate)
        {
            // Standing, not timed: an update you can read is worth keeping.
            _tray?.ShowUpdateReady(new TrayUpdateNotice(status.Message));
            return;
        }
        var upToDate = "Up to date (v" + status.RunningVersion + ")";
        _tray?.ShowUpdateReady(new TrayUpdateNotice(upToDate));
        // Cleared after a short while: this answer is not worth a permanent menu entry.
        await Task.Delay(TimeSpan.FromSeconds(12)).ConfigureAwait(true);
        // It is cleared only if the notice is still this text, so a newer notice shown in the
        // meantime is not erased.
        _tray?.ClearUpdateNoticeIf(upToDate);
    }

    // Saves a support file with the diagnostics, reveals it and says so in the tray.
    private async Task SaveSupportFileAsync(SnapShell shell)
    {
        try
        {
            var path = await SupportFile.SaveAsync(shell, null).ConfigureAwait(true);
            // The crash badge is answered: the diagnosis is in the file now.
            CrashLog.ClearCrashStamp();
            _tray?.ShowCrashNotice(null);
            // Highlighted so the human can see which file is the one to send, and answered in the
            // tray too, because the capture bar may be hidden.
            shell.Platform.RevealInFileManager(path);
            const string message = "Support file saved to your Desktop. Nothing was sent anywhere.";
            _tray?.Say(message);
            await Task.Delay(TimeSpan.FromSeconds(12)).ConfigureAwait(true);
            _tray?.ClearSaidIf(message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _tray?.Say("Could not write the support file: " + ex.Message);
        }
    }

    /// <summary>The accept-update continuation set by the per-platform startup, reused by the tray's
    /// Apply update item.</summary>
    public Action? AcceptUpdate { get; set; }

    /// <summary>
    /// Shows the host's update notice in the tray. Pass a sentence when an update is prepared, null when
    /// the offer went.
    /// </summary>
    public void ShowUpdateReady(string? sentence)
    {
        _tray?.ShowUpdateReady(sentence is null ? null : new TrayUpdateNotice(sentence));
    }

    // Reveal, not just Show: a widget that was merely hidden must become visible.
    private static void OpenTheApp(CaptureBarWindow bar) => bar.Reveal();

    // Every dialog is kept out of captures, shown and activated the same way.
    private static void ShowDialog(SnapShell shell, Avalonia.Controls.Window window)
    {
        shell.ExcludeFromCapture?.Invoke(window);
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// "Grab text" from the tray. Opens the user's most recent capture with text selection, so its
    /// recognised text can be taken.
    /// </summary>
    private static void GrabTextFromRecentCapture(SnapShell shell)
    {
        // The session's last capture comes first, then the newest recent entry. A path that no
        // longer exists is logged, not shown.
        var path = shell.LastCapturePath ?? shell.Settings.Current.Recent.FirstOrDefault()?.Path;
        if (path is null || !File.Exists(path))
        {
            CrashLog.Write("There is no recent capture to read text from.");
            return;
        }
        QuickAnnotateHost.OpenTextSelection(shell, path);
    }

    /// <summary>
    /// Applies the managed policy for the Print Screen key on this launch, without the human asking.
    /// </summary>
    private static void ApplyPrintScreenPolicy(SnapShell shell)
    {
        ApplyPrintScreenPolicy(shell.Policy, shell.Platform, shell.Settings);
    }

    /// <summary>
    /// Print Screen policy reconciliation, usable before hotkeys are bound. Takes the key over from the
    /// system tool, or gives it back, and remembers in the settings whether it is held by this application.
    /// </summary>
    private static void ApplyPrintScreenPolicy(
        ManagedPolicy policy, IPlatformIntegration platform, SettingsStore settings)
    {
        // Reading the previous claim lets the policy give back only a key that this application
        // took.
        switch (policy.PrintScreenStartupAction(settings.Current.PrintScreenReleasedByUs))
        {
            // A takeover is recorded in settings only when the system tool held the key and the
            // release succeeded. In any other case nothing changes.
            case PrintScreenPolicyAction.TakeOver
                when platform.ReadPrintScreenState() == PrintScreenState.HeldBySystemTool
                    && platform.SetPrintScreenReleased(true).Success:
                settings.Update(current => current with { PrintScreenReleasedByUs = true });
                break;
            case PrintScreenPolicyAction.GiveBack:
                // The claim is dropped only once the give-back actually worked.
                if (platform.SetPrintScreenReleased(false).Success)
                {
                    settings.Update(current => current with { PrintScreenReleasedByUs = false });
                }
                break;
        }
    }

    /// <summary>
    /// Holds the capture chords from the platform entry point, before any provider exists, so a key pressed
    /// while the application starts is not lost. Called before <c>AppMain</c>; does nothing in diagnostic mode
    /// or without a hotkey service.
    /// </summary>
    public static void CatchPressesDuringStartup()
    {
        if (Startup is not { } startup || startup.DiagnosticMode || startup.Hotkeys is not { } hotkeys)
        {
            return;
        }

        try
        {
            ApplyPrintScreenPolicy(startup.Policy, startup.Platform, startup.Settings);
            _earlyPresses = new EarlyPressCatcher(hotkeys);
            // Built the same way the binding builds them afterwards, so the two sets agree.
            _earlyPresses.Catch(startup.Settings.Current.EffectivePresets, startup.Settings.Current.ShortcutOverrides);
        }
        catch (Exception e)
        {
            // The window still opens and the application still works; only this nicety is lost.
            CrashLog.Write($"Could not hold capture keys during startup: {e.Message}");
        }
    }

    /// <summary>
    /// Stops holding and reports which preset a human pressed while the application was starting. Called once, on the
    /// window's <c>Opened</c>, immediately before the shortcuts are registered.
    /// </summary>
    internal static CapturePreset? ReleaseEarlyPresses(SnapShell shell)
    {
        // Exchange hands the catcher over exactly once. A second call finds null and returns no
        // preset.
        var catcher = Interlocked.Exchange(ref _earlyPresses, null);
        var presetId = catcher?.Release();
        return presetId is null
            ? null
            : shell.Presets.FirstOrDefault(p => string.Equals(p.Id, presetId, StringComparison.Ordinal));
    }

    private void ShowFirstRun(SnapShell shell, CaptureBarWindow bar)
    {
        var firstRun = new FirstRunWindow(shell)
        {
            RebindShortcuts = () => RebindEverything(shell, bar),
        };
        shell.ExcludeFromCapture?.Invoke(firstRun);
        firstRun.Show();
    }

    /// <summary>
    /// Builds the recording launcher when the platform can record, then the tray menu. Every item calls the
    /// same CaptureBarWindow method its button or shortcut calls.
    /// </summary>
    private void ShowTray(SnapShell shell, CaptureBarWindow bar, IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (shell.StartRecording is not null)
        {
            _recordingLauncher = new RecordingLauncher(
                excludeFromCapture: window => shell.ExcludeFromCapture?.Invoke(window),
                readmitFromCapture: window => shell.ReadmitFromCapture?.Invoke(window),
                settings: shell.Settings,
                applyClickThrough: window => shell.ApplyClickThrough?.Invoke(window),
                watchLeftClicks: shell.WatchLeftClicks is { } watch ? onDown => watch(onDown) : null,
                pinToAllVirtualDesktops: window => shell.PinToAllVirtualDesktops?.Invoke(window),
                isWindowTopmost: shell.IsWindowTopmost,
                isRecordingControlVisible: shell.IsRecordingControlVisible,
                isRecordingControlExcluded: shell.IsRecordingControlExcluded,
                watchEscape: shell.Shortcuts.WatchEscapeBriefly,
                monitorFor: bounds => shell.Session.Topology.MonitorAt(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
            // Launcher events can arrive off the UI thread. The bar's visibility is restored
            // before the outcome is announced.
            _recordingLauncher.Finished += (_, result) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                bar.RestoreAfterRecording(_barWasVisibleBeforeRecording);
                OnRecordingFinished(shell, bar, result);
            });
            _recordingLauncher.Discarded += (_, outcome) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                bar.RestoreAfterRecording(_barWasVisibleBeforeRecording);
                bar.Announce(outcome switch
                {
                    DiscardOutcome.Deleted => "Recording discarded.",
                    DiscardOutcome.NothingToDelete => "Recording discarded.",
                    _ => "The recording was stopped, but its file could not be deleted.",
                });
            });
        }

        _tray = new TrayIconHost(shell.Settings, () => shell.Presets, new TrayCommands
        {
            Capture = preset => bar.CaptureWithPreferences(preset),
            RepeatLastRegion = bar.RepeatLastRegion,
            ShowBar = () => OpenTheApp(bar),
            OpenSettings = bar.OpenSettings,
            OpenCapture = path => shell.Platform.OpenFile(path),
            OpenCapturesFolder = () => shell.Platform.OpenFolder(shell.EffectiveStorageFolder),
            ApplyUpdate = () => AcceptUpdate?.Invoke(),
            // Only where there is a checker at all.
            CheckForUpdate = shell.CheckForUpdate is null ? null : () => _ = CheckNowAsync(shell),
            DeveloperShot = shell.DeveloperShot,
            SaveSupportFile = () => _ = SaveSupportFileAsync(shell),
            SendFeedback = () => Zenrenor.App.Feedback.SendFeedbackWindow.Open(shell),
            OpenGallery = shell.OpenGallery,
            OpenEditor = () => EditorLauncher.OpenHome(),
            MakeGuide = shell.MakeGuide,
            BatchProcess = () => ShowDialog(shell, new BatchDialogWindow(folder => shell.Platform.OpenFolder(folder))),
            GrabText = shell.Recognise is null ? null : () => GrabTextFromRecentCapture(shell),
            RecoverRollingBuffer = shell.RollingBuffer is null ? null : () => RecoverRollingBuffer(shell, bar),
            RecordScreen = shell.StartRecording is null ? null : () => _ = RecordWithPickerAsync(shell, bar),
            RecoverRecordings = shell.RecoverRecording is null
                ? null
                : () => _ = RecoverRecordingsAsync(shell, bar),
            ShowRecordingControls = _recordingLauncher is null ? null : () =>
            {
                // The launcher is not null inside this lambda, because the lambda is only created
                // when it exists.
                if (!_recordingLauncher.IsRecording)
                {
                    bar.Announce("Nothing is recording.");
                    return;
                }
                // A human whose recording is underway but who has lost the indicator can bring the
                // controls back without stopping the take.
                _recordingLauncher.ShowControls();
            },
            StopRecording = _recordingLauncher is null ? null : () =>
            {
                if (!_recordingLauncher.IsRecording)
                {
                    // Stopping when nothing is happening should not look identical to the
                    // item not responding at all.
                    bar.Announce("Nothing is recording.");
                    return;
                }
                _ = _recordingLauncher.StopAsync();
            },
            Quit = async () =>
            {
                // Unlike QuitCleanly, this shuts down directly with no backstop thread. The
                // shutdown handler sees the recording already finished and lets it go.
                await FinishRecordingBeforeQuitAsync().ConfigureAwait(true);
                QuitRequested = true;
                // Stopped before shutdown. Presumably the buffer's WasOnAtExit flag remains, so
                // the next launch offers to resume.
                shell.RollingBuffer?.Stop();
                try { EditorLauncher.RememberLastUsedStyles(); } catch (Exception) { }
                _tray?.Dispose(); // explicit: do not count on the exit hook also running
                _warmCapturePath?.Dispose();
                desktop.Shutdown();
            },
        });
        // The bar's Record path always opens the source picker. Only the start-or-pause shortcut
        // skips it for the remembered target.
        bar.StartFullScreenRecording = shell.StartRecording is null
            ? null
            : () => RecordWithPickerAsync(shell, bar);
        _tray.Show();

        // Announced once, only when something was found.
        if (shell.RecoverRecording is not null)
        {
            _ = AnnounceInterruptedRecordingsAsync(shell, bar);
        }

        // An unexpected stop is announced rather than passed over silently.
        if (CrashLog.LastCrash() is { } crash)
        {
            // A crash from today shows the time; an older one shows day and month.
            var when = crash.When.Date == DateTime.Today
                ? $"at {crash.When:HH:mm} today"
                : $"on {crash.When:d MMMM}";
            _tray.ShowCrashNotice("ScreenSnip stopped unexpectedly " + when + " - save a support file");
        }
        else if (UpdateHistory.Read() is { ConsecutiveRefusals: >= RefusalsWorthSaying } trouble)
        {
            // Next to the crash badge, not instead of it: the crash is the rarer and the more certain news.
            var why = trouble.Last?.Rejection is { Length: > 0 } rejection
                ? UpdateRefusalWording.Sentence(rejection)
                : "the reason is in the support file";
            _tray.ShowCrashNotice(
                $"ScreenSnip has not been able to update {trouble.ConsecutiveRefusals} times "
                + $"running - {why}");
        }

        var recordingFinishedForShutdown = false;
        // This only takes part when shutdown comes from the desktop lifetime. QuitCleanly and the
        // tray Quit item finish the recording themselves first.
        desktop.ShutdownRequested += async (sender, e) =>
        {
            // The flag lets the Shutdown call made below go through. Without it, that call would
            // land back here and cancel itself while the recording was still marked as running.
            if (recordingFinishedForShutdown || _recordingLauncher is not { IsRecording: true })
            {
                return;
            }
            // Shutdown is cancelled synchronously, before the first await. Setting Cancel after
            // awaiting would come too late for the lifetime to see it.
            e.Cancel = true;
            await FinishRecordingBeforeQuitAsync().ConfigureAwait(true);
            recordingFinishedForShutdown = true;
            desktop.Shutdown();
        };

        // When the process exits, the recording, the tray icon and the warm capture path are
        // stopped regardless of where the shutdown got to.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { _recordingLauncher?.StopForShutdown(); } catch (Exception) { }
            try { _tray?.Dispose(); } catch (Exception) { }
            try { _warmCapturePath?.Dispose(); } catch (Exception) { }
        };

        // Last, once everything the window needed has been shown.
        bar.HideFromTaskbar();
    }

    /// <summary>
    /// The tray item "Recover interrupted recordings". Recovers every finished recording folder that was
    /// not already recovered into a new file beside the original, and says what happened. Choosing the item
    /// again while a recovery runs cancels it.
    /// </summary>
    private async Task RecoverRecordingsAsync(SnapShell shell, CaptureBarWindow bar)
    {
        // One recovery at a time. Invoking it again while one is running cancels the running one rather
        // than starting a second copier on the same folders. The cancellation is stored in the field so
        // the next invocation can reach it.
        if (_recordingRecovery is not null)
        {
            // A second choice of the tray item only cancels. The running task's finally block
            // clears the field, so a third choice starts afresh.
            _recordingRecovery.Cancel();
            return;
        }
        var cancellation = new CancellationTokenSource();
        _recordingRecovery = cancellation;
        // Held for its whole run, so the work is not orphaned.
        InUse.Hold(cancellation, "interrupted recordings are being recovered");

        try
        {
            // The folders are found off the UI thread.
            var work = await Task.Run(() => SnapApplication.InterruptedRecordingFolders(shell)).ConfigureAwait(true);
            if (work.Length == 0)
            {
                bar.Announce("No completed interrupted recording footage is waiting for recovery.");
                return;
            }
            bar.Announce("Recovering interrupted recordings. Choose this tray action again to cancel.");

            foreach (var folder in work)
            {
                // Cancellation is checked between folders as well as inside the recovery call. A
                // cancel therefore stops before the next folder starts, and the
                // OperationCanceledException catch below reports it.
                cancellation.Token.ThrowIfCancellationRequested();
                // Each folder matches "*.mp4.recovery", so stripping that suffix leaves the
                // recording's own path. For example "clip.mp4.recovery" gives "clip.mp4".
                var original = folder[..^".recovery".Length];
                // Dropping the last four characters removes ".mp4", so "clip.mp4" becomes "clip
                // (recovered).mp4". UniquePathBeside then keeps an existing file from being
                // overwritten.
                var destination = GifExportDialog.UniquePathBeside(
                    original[..^4] + " (recovered).mp4", ".mp4");
                // Off the UI thread: assembling and decoding the footage is slow.
                var value = await Task.Run(() => shell.RecoverRecording!(new RecordingRecoveryRequest
                {
                    SourcePath = original,
                    DestinationPath = destination,
                    CancellationToken = cancellation.Token,
                })).ConfigureAwait(true);
                if (!value.Success)
                {
                    bar.Announce(value.Message ?? "Interrupted recording could not be recovered.");
                    continue;
                }

                // Marks the folder as recovered, so it is not offered again.
                File.WriteAllText(
                    Path.Combine(folder, "recovered.json"),
                    System.Text.Json.JsonSerializer.Serialize(value));
                OnRecordingFinished(shell, bar, value);
            }
            _tray?.Say("Interrupted recording recovery finished. Original recovery files were preserved.");
        }
        catch (OperationCanceledException)
        {
            bar.Announce("Recovery cancelled. Original footage is unchanged.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            CrashLog.Write("Interrupted recording recovery failed", e);
            bar.Announce("Recording recovery failed: " + e.Message);
        }
        finally
        {
            InUse.Release(cancellation);
            _recordingRecovery = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Says once, at launch, that an earlier recording has footage waiting, and names the tray
    /// item that gets it back.
    /// </summary>
    private async Task AnnounceInterruptedRecordingsAsync(SnapShell shell, CaptureBarWindow bar)
    {
        try
        {
            var any = await Task.Run(() => InterruptedRecordingFolders(shell)).ConfigureAwait(true);
            if (any.Length == 0)
            {
                return;
            }
            _tray?.Say("Interrupted recording footage is available. Use Recover interrupted recordings in the tray menu.");
            bar.Announce("Interrupted recording footage is available. Use Recover interrupted recordings in the tray menu.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            CrashLog.Write("Could not check for interrupted recordings", e);
        }
    }

    /// <summary>
    /// A folder qualifies only when the recorder wrote completed.json and no recovery has yet
    /// written recovered.json. Footage still being written, or already recovered, is skipped.
    /// </summary>
    private static string[] InterruptedRecordingFolders(SnapShell shell) => Directory
        .GetDirectories(shell.EffectiveStorageFolder, "*.mp4.recovery")
        .Where(folder => File.Exists(Path.Combine(folder, "completed.json"))
            && !File.Exists(Path.Combine(folder, "recovered.json")))
        .ToArray();
}
