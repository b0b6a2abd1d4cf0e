using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Zenrenor.App.Services;
using Zenrenor.Capture;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using SkiaSharp;

namespace Zenrenor.App.Views;

public sealed partial class OverlayWindow : Window
{
    private readonly SelectionOverlay _surface;
    private readonly TaskCompletionSource<PhysicalRect?> _outcome = new();
    private readonly PhysicalRect _desktop;
    // The display this window belongs to, or null when it is not known.
    private readonly MonitorInfo? _display;
    // The scroll edge chosen together with the region; null when none was
    // chosen.
    private ScrollEdge? _chosenEdge;

    /// <summary>
    /// For the harness only: invoked shortly after the window has closed,
    /// with the compositor the window was rendered by.
    /// </summary>
    public static Action<Compositor>? AfterCloseRenderer { get; set; }

    /// <summary>
    /// For the harness only: invoked once the window has opened and restored
    /// its full size.
    /// </summary>
    public static Action<Window>? AfterOpened { get; set; }

    /// <summary>
    /// For the harness only: invoked at the end of construction, before the
    /// window is shown. Null in normal use.
    /// </summary>
    public static Action<Window>? BeforeShown { get; set; }

    // Taking focus back after a deactivation is budgeted, both per selection
    // and per second, so a focus loop cannot keep running.
    internal static readonly TimeSpan ReactivationWindow = TimeSpan.FromSeconds(1);
    internal const int  MaxReactivationsPerSelection    = 6;
    internal const int MaxReactivationsPerWindow     = 3;
    internal const int MaxSizeCorrections            = 3;
    private readonly Queue<DateTime> _reactivations = new();
    private int _sizeCorrections;
    internal int Reactivations { get; private set; }
    internal Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// The coordinator that drives this window when it is one of several
    /// windows across the displays, or null when it is a lone overlay.
    /// </summary>
    internal OverlayCoordinator? Coordinator { get; }

    internal Task<PhysicalRect?> Outcome => _outcome.Task;

    /// <summary>The drawing surface, for tests and harness probes.</summary>
    internal SelectionOverlay Surface => _surface;

    // Whether the selection has ended, for this window or its coordinator.
    private bool Finished => Coordinator?.Outcome.IsCompleted ?? _outcome.Task.IsCompleted;

    /// <summary>
    /// Activates the window and focuses the drawing surface. A no-op once the
    /// selection is over or the window is not visible.
    /// </summary>
    internal void TakeFocus()
    {
        if (Finished || !IsVisible) return;
        Activate();
        _surface.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    /// <summary>
    /// Takes focus back after a deactivation, within the per-selection and
    /// per-second budgets. The activation itself is posted to the dispatcher.
    /// </summary>
    internal void TryReactivate()
    {
        if (Finished || !IsVisible) return;

        if (Reactivations >= MaxReactivationsPerSelection) return;

        var now = Now();
        // Entries older than ReactivationWindow are dropped first, so at most
        // MaxReactivationsPerWindow reactivations fall within any one second, while Reactivations
        // caps the whole selection at MaxReactivationsPerSelection.
        while (_reactivations.Count > 0 && now - _reactivations.Peek() >= ReactivationWindow)
            _reactivations.Dequeue();
        // A refused attempt is not queued and does not count against the per-selection budget.
        if (_reactivations.Count >= MaxReactivationsPerWindow) return;
        _reactivations.Enqueue(now);
        Reactivations++;
        Dispatcher.UIThread.Post(() =>
        {
            // The state is checked again inside the posted callback, because the selection may
            // finish or the window may hide between posting and running.
            if (Finished || !IsVisible) return;
            Activate();
            _surface.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        });
    }

    internal OverlayWindow(Bitmap backdrop, PhysicalRect desktop,
                           Func<int, int, PhysicalRect?>? windowProbe,
                           IWindowEnumerator? windowEnumerator = null,
                           OverlayCoordinator? coordinator = null,
                           MonitorInfo? display = null)
    {
        _desktop = desktop;
        _display = display;
        Coordinator = coordinator;
        SystemDecorations = SystemDecorations.None;
        Topmost        = true;
        ShowInTaskbar  = false;
        CanResize      = false;
        Background = null;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = WindowPlacement.ToWindow(new PixelPoint(desktop.X, desktop.Y), display);
        var targets = windowEnumerator is null ? null : new SnapTargets(windowEnumerator);
        _surface = new SelectionOverlay(backdrop, desktop, RenderScaling)
        {
            WindowProbe = windowProbe,
            TargetProbe = targets is null ? null : (x, y) => targets.At(x, y)
                    .Select(t => (t.VisibleBounds.IsEmpty ? t.Bounds : t.VisibleBounds, SnapTargets.Describe(t)))
                    .ToList(),
        };

        if (coordinator is not null)
        {
            // The coordinator decides the outcome for all of its windows.
            coordinator.Add(this);
        }
        else
        {
            // A lone window settles its own outcome; TrySetResult keeps the first result, so a
            // later event after closing changes nothing.
            _surface.Selected  += (_, region) => { _outcome.TrySetResult(region); Close(); };
            _surface.Cancelled += (_, _)      => { _outcome.TrySetResult(null); Close(); };
            // The edge is stored before the outcome is set, because the awaiting caller reads
            // _chosenEdge as soon as the task completes.
            _surface.EdgeChosen += (_, chosen) => { _chosenEdge = chosen.Edge; _outcome.TrySetResult(chosen.Region); Close(); };
        }
        Content = _surface;
        ApplyScaling();
        ScalingChanged += (_, _) => ApplyScaling();

        // Captured as soon as the window has opened, so AfterCloseRenderer
        // can be handed the compositor once the window has closed.
        Compositor? compositor = null;
        // The compositor is only reachable once the window has a visual, so it is read on Opened,
        // not in the constructor.
        Opened += (_, _) =>
        {
            compositor = ElementComposition.GetElementVisual(this)?.Compositor;
            RestoreFullSize();
            // A failing harness hook is swallowed so it cannot break opening the overlay.
            try { AfterOpened?.Invoke(this); } catch (Exception) { }
        };
        Resized += (_, _) => RestoreFullSize();
        Closed += (_, _) =>
        {
            // A lone window closed without a selection or cancel settles as a cancel.
            if (coordinator is null) _outcome.TrySetResult(null);
            if (compositor is { } c && AfterCloseRenderer is { } after)
                DispatcherTimer.RunOnce(() => after(c), TimeSpan.FromMilliseconds(300));
        };

        // Both key edges update the aspect lock, so releasing a modifier unlocks it as well as
        // pressing one locks it.
        KeyDown += (_, e) => _surface.SetAspectLock(e.KeyModifiers);
        KeyUp += (_, e) => _surface.SetAspectLock(e.KeyModifiers);
        Deactivated += (_, _) => OnDeactivated();
        try { BeforeShown?.Invoke(this); } catch (Exception) { }
    }

    /// <summary>
    /// The Deactivated response: a lone window reasserts itself under the
    /// refocus budget; with a coordinator the event is passed on to it.
    /// </summary>
    internal void OnDeactivated()
    {
        // With a coordinator, refocusing is left to it, so several windows do not all fight for
        // focus at once.
        if (Coordinator is { } hub) hub.WindowDeactivated(this);
        else TryReactivate();
    }

    private void ApplyScaling()
    {
        // The scaling is sanitised first, so a bad RenderScaling value cannot size the window
        // wrongly.
        var scale = OverlayScaling.Sanitise(RenderScaling);
        var size = OverlayScaling.LogicalSize(_desktop, scale);
        Width = size.Width;
        Height = size.Height;
        _surface.Scale = scale;
    }

    /// <summary>
    /// Shows the overlay over the selection area and waits for the user to
    /// select a region or cancel. With several display surfaces every display
    /// gets its own window.
    /// </summary>
    public static async Task<RegionSelection> SelectRegionAsync(
        CaptureSession session,
        CaptureOptions options,
        bool keepSnapshot = false)
    {
        // More than one surface takes the coordinated path; one or none goes on to the
        // single-window path below.
        if (session.SelectionSurfaceBounds() is { Count: > 1 } surfaces)
            return await SelectRegionAcrossDisplaysAsync(session, surfaces, options, keepSnapshot);

        var area = session.SelectionBounds();
        var areaId = DisplayLookup.IdOfSurface(session.Topology, area);
        var windows = session.WindowsForOverlay();
        var desktopShot = keepSnapshot
            ? session.GrabSelectionArea(area, options)
            : session.GrabSelectionArea(area);
        FrozenDesktop? handedBack = null;
        try
        {
            if (!desktopShot.Success)
                return new RegionSelection(null,
                    desktopShot.Message ?? "The screen could not be read, so there is nothing to select from.");

            var backdrop = ToAvalonia(desktopShot.Bitmap);
            var window = new OverlayWindow(backdrop, area, (x, y) => windows.WindowAt(x, y)?.VisibleBounds,
                windows, display: session.DisplayOfSurface(area));
            if (!keepSnapshot)
                window._surface.SelectionStarted += (_, origin) => session.PrepareRegion(origin, options);
            window.Show();
            window.Activate();
            window._surface.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            ShownForTesting?.Invoke(window);
            InUse.Hold(window, "a capture is being selected on screen");
            RegionSelection selection;
            try
            {
                var region = await window._outcome.Task;
                // When a snapshot is kept, an empty or cancelled region returns without one, and
                // the grab is disposed in the outer finally.
                if (keepSnapshot)
                {
                    if (region is not { IsEmpty: false })
                        return new RegionSelection(region, null);
                    selection = new RegionSelection(region, null)
                    {
                        Snapshot = new FrozenDesktop(desktopShot, area) { MonitorId = areaId },
                        MonitorId = areaId,
                    };
                }
                else
                {
                    if (region is not { IsEmpty: false })
                        session.DiscardPrepared();
                    return new RegionSelection(region, null) { MonitorId = areaId };
                }
            }
            finally
            {
                InUse.Release(window);
                // The backdrop is a copy of the grab, so disposing it here leaves the grab intact
                // for the snapshot.
                backdrop.Dispose();
            }
            // The grab now belongs to the snapshot handed to the caller.
            handedBack = selection.Snapshot;
            return selection;
        }
        finally
        {
            // The grab is disposed here unless it was handed back inside the snapshot; every early
            // return, including an empty or cancelled region, lands here with handedBack still
            // null.
            if (handedBack is null) desktopShot.Dispose();
        }
    }

    /// <summary>
    /// A display set that changes while a selection is up fails the
    /// selection rather than continuing across a stale geometry.
    /// </summary>
    private const string TopologyChangedMessage =
        "A display was connected or disconnected while you were selecting, so nothing was captured. Try again.";

    internal static Action<OverlayWindow>? ShownForTesting { get; set; }
    internal static Action<OverlayCoordinator>? CoordinatorShownForTesting { get; set; }

    /// <summary>
    /// The region selection across several display surfaces: every surface is
    /// grabbed before any window is shown, and the grab of the surface the
    /// region was selected on becomes the snapshot when one is kept.
    /// </summary>
    private static async Task<RegionSelection> SelectRegionAcrossDisplaysAsync(
        CaptureSession session,
        IReadOnlyList<PhysicalRect> surfaces,
        CaptureOptions options,
        bool keepSnapshot)
    {
        void Configure(OverlayWindow window)
        {
            if (!keepSnapshot) window._surface.SelectionStarted += (_, origin) =>
                session.PrepareRegion(origin, options);
        }

        var grabs = new CaptureResult[surfaces.Count];
        var windows = session.WindowsForOverlay();
        try
        {
            // Every surface is grabbed before any window is shown, so no overlay appears in
            // another surface's picture; the first failure returns at once and the finally
            // disposes whatever was grabbed.
            for (var i = 0; i < surfaces.Count; i++)
            {
                grabs[i] = keepSnapshot
                    ? session.GrabSelectionArea(surfaces[i], options)
                    : session.GrabSelectionArea(surfaces[i]);
                if (!grabs[i].Success)
                    return new RegionSelection(
                        null,
                        grabs[i].Message ?? "The screen could not be read, so there is nothing to select from.");
            }

            var outcome = await RunAcrossDisplaysAsync(session, surfaces, grabs, windows, Configure);
            if (outcome.Failure is not null)
            {
                if (!keepSnapshot) session.DiscardPrepared();
                return new RegionSelection(null, outcome.Failure);
            }
            // Cancelling yields a null or empty region, and any region prepared while dragging is
            // then thrown away.
            if (outcome.Region is not { IsEmpty: false } committed)
            {
                if (!keepSnapshot) session.DiscardPrepared();
                return new RegionSelection(outcome.Region, null);
            }
            var display = DisplayLookup.IdOfSurface(session.Topology, surfaces[outcome.Surface]);
            if (!keepSnapshot)
                return new RegionSelection(committed, null) { MonitorId = display };

            var snapshot = new FrozenDesktop(grabs[outcome.Surface], surfaces[outcome.Surface])
                { MonitorId = display };
            var selection = new RegionSelection(committed, null) { Snapshot = snapshot, MonitorId = display };
            // Ownership passes to the caller exactly as in the lone path.
            grabs[outcome.Surface] = null!;
            return selection;
        }
        finally
        {
            foreach (var grab in grabs) grab?.Dispose();
        }
    }

    /// <summary>
    /// Opens one coordinated window per surface, shows them all, and waits
    /// for the coordinator's outcome. The windows are closed and their
    /// backdrops disposed however the selection ends.
    /// </summary>
    private static async Task<CoordinatedOutcome> RunAcrossDisplaysAsync(
        CaptureSession session,
        IReadOnlyList<PhysicalRect> surfaces,
        IReadOnlyList<CaptureResult> grabs,
        IWindowEnumerator windows,
        Action<OverlayWindow>? configure)
    {
        var coordinator = new OverlayCoordinator();
        var backdrops = new List<Bitmap>(surfaces.Count);
        // Topology changes may be raised off the UI thread, so the failure is posted to the
        // dispatcher before the coordinator is touched.
        void TopologyChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
        {
            coordinator.Fail(TopologyChangedMessage);
        });
        session.Topology.Changed += TopologyChanged;
        try
        {
            for (var i = 0; i < surfaces.Count; i++)
            {
                var backdrop = ToAvalonia(grabs[i].Bitmap);
                backdrops.Add(backdrop);
                var window = new OverlayWindow(backdrop, surfaces[i],
                    (x, y) => windows.WindowAt(x, y)?.VisibleBounds, windows,
                    coordinator, session.DisplayOfSurface(surfaces[i]));
                configure?.Invoke(window);
            }

            foreach (var window in coordinator.Windows) window.Show();
            // The pointer starts on the surface of the active monitor, or on
            // the first surface when none of them matches.
            var active = session.ActiveMonitor()?.Bounds;
            var primary = 0;
            for (var i = 0; i < surfaces.Count; i++)
                if (active is { } a && surfaces[i] == a) primary = i;
            coordinator.PointerOn(primary, false);
            CoordinatorShownForTesting?.Invoke(coordinator);

            // One holder for the whole cross-display selection.
            Zenrenor.App.Services.InUse.Hold(coordinator, "a capture is being selected on screen");
            try
            {
                return await coordinator.Outcome;
            }
            finally
            {
                Zenrenor.App.Services.InUse.Release(coordinator);
            }
        }
        finally
        {
            // The handler is removed before the windows close, so a late display change cannot
            // fail a finished coordinator.
            session.Topology.Changed -= TopologyChanged;
            coordinator.CloseAll();
            // The backdrops are disposed only after every window is closed, so no open window
            // still draws from a disposed bitmap.
            foreach (var backdrop in backdrops) backdrop.Dispose();
        }
    }

    public static async Task<ScrollDirectionSelection> SelectScrollDirectionAsync(
        CaptureSession session,
        Func<PhysicalRect, ScrollEdges> probe,
        bool showFirstUseHint = false)
    {
        ArgumentNullException.ThrowIfNull(probe);

        if (session.SelectionSurfaceBounds() is { Count: > 1 } surfaces)
            return await SelectScrollDirectionAcrossDisplaysAsync(session, surfaces, probe, showFirstUseHint);

        var area = session.SelectionBounds();
        var windows = session.WindowsForOverlay();
        using var desktopShot = session.GrabSelectionArea(area);
        if (!desktopShot.Success)
            return new ScrollDirectionSelection(null, null,
                desktopShot.Message ?? "The screen could not be read, so there is nothing to select from.");

        var backdrop = ToAvalonia(desktopShot.Bitmap);
        try
        {
            var window = new OverlayWindow(backdrop, area, (x, y) => windows.WindowAt(x, y)?.VisibleBounds,
                windows, display: session.DisplayOfSurface(area));
            window._surface.ScrollEdgeProbe = probe;
            window._surface.ShowFirstUseHint = showFirstUseHint;
            window.Show();
            window.Activate();
            window._surface.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            var region = await window._outcome.Task;
            // A plain selection or a cancel leaves _chosenEdge null, and then no region is
            // reported either, only an edge choice yields a result.
            return window._chosenEdge is { } edge
                ? new ScrollDirectionSelection(region, edge)
                : new ScrollDirectionSelection(null, null);
        }
        finally { backdrop.Dispose(); }
    }

    /// <summary>
    /// The scroll-direction selection across several display surfaces: every
    /// window gets the same edge probe, and the coordinator's outcome carries
    /// the region and the chosen edge.
    /// </summary>
    private static async Task<ScrollDirectionSelection> SelectScrollDirectionAcrossDisplaysAsync(
        CaptureSession session,
        IReadOnlyList<PhysicalRect> surfaces,
        Func<PhysicalRect, ScrollEdges> probe,
        bool showFirstUseHint)
    {
        var configure = (OverlayWindow window) =>
        {
            window._surface.ScrollEdgeProbe = probe;
            window._surface.ShowFirstUseHint = showFirstUseHint;
        };
        var grabs = new CaptureResult[surfaces.Count];
        var windows = session.WindowsForOverlay();
        try
        {
            for (var i = 0; i < surfaces.Count; i++)
            {
                grabs[i] = session.GrabSelectionArea(surfaces[i]);
                if (!grabs[i].Success)
                    return new ScrollDirectionSelection(null, null,
                        grabs[i].Message ?? "The screen could not be read, so there is nothing to select from.");
            }

            var outcome = await RunAcrossDisplaysAsync(session, surfaces, grabs, windows, configure);
            if (outcome.Failure is { } failure)
                return new ScrollDirectionSelection(null, null, failure);
            // Both a region and an edge are needed; a cancel returns an empty result with no
            // failure message.
            if (outcome is not { Region: { } region, Edge: { } edge })
                return new ScrollDirectionSelection(null, null);
            return new ScrollDirectionSelection(region, edge);
        }
        finally
        {
            foreach (var grab in grabs) grab?.Dispose();
        }
    }

    /// <summary>
    /// Times one open of the region overlay, step by step: grab, conversion,
    /// construction, show and the first background-priority dispatch.
    /// </summary>
    public static async Task<OverlayTiming> TimeOneOpenAsync(CaptureSession session)
    {
        // Harness-only and environment-gated: off in normal runs.
        var synthetic = Environment.GetEnvironmentVariable("ZENRENOR_HARNESS_SYNTHETIC_BACKDROP");
        if (synthetic is "full" or "tiny" or "small-window")
            return await TimeOneSyntheticOpenAsync(session, synthetic);

        var clock = Stopwatch.StartNew();
        var area = session.SelectionBounds();
        var windows = session.WindowsForOverlay();
        using var desktopShot = session.GrabSelectionArea(area);
        var grab = clock.Elapsed.TotalMilliseconds;
        if (!desktopShot.Success)
            throw new InvalidOperationException(desktopShot.Message ?? "The screen could not be read.");

        clock.Restart();
        var backdrop = ToAvalonia(desktopShot.Bitmap);
        var convert = clock.Elapsed.TotalMilliseconds;

        clock.Restart();
        var window = new OverlayWindow(backdrop, area, (x, y) => windows.WindowAt(x, y)?.VisibleBounds, windows,
            display: session.DisplayOfSurface(area));
        var construct = clock.Elapsed.TotalMilliseconds;

        clock.Restart();
        window.Show();
        window.Activate();
        // Focus too, so the timed open pays the same focus step a real
        // selection pays.
        window._surface.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        var show = clock.Elapsed.TotalMilliseconds;

        clock.Restart();
        // Pre-render ordering only.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        var render = clock.Elapsed.TotalMilliseconds;

        // The outcome is settled before closing, so the timed window ends like a cancel.
        window._outcome.TrySetResult(null);
        window.Close();
        backdrop.Dispose();
        return new(grab, convert, construct, show, render, desktopShot.Bitmap.Width, desktopShot.Bitmap.Height);
    }

    // The same show path as the real overlay, minus the grab: the backdrop is
    // a solid bitmap, desktop-sized in the "full" mode and 16x16 otherwise.
    private static async Task<OverlayTiming> TimeOneSyntheticOpenAsync(CaptureSession session, string mode)
    {
        var full = mode == "full";
        var desktop = mode == "small-window"
            ? new PhysicalRect(100, 100, 200, 200) : session.Topology.VirtualDesktop;
        // Only the "full" mode allocates a desktop-sized bitmap; the others use 16x16, so their
        // timings leave out the cost of a large conversion.
        using var source = new SKBitmap(full ? desktop.Width : 16, full ? desktop.Height : 16);
        source.Erase(new SKColor(48, 96, 144));
        var clock = Stopwatch.StartNew();
        var backdrop = ToAvalonia(source);
        var convert = clock.Elapsed.TotalMilliseconds;

        clock.Restart();
        var window = new OverlayWindow(backdrop, desktop, null);
        var construct = clock.Elapsed.TotalMilliseconds;

        clock.Restart();
        window.Show();
        window.Activate();
        window._surface.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        var show = clock.Elapsed.TotalMilliseconds;

        clock.Restart();
        // Pre-render ordering only.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        var render = clock.Elapsed.TotalMilliseconds;

        window._outcome.TrySetResult(null);
        window.Close();
        backdrop.Dispose();
        return new(0, convert, construct, show, render, source.Width, source.Height);
    }

    /// <summary>
    /// Copies the grab into an Avalonia bitmap row by row, straight into the
    /// locked framebuffer, without an encode/decode round trip.
    /// </summary>
    private static unsafe Bitmap ToAvalonia(SKBitmap source)
    {
        // The destination format matches the four-byte pixels copied below, and 96 DPI gives one
        // logical unit per pixel before scaling is applied.
        var pixels = new WriteableBitmap(new PixelSize(source.Width, source.Height),
                                         new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var locked = pixels.Lock();
        var span = source.GetPixelSpan();
        var rowBytes = source.Width * 4;
        var destination = (byte*)locked.Address;
        for (var y = 0; y < source.Height; y++)
        {
            // Source rows may be padded, so each row starts at y * source.RowBytes, but only Width
            // * 4 bytes are copied, and each lands at the destination's own stride; with a
            // 1366-pixel row that is 5464 bytes whatever either stride is.
            var row = span.Slice(y * source.RowBytes, rowBytes);
            row.CopyTo(new Span<byte>(destination + y * locked.RowBytes, rowBytes));
        }
        return pixels;
    }
}
