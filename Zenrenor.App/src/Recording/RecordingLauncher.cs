/*
 * Runs one screen recording at a time on Avalonia's UI thread. StartAsync plays an optional
 * countdown, gets a session from a caller-supplied factory, and opens the boundary, toolbar and
 * optional webcam bubble windows. DispatcherTimers then refresh the elapsed time, audio levels and
 * toolbar placement. StopAsync and DiscardAsync both run StopInternalAsync, which closes the
 * windows and timers, finalises the session on the thread pool and releases the InUse hold.
 * _starting, _stopping and _session together form IsRecording and keep these calls from
 * overlapping. Platform behaviour comes in as delegates, most of them optional.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.App.Views;
using Zenrenor.Capture;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Recording;
namespace Zenrenor.App.Recording;

/// <summary>
/// Session, audio and webcam events are posted to the UI thread before they read or change any
/// field, so window and state changes happen on that thread.
/// </summary>
public sealed class RecordingLauncher
{
    /// <summary>
    /// This is the only required delegate. It is applied to the countdown, boundary, toolbar and
    /// webcam bubble windows to keep them out of the recorded video.
    /// </summary>
    private readonly Action<Window> _excludeFromCapture;
    // Lets a window that must sit on the recorded region be captured
    // again. Null in callers that never record a webcam.
    private readonly Action<Window>? _readmitFromCapture;
    private readonly SettingsStore? _settings;
    private readonly Action<Window>? _applyClickThrough;
    private readonly Func<Action<int, int>, IDisposable>? _watchLeftClicks;
    private readonly Action<Window>? _pinToAllVirtualDesktops;
    /// <summary>
    /// When any of these probes is null the check is treated as passed. A null exclusion probe
    /// skips verification, a null visibility probe counts as visible, and a null topmost probe
    /// always re-asserts Topmost.
    /// </summary>
    private readonly Func<Window, bool>? _isWindowTopmost;
    private readonly Func<Window, bool>? _isControlVisible;
    private readonly Func<Window, bool>? _isControlExcluded;
    private readonly Func<Action, IDisposable>? _watchEscape;
    /// <summary>
    /// Used only when StartAsync gets no monitor. It supplies the scale for the bubble size and the
    /// monitor for the toolbar position.
    /// </summary>
    private readonly Func<PixelRect, MonitorInfo?>? _monitorFor;
    private RecordingSession? _session;
    /// <summary>
    /// _starting is true from the StartAsync check until its finally block, and _stopping is true
    /// while StopInternalAsync runs. IsRecording therefore stays true through the countdown and the
    /// save, not just while _session is set.
    /// </summary>
    private bool _starting;
    private bool _stopping;
    /// <summary>
    /// Holds the stop that is in flight, so a second StopAsync during a save awaits the same result
    /// instead of returning early with nothing.
    /// </summary>
    private Task<VideoSinkResult?>? _stopTask;
    /// <summary>
    /// Set by DiscardAsync and read by StopForShutdown, so a shutdown that interrupts a discard
    /// still deletes the file.
    /// </summary>
    private bool _discardRequested;
    /// <summary>
    /// Exists only while StartAsync runs. Cancelling it from StopAsync or StopForShutdown ends the
    /// countdown, or, once the session exists, makes StartAsync stop that session at once.
    /// </summary>
    private CancellationTokenSource? _countdownCancellation;
    public RecordingLauncher(
        Action<Window> excludeFromCapture,
        Action<Window>? readmitFromCapture = null,
        SettingsStore? settings = null,
        Action<Window>? applyClickThrough = null,
        Func<Action<int, int>, IDisposable>? watchLeftClicks = null,
        Action<Window>? pinToAllVirtualDesktops = null,
        Func<Window, bool>? isWindowTopmost = null,
        Func<Window, bool>? isRecordingControlVisible = null,
        Func<Window, bool>? isRecordingControlExcluded = null,
        Func<Action, IDisposable>? watchEscape = null,
        Func<PixelRect, MonitorInfo?>? monitorFor = null)
    {
        _watchEscape = watchEscape;
        _monitorFor = monitorFor;
        _excludeFromCapture = excludeFromCapture;
        _readmitFromCapture = readmitFromCapture;
        _settings = settings;
        _applyClickThrough = applyClickThrough;
        _watchLeftClicks = watchLeftClicks;
        _pinToAllVirtualDesktops = pinToAllVirtualDesktops;
        _isWindowTopmost = isWindowTopmost;
        _isControlVisible = isRecordingControlVisible;
        _isControlExcluded = isRecordingControlExcluded;
    }
    /// <summary>
    /// Raised only by StopAsync after a successful finalisation call. DiscardAsync and
    /// StopForShutdown never raise it.
    /// </summary>
    public event EventHandler<VideoSinkResult>? Finished;
    /// <summary>
    /// Raised once by each DiscardAsync that stopped a session, with Deleted, DeleteFailed or
    /// NothingSaved.
    /// </summary>
    public event EventHandler<DiscardOutcome>? Discarded;
    public bool IsRecording => _starting || _stopping || _session is not null;

    /// <summary>
    /// The synchronous factory is wrapped in a completed task. It is only invoked inside the async
    /// overload's try block, so a throwing factory still gets that overload's cleanup.
    /// </summary>
    public Task<bool> StartAsync(PixelRect boundaryBounds, PixelPoint countdownCentre, int countdownSeconds,
        Func<(RecordingSession Session, Action StopFrameLoop, RecordingAudioMonitor? AudioMonitor, IWebcamSource? Webcam)> startSession,
        MonitorInfo? on = null)
    {
        ArgumentNullException.ThrowIfNull(startSession);
        return StartAsync(boundaryBounds, countdownCentre, countdownSeconds,
            () => Task.FromResult(startSession()), on);
    }

    /// <summary>
    /// Returns false when the countdown ends early or the start is cancelled while the factory
    /// runs. Returns true once the session and its windows are live. Throws when a recording is
    /// already active, or rethrows a setup failure after stopping any session that was created.
    /// </summary>
    public async Task<bool> StartAsync(PixelRect boundaryBounds, PixelPoint countdownCentre, int countdownSeconds,
        Func<Task<(RecordingSession Session, Action StopFrameLoop, RecordingAudioMonitor? AudioMonitor, IWebcamSource? Webcam)>> startSession,
        MonitorInfo? on = null)
    {
        ArgumentNullException.ThrowIfNull(startSession);
        // This check runs before any flag is set, so throwing here leaves the launcher untouched.
        if (IsRecording) throw new InvalidOperationException("A recording is already running.");
        _stopTask = null;
        _discardRequested = false;
        _starting = true;
        // If no session comes into being, this hold is released in the finally block; otherwise
        // StopInternalAsync releases it.
        InUse.Hold(this, "a recording is starting");
        // Track the recorded region from the first countdown frame.
        _boundaryBounds = boundaryBounds;
        _countdownCancellation = new CancellationTokenSource();
        try
        {
            _on = on;
            // A countdown of zero or fewer seconds is skipped. A false result returns false, and
            // the finally block then clears _starting and releases the hold.
            if (countdownSeconds > 0 &&
                !await CountdownWindow.RunAsync(countdownSeconds, countdownCentre, _excludeFromCapture,
                    _countdownCancellation.Token, _watchEscape, on))
                return false;
            var started = await startSession();
            var session = started.Session;
            var stopFrameLoop = started.StopFrameLoop;
            var audioMonitor = started.AudioMonitor;
            var webcam = started.Webcam;
            // Handlers are attached before the cancellation check, so StopInternalAsync's
            // unsubscribing always matches them.
            _session = session;
            session.StateChanged += OnSessionStateChanged;
            session.AutoStopRequested += OnAutoStopRequested;
            session.SafetyWarning += OnSafetyWarning;
            _stopFrameLoop = stopFrameLoop;
            _audioMonitor = audioMonitor;
            // StopAsync or StopForShutdown cancelled while the factory was running. The new
            // session is stopped and disposed without any window being shown, and Finished is not
            // raised.
            if (_countdownCancellation.IsCancellationRequested)
            {
                await StopInternalAsync();
                return false;
            }
            // Held for the whole recording.
            InUse.Hold(this, "a recording is running");
            _boundary = new RecordingBoundaryWindow(boundaryBounds, _applyClickThrough, _watchLeftClicks,
                on);
            _excludeFromCapture(_boundary);
            PinWindowOnOpened(_boundary);
            _boundary.Show();
            _excludeFromCapture(_boundary);
            // This throw lands in the catch block below, which stops the session and rethrows.
            if (_isControlExcluded is not null && !_isControlExcluded(_boundary))
                throw new InvalidOperationException("Recording boundary could not be excluded from capture.");
            // _starting is still true, so ShowControls lets a toolbar failure propagate into the
            // catch block instead of pausing and stopping.
            ShowControls();
            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Every second the timer first re-checks the toolbar's placement and visibility, which
            // can recreate it or pause and stop the recording, and then refreshes the elapsed time
            // and heartbeat.
            _elapsedTimer.Tick += (_, _) => { KeepToolbarOnTop(); Tick(); };
            _elapsedTimer.Start();
            if (audioMonitor is not null)
            {
                // The levels are sampled on a timer.
                _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                _meterTimer.Tick += (_, _) =>
                    _toolbar?.SetLevels(audioMonitor.SystemAudioLevel, audioMonitor.MicrophoneLevel);
                _meterTimer.Start();
                // Kept in a field so StopInternalAsync can detach it. It captures the local
                // session, not _session, and the device event is posted to the UI thread.
                _audioLostHandler = (_, reason) => Dispatcher.UIThread.Post(() =>
                {
                    // A lost audio device pauses the recording and tells
                    // the user; restarting audio means stopping and
                    // recording again.
                    session.Pause();
                    ShowControls();
                    _toolbar?.ShowDeviceLost(
                        $"Paused: {reason}. Stop and save before restarting audio.");
                });
                audioMonitor.DeviceLost += _audioLostHandler;
            }
            if (webcam is not null)
            {
                _webcam = webcam;
                // Without settings the bubble uses the default shape and Medium size.
                var shape = (WebcamBubbleShape)(_settings?.Current.BubbleShape
                    ?? default(WebcamBubbleShape));
                var size = (WebcamBubbleSize)(_settings?.Current.BubbleSize
                    ?? WebcamBubbleSize.Medium);
                // Example: if SideLength gives 180 DIPs on a monitor with scale 1.5, side is
                // ceil(270) = 270 screen units. A missing monitor or a scale of zero or less uses
                // 1.
                var monitor = _on ?? _monitorFor?.Invoke(boundaryBounds);
                // The bubble is SideLength DIPs, so on screen it spans that times the monitor's scale.
                var side = (int)Math.Ceiling(WebcamBubbleWindow.SideLength(size)
                    * (monitor is { ScaleFactor: > 0 } m ? m.ScaleFactor : 1));
                // The bubble starts at the saved position, or at the region's bottom-right, and is
                // then clamped inside the boundary before conversion to window coordinates.
                var bubble = new WebcamBubbleWindow(boundaryBounds, shape, size)
                {
                    Position = WindowPlacement.ToWindow(ClampBubblePosition(
                        boundaryBounds, RestoredBubblePosition(boundaryBounds, side), side))
                };
                _webcamBubble = bubble;
                // Unlike the other windows, the bubble is readmitted after Show, so the webcam
                // image appears in the recording. Without a readmit delegate it stays excluded.
                _excludeFromCapture(bubble);
                bubble.Show();
                _readmitFromCapture?.Invoke(bubble);
                // With a refusal, the bubble shows a no-access message instead of frames.
                if (webcam.Refusal is { } refusal) bubble.ShowNoAccess(refusal);
                // Only the latest frame is kept pending, and at most one
                // post to the UI thread is queued at a time.
                WebcamFrame? pendingFrame = null;
                var framePosted = 0;
                // Frames arrive off the UI thread. Example: frame A sets the flag and queues a
                // post; frame B arrives before that post runs, replaces A as pending, and sees the
                // flag already set, so it queues nothing. The post then shows B, and A is never
                // drawn.
                webcam.FrameCaptured += (_, frame) =>
                {
                    Volatile.Write(ref pendingFrame, frame);
                    if (Interlocked.Exchange(ref framePosted, 1) != 0) return;
                    Dispatcher.UIThread.Post(() =>
                    {
                        // The flag is cleared before the pending frame is taken, so a frame that
                        // arrives after the take queues a new post instead of being stranded.
                        Interlocked.Exchange(ref framePosted, 0);
                        var next = Interlocked.Exchange(ref pendingFrame, null);
                        if (next is not null) _webcamBubble?.ShowFrame(next);
                    });
                };
                // Losing the webcam only closes the bubble and reports it on the toolbar; the
                // recording itself keeps running.
                webcam.DeviceLost += (_, reason) => Dispatcher.UIThread.Post(() =>
                {
                    _toolbar?.ShowDeviceLost($"Webcam: {reason}");
                    CloseWindow(_webcamBubble);
                    _webcamBubble = null;
                });
                // The position save is debounced: PositionChanged fires
                // for every pixel of a drag. The position is saved 400ms
                // after the bubble stops moving.
                _bubblePositionSettled = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(400)
                };
                _bubblePositionSettled.Tick += (_, _) =>
                {
                    _bubblePositionSettled.Stop();
                    RememberBubblePosition();
                };
                bubble.PositionChanged += (_, _) =>
                {
                    // Stopping and starting restarts the 400ms interval, so each drag step pushes
                    // the save further back.
                    _bubblePositionSettled.Stop();
                    _bubblePositionSettled.Start();
                };
            }
            return true;
        }
        catch
        {
            if (_session is not null)
            {
                try
                {
                    // The stop is stored in _stopTask so a concurrent StopAsync awaits it. A
                    // failure during this cleanup is only logged, and the original exception is
                    // rethrown.
                    await (_stopTask = StopInternalAsync());
                }
                catch (Exception cleanup)
                {
                    CrashLog.Write("A recording that failed to start could not be stopped", cleanup);
                }
            }
            throw;
        }
        finally
        {
            _starting = false;
            // When a session exists, StopInternalAsync owns the hold's release instead.
            if (_session is null) InUse.Release(this);
            _countdownCancellation?.Dispose();
            _countdownCancellation = null;
        }
    }
    /// <summary>
    /// Goes through StopAsync, so an automatic stop raises Finished like a toolbar stop does.
    /// </summary>
    private void OnAutoStopRequested(object? sender, EventArgs? e) =>
        // UI-thread post: ownership of _session changes there, so the
        // identity check below must run there too.
        Dispatcher.UIThread.Post(async () =>
        {
            if (ReferenceEquals(sender, _session)) await StopAsync();
        });
    private void OnSafetyWarning(object? sender, string message) =>
        // The toolbar is where the warning becomes visible.
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(sender, _session)) _toolbar?.ShowDeviceLost(message);
        });
    private void OnSessionStateChanged(object? sender, RecordingState state) =>
        Dispatcher.UIThread.Post(() =>
        {
            // Ignore events from a session that has since been stopped and
            // replaced. The sender is that session; only act on its own state.
            if (!ReferenceEquals(sender, _session)) return;
            // These run only for the current session, so a late event from a replaced session
            // cannot change the new one's paused display.
            var paused = state == RecordingState.Paused;
            _boundary?.SetPaused(paused);
            _toolbar?.SetPaused(paused);
        });

    // Brings the recording controls back. If that fails while starting,
    // the failure propagates; otherwise the recording is paused and stopped.
    public void ShowControls()
    {
        try
        {
            ShowControlsCore();
        }
        catch (Exception failure)
        {
            CrashLog.Write("Recording controls could not be restored", failure);
            if (_starting)
                throw;
            // Pausing first keeps the recording from going on without visible controls. The stop
            // is fire-and-forget and still raises Finished when it completes.
            _session?.Pause();
            _ = StopAsync();
        }
    }

    private void ShowControlsCore()
    {
        // Nothing to show before a session exists or once saving has begun.
        if (_session is null || _stopping) return;
        if (_toolbar is null)
        {
            // The level meters shown depend on whether the audio monitor has system audio and a
            // microphone; without a monitor both are off.
            var toolbar = new RecordingToolbarWindow(
                _audioMonitor?.HasSystemAudio ?? false,
                _audioMonitor?.HasMicrophone ?? false);
            _toolbar = toolbar;
            toolbar.Position = WindowPlacement.ToWindow(
                ToolbarPosition(_boundaryBounds, _on ?? _monitorFor?.Invoke(_boundaryBounds)), _on);
            _excludeFromCapture(toolbar);
            PinWindowOnOpened(toolbar);
            toolbar.PauseResumeRequested += (_, _) => TogglePause();
            toolbar.StopRequested += async (_, _) => await StopAsync();
            toolbar.DiscardRequested += async (_, _) => await DiscardAsync();
            // A closed toolbar that is no longer the current one is ignored. Otherwise, unless a
            // save is under way, the recording is paused and the controls are reopened on a later
            // dispatcher pass, after the close has finished.
            toolbar.Closed += (_, _) =>
            {
                if (!ReferenceEquals(_toolbar, toolbar)) return;
                _toolbar = null;
                if (_stopping) return;
                _session?.Pause();
                Dispatcher.UIThread.Post(ShowControls);
            };
            toolbar.Show();
            _excludeFromCapture(toolbar);
            // During a start this aborts it; later, ShowControls catches it, pauses and stops.
            if (_isControlExcluded is not null && !_isControlExcluded(toolbar))
                throw new InvalidOperationException("Recording controls could not be excluded from capture. Recording was not started.");
        }
        else if (!_toolbar.IsVisible)
        {
            _toolbar.Show();
        }
        ClampToolbar();
        _toolbar.SetPaused(_session.State == RecordingState.Paused);
        _toolbar.SetElapsed(_session.Elapsed);
        // The heartbeat is sent only when the toolbar is reported visible; a null probe counts as
        // visible.
        if (_isControlVisible?.Invoke(_toolbar) ?? true)
            _session.ControlHeartbeat();
    }
    // Keeps the toolbar wholly within the work area.
    internal static PixelPoint ClampToolbarPosition(
        PixelPoint position, PixelRect workArea, PixelSize size)
    {
        // Example: with a work area at X=0 and width 1920 and a toolbar 400 wide, X=1700 clamps to
        // 1520. A toolbar wider than the work area gets a range of zero and sits at workArea.X.
        var x = Math.Clamp(position.X, workArea.X,
            workArea.X + Math.Max(0, workArea.Width - size.Width));
        var y = Math.Clamp(position.Y, workArea.Y,
            workArea.Y + Math.Max(0, workArea.Height - size.Height));
        return new PixelPoint(x, y);
    }
    private void ClampToolbar()
    {
        if (_toolbar is null) return;
        var screens = _toolbar.Screens;
        var current = _toolbar.Position;
        // Prefers the screen under the toolbar, then the screen under the recording region's
        // centre, then the primary screen. With none of these, the toolbar is left where it is.
        var screen = screens.ScreenFromPoint(current)
                     ?? screens.ScreenFromPoint(WindowPlacement.ToWindow(_boundaryBounds.Center))
                     ?? screens.Primary;
        if (screen is null) return;
        // The toolbar's size is converted to its own screen's units.
        var scale = WindowPlacement.ScreenUnitsPerDip(_toolbar.RenderScaling);
        var workArea = screen.WorkingArea;
        // The work area is in screen units and Max sizes are in DIPs, so dividing by the scale
        // keeps the toolbar from outgrowing the work area.
        _toolbar.MaxWidth = workArea.Width / scale;
        _toolbar.MaxHeight = workArea.Height / scale;
        var size = ToolbarSizeOnScreen(_toolbar.Bounds.Size, _toolbar.RenderScaling);
        _toolbar.Position = ClampToolbarPosition(_toolbar.Position, workArea, size);
    }

    // The toolbar is measured in DIPs; its own screen's render scaling
    // says how many screen units a DIP is on that screen.
    internal static PixelSize ToolbarSizeOnScreen(Size dips, double renderScaling)
    {
        var scale = WindowPlacement.ScreenUnitsPerDip(renderScaling);
        return new PixelSize((int)Math.Ceiling(dips.Width * scale), (int)Math.Ceiling(dips.Height * scale));
    }

    // Webcam bubble start/clamp positions. Clamped to the recording
    // region so a region that shrank (or a saved position from another
    // monitor) never puts the bubble outside it.
    // The last saved bubble position wins: only when no position was
    // ever saved does it start against the bottom-right of the
    // recording region.
    private PixelPoint RestoredBubblePosition(PixelRect bounds, int sideLength)
    {
        var current = _settings?.Current;
        if (current is not null &&
            current.WebcamBubbleX is { } x &&
            current.WebcamBubbleY is { } y)
            return new PixelPoint(x, y);
        return new PixelPoint(bounds.X + bounds.Width - sideLength - 24,
            bounds.Y + bounds.Height - sideLength - 24);
    }

    /// <summary>
    /// Example: a region 150 wide with a 200 side gives maxX = bounds.X, so the bubble is pinned to
    /// the left edge rather than leaving the region on the right.
    /// </summary>
    internal static PixelPoint ClampBubblePosition(PixelRect bounds, PixelPoint position, int sideLength = 200)
    {
        var maxX = bounds.X + Math.Max(0, bounds.Width - sideLength);
        var maxY = bounds.Y + Math.Max(0, bounds.Height - sideLength);
        return new PixelPoint(Math.Clamp(position.X, bounds.X, maxX), Math.Clamp(position.Y, bounds.Y, maxY));
    }

    internal WebcamBubbleWindow? WebcamBubble => _webcamBubble;

    /// <summary>
    /// The position is stored through WindowPlacement.FromWindow, the inverse of the ToWindow used
    /// when the bubble is placed. Nothing happens without a bubble or a settings store.
    /// </summary>
    internal void RememberBubblePosition()
    {
        if (_webcamBubble is null || _settings is null) return;
        var position = WindowPlacement.FromWindow(_webcamBubble.Position);
        _settings.Update(current => current with
        {
            WebcamBubbleX = position.X,
            WebcamBubbleY = position.Y
        });
    }
    /// <summary>
    /// Only Recording and Paused toggle; any other state leaves the session and the display as they
    /// are.
    /// </summary>
    public void TogglePause()
    {
        if (_session is null) return;
        switch (_session.State)
        {
            case RecordingState.Recording:
                _session.Pause();
                break;
            case RecordingState.Paused:
                _session.Resume();
                break;
            default:
                return;
        }
        var paused = _session.State == RecordingState.Paused;
        _boundary?.SetPaused(paused);
        _toolbar?.SetPaused(paused);
    }
    // Last-resort finalisation from the shutdown handler, which cannot
    // await. Blocks until the container is finalised, up to a bound.
    public void StopForShutdown()
    {
        _countdownCancellation?.Cancel();
        var session = _session;
        if (session is null) return;
        try
        {
            // Off the dispatcher thread, so the wait cannot block the
            // work it waits for.
            Task.Run(() =>
            {
                _stopFrameLoop?.Invoke();
                session.Stop();
                // A shutdown that interrupts DiscardAsync still deletes the file and its recovery
                // files.
                if (_discardRequested && session.OutputPath is { } path) DeleteRecording(path);
            }).WaitAsync(TimeSpan.FromSeconds(32)).GetAwaiter().GetResult();
        }
        finally
        {
            session.Dispose();
        }
    }
    /// <summary>
    /// Cancels any countdown first. With no session it returns null. A call made during a save
    /// awaits that save's result, and only the first caller raises Finished.
    /// </summary>
    public async Task<VideoSinkResult?> StopAsync()
    {
        _countdownCancellation?.Cancel();
        if (_session is null) return null;
        if (_stopping)
        {
            return _stopTask is null ? null : await _stopTask;
        }
        var result = await (_stopTask = StopInternalAsync());
        if (result is null) return null;
        Finished?.Invoke(this, result);
        return result;
    }

    private Action? _stopFrameLoop;
    private RecordingBoundaryWindow? _boundary;
    private RecordingToolbarWindow? _toolbar;
    private DispatcherTimer? _elapsedTimer;
    private DispatcherTimer? _meterTimer;
    private RecordingAudioMonitor? _audioMonitor;
    private PixelRect _boundaryBounds;
    private IWebcamSource? _webcam;
    private WebcamBubbleWindow? _webcamBubble;
    private DispatcherTimer? _bubblePositionSettled;
    private MonitorInfo? _on;
    private EventHandler<string>? _audioLostHandler;
    /// <summary>
    /// The bubble, boundary and timers go away on the calling thread. The frame loop and then the
    /// session are stopped on the thread pool so the UI stays responsive. A frame-loop failure does
    /// not block finalisation and is only added to the message. The finally block always
    /// unsubscribes, closes the toolbar and clears the state.
    /// </summary>
    private async Task<VideoSinkResult?> StopInternalAsync()
    {
        if (_session is null) return null;
        // A re-entrant call returns null; callers get the real result through _stopTask.
        if (_stopping) return null;
        _stopping = true;
        var session = _session;
        // The toolbar stays open as a status display until the finally block closes it.
        _toolbar?.ShowDeviceLost("Saving recording...");
        // The toolbar takes no more input while the recording is saved.
        if (_toolbar is not null) _toolbar.IsEnabled = false;
        _elapsedTimer?.Stop();
        _elapsedTimer = null;
        _meterTimer?.Stop();
        _meterTimer = null;
        if (_audioMonitor is not null && _audioLostHandler is not null)
            _audioMonitor.DeviceLost -= _audioLostHandler;
        _audioMonitor = null;
        _audioLostHandler = null;
        _bubblePositionSettled?.Stop();
        _bubblePositionSettled = null;
        _webcam = null;
        CloseWindow(_webcamBubble);
        _webcamBubble = null;
        var boundary = _boundary;
        _boundary = null;
        CloseWindow(boundary);
        try
        {
            var result = await Task.Run(() =>
            {
                Exception? frameLoopFailure = null;
                try { _stopFrameLoop?.Invoke(); }
                catch (Exception failure) { frameLoopFailure = failure; }
                finally { _stopFrameLoop = null; }
                try
                {
                    var finished = session.Stop();
                    // Example message: "Recording stopped with a cleanup error: " followed by the
                    // frame loop's exception message, while the finished result's other values are
                    // kept.
                    return frameLoopFailure is null
                        ? finished
                        : finished with
                        {
                            Message = $"Recording stopped with a cleanup error: {frameLoopFailure.Message}"
                        };
                }
                finally
                {
                    session.Dispose();
                }
            });
            return result;
        }
        catch (Exception failure)
        {
            // Finalisation failed outright: report it as a failed save
            // that still carries the output path.
            CrashLog.Write("Recording cleanup failed", failure);
            // The output path is kept, so DiscardAsync can still delete a partly written file.
            return VideoSinkResult.Fail(
                $"Recording could not be saved: {failure.Message}") with
            { OutputPath = session.OutputPath };
        }
        finally
        {
            session.StateChanged -= OnSessionStateChanged;
            session.AutoStopRequested -= OnAutoStopRequested;
            session.SafetyWarning -= OnSafetyWarning;
            var closedBoundary = _boundary;
            var closedToolbar = _toolbar;
            _boundary = null;
            // _toolbar is cleared before Close, so the toolbar's Closed handler finds a stale
            // window and does not reopen the controls.
            _toolbar = null;
            CloseWindow(closedBoundary);
            CloseWindow(closedToolbar);
            _session = null;
            _stopping = false;
            InUse.Release(this);
        }
    }
    /// <summary>
    /// Failures are logged and swallowed so one window cannot stop the remaining teardown.
    /// </summary>
    private static void CloseWindow(Window? window)
    {
        try { window?.Close(); }
        catch (Exception failure) { CrashLog.Write("Recording window cleanup failed", failure); }
    }
    /// <summary>
    /// Returns the deleted path, or null when nothing was running, a save was already under way,
    /// nothing was saved, or the delete failed.
    /// </summary>
    public async Task<string?> DiscardAsync()
    {
        if (_session is null || _stopping) return null;
        _discardRequested = true;
        var path = (await (_stopTask = StopInternalAsync()))?.OutputPath;
        // A null or empty path counts as nothing saved, and no deletion is attempted.
        if (path is { Length: > 0 })
        {
            try
            {
                DeleteRecording(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                CrashLog.Write($"Could not delete the discarded recording \"{CrashLog.RedactPath(path)}\"", ex, path);
                Discarded?.Invoke(this, DiscardOutcome.DeleteFailed);
                return null;
            }
        }
        Discarded?.Invoke(this, path is { Length: > 0 }
            ? DiscardOutcome.Deleted
            : DiscardOutcome.NothingSaved);
        return path;
    }
    /// <summary>
    /// Recovery files for the path are removed even when the video file no longer exists.
    /// </summary>
    private static void DeleteRecording(string path)
    {
        if (File.Exists(path)) File.Delete(path);
        RecordingRecoveryFiles.Delete(path);
    }

    // 56 DIPs above the boundary, expressed in its own monitor's screen
    // units; when there is no room above, near the bottom of the region.
    internal static PixelPoint ToolbarPosition(PixelRect bounds, MonitorInfo? monitor = null)
    {
        var density = monitor is { ScaleFactor: > 0 } m ? m.ScaleFactor : 1;
        var top = monitor?.WorkArea.Y ?? 0;
        var gap = (int)Math.Round(56 * density);
        if (bounds.Y - top >= gap)
        {
            return new PixelPoint(bounds.X, bounds.Y - gap);
        }

        var margin = (int)Math.Round(96 * density);
        var toolbarWidth = (int)Math.Round(320 * density);
        var x = bounds.X + Math.Max(0, (bounds.Width - toolbarWidth) / 2);
        var y = bounds.Y + Math.Max(0, bounds.Height - margin);
        return new PixelPoint(x, Math.Max(y, top));
    }
    /// <summary>
    /// Pinning runs each time the window opens. Exceptions from it are dropped, so a failed pin
    /// never stops the recording windows.
    /// </summary>
    private void PinWindowOnOpened(Window window)
    {
        if (_pinToAllVirtualDesktops is null) return;
        window.Opened += (_, _) =>
        {
            try { _pinToAllVirtualDesktops(window); }
            catch (Exception) { }
        };
    }
    internal void KeepToolbarOnTopForTest() => KeepToolbarOnTop();
    internal Window? ToolbarForTest => _toolbar;
    internal Window? BoundaryForTest => _boundary;
    /// <summary>
    /// Runs once a second from the elapsed timer. It reopens missing controls, keeps the toolbar
    /// inside its screen, and re-asserts Topmost when the platform probe does not confirm it.
    /// </summary>
    private void KeepToolbarOnTop()
    {
        try
        {
            if (_toolbar is null)
            {
                ShowControls();
                return;
            }

            ClampToolbar();
            // A toolbar reported invisible is closed and reopened here, with the recording paused.
            // The Closed handler's posted ShowControls then finds this new toolbar and only keeps
            // it visible.
            if (_isControlVisible?.Invoke(_toolbar) == false)
            {
                _session?.Pause();
                _toolbar.Close();
                ShowControls();
                _toolbar?.ShowDeviceLost("Paused while recording controls moved to this desktop. Press Resume when ready.");
            }
            if (_toolbar is null) return;
            if (!_toolbar.IsVisible)
            {
                ShowControls();
            }
            // Read the actual placement first and only toggle Topmost
            // when the platform says the toolbar has lost it.
            if (_isWindowTopmost?.Invoke(_toolbar!) == true) return;
            // If Topmost is already set but the probe reports otherwise, the flag is toggled off
            // and on again.
            if (!_toolbar!.Topmost)
            {
                _toolbar.Topmost = true;
            }
            else
            {
                // Bouncing the flag pushes us back above any window that
                // was raised while we weren't looking.
                _toolbar.Topmost = false;
                _toolbar.Topmost = true;
            }
        }
        catch (Exception failure)
        {
            // A failed check pauses the recording and stops it rather than recording without
            // reachable controls.
            CrashLog.Write("Recording control visibility check failed", failure);
            _session?.Pause();
            _ = StopAsync();
        }
    }
    /// <summary>
    /// Called each second after KeepToolbarOnTop. With no toolbar or no session it does nothing.
    /// </summary>
    private void Tick()
    {
        if (_toolbar is null || _session is null) return;
        _toolbar.SetElapsed(_session.Elapsed);
        // The heartbeat counts only while the controls are visible.
        if (_isControlVisible?.Invoke(_toolbar) ?? true)
            _session.ControlHeartbeat();
    }
}
