using System.Diagnostics;
using Zenrenor.Capture;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Presets;
using SkiaSharp;

namespace Zenrenor.App.Services;

/// <summary>
/// Glues Capture.Abstractions, Core routing and a preset together.
///
/// Everything above (hotkeys, widget, tray, editor) goes through it, which keeps the
/// capture API one API no matter where the request came from.
/// </summary>
public sealed class CaptureSession
{
    /// <summary>
    /// All four collaborators are fixed at construction; the session never swaps them.
    /// </summary>
    private readonly ICaptureBackend _backend;
    private readonly IWindowEnumerator _windows;
    private readonly IDisplayTopology _topology;
    private readonly CaptureRouter _router;

    public CaptureSession(
        ICaptureBackend backend,
        IWindowEnumerator windows,
        IDisplayTopology topology,
        CaptureRouter router)
    {
        _backend = backend;
        _windows = windows;
        _topology = topology;
        _router = router;
    }

    public IDisplayTopology Topology => _topology;
    public IWindowEnumerator Windows => _windows;
    public ICaptureBackend Backend => _backend;

    /// <summary>The region of the desktop most recently captured, for "repeat last region".</summary>
    public PhysicalRect? LastRegion { get; private set; }

    /// <summary>
    /// Adjusts the options every preset produces before a capture, or null to use
    /// them as the preset gives them.
    /// </summary>
    public Func<CaptureOptions, CaptureOptions>? Preferences { get; set; }

    /// <summary>
    /// Every capture path goes through here, so Preferences applies equally to regions, windows and
    /// full screens.
    /// </summary>
    private CaptureOptions Options(CapturePreset preset)
    {
        var options = preset.ToOptions();
        return Preferences is not null ? Preferences(options) : options;
    }

    /// <summary>Fires after every capture, success or failure.</summary>
    public event EventHandler<CaptureCompletedEventArgs>? Completed;

    /// <summary>
    /// Supplies the overlay's current selection on demand. Set once by the composition root,
    /// which owns the overlay. Null until then, and on startup before it exists.
    /// </summary>
    public Func<PhysicalRect?>? SelectionArea { get; set; }

    /// <summary>
    /// One rectangle per overlay surface, in the order the overlay composes them.
    ///
    /// Null (or empty) where there is no overlay: a preset capture, a repeat, a capture
    /// from the shell — everything that is not the overlay.
    /// </summary>
    public Func<IReadOnlyList<PhysicalRect>?>? SelectionSurfaces { get; set; }

    /// <summary>
    /// Whether the overlay deals from a copy of the window list taken when it opens,
    /// rather than from the live list.
    /// </summary>
    public bool FreezeWindowsWithGrab { get; set; }

    /// <summary>
    /// The discovery list the overlay should deal from: the live list when nothing
    /// freezes it, a frozen copy otherwise.
    /// </summary>
    public IWindowEnumerator WindowsForOverlay()
    {
        if (!FreezeWindowsWithGrab) return _windows;

        // A new copy on every call, so each opening of the overlay freezes the list as it is then.
        return new FrozenWindowList(_windows);
    }

    /// <summary>
    /// One rectangle per overlay surface.
    ///
    /// Falls back to one rectangle wherever the overlay said nothing (or reported an empty
    /// surface), which is how capture is asked for from everywhere except the overlay.
    /// Returned as a list so the fallback has the same shape as the overlay's answer.
    /// </summary>
    public IReadOnlyList<PhysicalRect> SelectionSurfaceBounds()
    {
        var reported = SelectionSurfaces?.Invoke();
        // One empty surface discards the whole report, so a partly bad answer never mixes with
        // good surfaces.
        if (reported is null || reported.Count == 0 || reported.Any(s => s.IsEmpty))
            return new[] { SelectionBounds() };

        return reported;
    }

    /// <summary>
    /// The region to capture and crop by: the overlay's current selection if there
    /// is one, otherwise the whole virtual desktop. The shell path knows nothing
    /// about the overlay and always gets the whole desktop.
    /// </summary>
    public PhysicalRect SelectionBounds()
    {
        var from = SelectionArea?.Invoke();
        // An empty selection counts as none, giving the whole desktop rather than a zero-sized
        // capture.
        return from is { IsEmpty: false } real ? real : _topology.VirtualDesktop;
    }

    /// <summary>
    /// The monitor the selection starts on, or the primary monitor when there is no
    /// selection.
    /// </summary>
    public MonitorInfo ActiveMonitor() =>
        (SelectionArea?.Invoke() is { IsEmpty: false } area
            ? DisplayOfSurface(area) ?? _topology.MonitorAt(area.X, area.Y)
            : null)
        ?? _topology.Primary;

    /// <summary>
    /// The physical display a rectangle on the virtual desktop is on.
    /// </summary>
    public MonitorInfo? DisplayOfSurface(PhysicalRect surface)
        => DisplayLookup.ById(_topology, DisplayLookup.IdOfSurface(_topology, surface));

    // ---- capture itself ------------------------------------------------------------------

    /// <summary>
    /// The whole virtual desktop, captured through the same region path as a selection.
    /// </summary>
    public CaptureResult? GrabVirtualDesktop()
        => GrabSelectionArea(_topology.VirtualDesktop);

    /// <summary>
    /// A desktop-mode capture cropped to a selection, tagged with the display the
    /// selection sits on.
    /// </summary>
    public CaptureResult? GrabSelectionArea(PhysicalRect area)
        => _backend.CaptureRegion(area, CaptureOptions.Default with
        {
            Mode = CaptureMode.VirtualDesktop,
            MonitorId = DisplayLookup.IdOfSurface(_topology, area),
        });

    /// <summary>
    /// Same as the parameterless overload, with the shutter's cursor settings applied.
    /// </summary>
    public CaptureResult? GrabVirtualDesktop(CaptureOptions shutter)
        => GrabSelectionArea(_topology.VirtualDesktop, shutter);

    /// <summary>
    /// Only the cursor fields are taken from the shutter; mode and monitor always come from the
    /// area.
    /// </summary>
    public CaptureResult? GrabSelectionArea(PhysicalRect area, CaptureOptions shutter)
    {
        ArgumentNullException.ThrowIfNull(shutter);

        // The same desktop-mode region capture as above, cropped to the selection, with
        // the shutter's cursor settings carried through.
        return _backend.CaptureRegion(area, CaptureOptions.Default with
        {
            Mode = CaptureMode.VirtualDesktop,
            MonitorId = DisplayLookup.IdOfSurface(_topology, area),
            IncludeCursor = shutter.IncludeCursor,
            CursorHighlight = shutter.CursorHighlight,
            CursorHighlightRadius = shutter.CursorHighlightRadius,
            CursorHighlightColour = shutter.CursorHighlightColour,
        });
    }

    /// <summary>
    /// Lets a backend that can prepare ahead get a region ready, so the next capture of it
    /// can be answered from what is already prepared. Does nothing on a backend that
    /// grabs afresh on demand.
    /// </summary>
    public void PrepareRegion(PhysicalRect region, CaptureOptions options)
    {
        // A backend that does not implement ICapturePreparer ignores the call.
        if (_backend is ICapturePreparer preparer) preparer.PrepareRegion(region, options);
    }

    /// <summary>
    /// Lets a backend that can prepare ahead get ready for wherever the next capture is
    /// likely to land. Does nothing on a backend that grabs afresh on demand.
    /// </summary>
    public void PrepareForLikelyCapture(CaptureOptions options)
    {
        if (_backend is ICapturePreparer preparer) preparer.PrepareWhereTheNextCaptureIsLikelyToLand(options);
    }

    /// <summary>
    /// The options every capture sent through this session is built with — a capture
    /// preset plus this session's preferences — without capturing anything.
    /// </summary>
    public CaptureOptions OptionsFor(CapturePreset preset)
        => Options(preset);

    /// <summary>
    /// Drops whatever a preparing backend has got ready (<see cref="ICapturePreparer.DiscardPrepared"/>).
    /// Nothing to discard on a backend that grabs afresh on demand.
    /// </summary>
    public void DiscardPrepared()
    {
        if (_backend is ICapturePreparer preparer) preparer.DiscardPrepared();
    }

    public async Task<RoutedCapture?> CaptureRegionAsync(
        PhysicalRect region, CapturePreset preset, CancellationToken cancellationToken = default)
    {
        var started = Stopwatch.GetTimestamp();
        // The result is disposed when this method returns, after FinishAsync has routed its
        // bitmap.
        using var result = _backend.CaptureRegion(region, Options(preset));
        return await FinishAsync(result, preset, region, "region", started, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc cref="CaptureRegionAsync(PhysicalRect, CapturePreset, CancellationToken)"/>
    /// <param name="frozen">
    /// The desk as it was when the overlay opened (<see cref="FrozenDesktop"/>), cropped to
    /// the region instead of grabbing afresh; or null to grab it afresh.
    /// </param>
    public async Task<RoutedCapture?> CaptureRegionAsync(
        PhysicalRect region,
        CapturePreset preset,
        FrozenDesktop? frozen,
        CancellationToken cancellationToken = default)
    {
        // No frozen desk means this overload behaves exactly like a fresh region capture.
        if (frozen is null)
            return await CaptureRegionAsync(region, preset, cancellationToken).ConfigureAwait(false);

        var started = Stopwatch.GetTimestamp();
        // The frozen monitor id comes first; the region's top-left corner settles it when that id
        // does not resolve.
        var display = DisplayLookup.Resolve(_topology, frozen.MonitorId, region.X, region.Y);
        using var result = frozen.Crop(region, Options(preset), display);
        return await FinishAsync(result, preset, region, "region", started, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RoutedCapture?> CaptureWindowAsync(
        nint handle, CapturePreset preset, CancellationToken cancellationToken = default)
    {
        // Timing starts before the popup lookup, so the logged grab time includes it.
        var started = Stopwatch.GetTimestamp();
        var options = Options(preset);

        // A window that owns visible popups gets them in the same frame: the union of
        // the window's rectangle and theirs.
        if (!_windows.BlocksCapture(handle) && WindowWithPopups(handle, options) is var (rooted, region))
        {
            using var ownerPlusPopups = _backend.CaptureRegion(region, options);

            // An entirely black grab of the union, or a window that has gone, falls back
            // to the single-window capture below.
            bool blank = ownerPlusPopups.Success && OwnedPopups.IsEntirelyBlack(ownerPlusPopups.Bitmap);
            // Any other failure is reported as is; only a gone window or an all-black frame
            // retries as a single window.
            if (!blank && ownerPlusPopups.Failure != CaptureFailure.WindowGone)
            {
                // The frame describes itself as the owner window rather than a screen rectangle.
                using var rerooted = ownerPlusPopups.Success
                    ? CaptureResult.Ok(
                        ownerPlusPopups.DetachBitmap(),
                        ownerPlusPopups.Metadata with
                        {
                            WindowTitle = rooted.Title,
                            SourceApplication = rooted.ProcessName,
                            SourceExecutable = rooted.ExecutablePath,
                        })
                    : CaptureResult.Fail(ownerPlusPopups.Failure, ownerPlusPopups.Message ?? "The window could not be captured.");

                // Region is null on purpose: a window capture must not become the region that
                // "repeat last region" reuses.
                return await FinishAsync(rerooted, preset, null, "window", started, cancellationToken).ConfigureAwait(false);
            }
        }

        using var result = _backend.CaptureWindow(handle, options);
        return await FinishAsync(result, preset, null, "window", started, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The window together with the union of its own bounds and those of the windows it
    /// owns, clamped to the virtual desktop — or null when it owns nothing that adds to it.
    ///
    /// Owned windows are looked up at the moment of capture rather than taken from the
    /// discovery pass.
    /// </summary>
    private (CapturableWindow Window, PhysicalRect Region)? WindowWithPopups(nint handle, CaptureOptions options)
    {
        // Looked up now, not at discovery, so popups opened after the overlay appeared are
        // included.
        var owned = _windows.GetOwnedWindows(handle);
        if (owned.Count == 0) return null;

        var rooted = _windows.GetTopLevelWindows().FirstOrDefault(w => w.Handle == handle);
        if (rooted is null) return null;

        var (bounds, extra) = OwnedPopups.UnionBounds(rooted, owned, options.IncludeWindowShadow);

        var region = bounds.ClampTo(_topology.VirtualDesktop);
        // extra of zero means no owned window added anything, so the plain window capture is
        // enough.
        return !region.IsEmpty && extra != 0 ? (rooted, region) : null;
    }

    /// <summary>
    /// Capture exactly where the last capture was, at exactly the size it was.
    /// </summary>
    public async Task<RepeatOutcome> RepeatLastRegionAsync(
        CapturePreset preset, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // Only a successful region or full-screen capture sets LastRegion, so this holds until the
        // first one.
        if (LastRegion is not { IsEmpty: false } region)
        {
            const string message = "There is no previous region to repeat yet. Take a region capture first.";
            // The event still fires with no result, so listeners see the attempt and its message.
            Completed?.Invoke(this, new CaptureCompletedEventArgs { Preset = preset, Message = message });
            return new RepeatOutcome(null, message);
        }

        var routed = await CaptureRegionAsync(region, preset, cancellationToken).ConfigureAwait(false);
        return new RepeatOutcome(routed, routed?.Summary());
    }

    /// <summary>
    /// Full screen is the one monitor the selection is on, or the primary monitor when
    /// there is no selection.
    /// </summary>
    public async Task<RoutedCapture?> CaptureFullScreenAsync(
        CapturePreset preset, CancellationToken cancellationToken = default)
    {
        var monitor = ActiveMonitor();
        // Only reached when the topology reports no primary monitor either.
        if (monitor is null) return null;

        var started = Stopwatch.GetTimestamp();
        using var result = _backend.CaptureDisplay(monitor.Id, Options(preset));
        return await FinishAsync(result, preset, monitor.Bounds, "full screen", started, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Route an image an editor has already composed: the same outputs and the same
    /// completion event as any other capture. The metadata carries the given mode and
    /// backend name, the image's size, the DPI of the monitor at the region, and the
    /// foreground application.
    /// </summary>
    public async Task<RoutedCapture?> RouteComposedAsync(
        SKBitmap image, CapturePreset preset, CaptureMode mode, PhysicalRect? region,
        string? backend, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(preset);

        var metadata = new CaptureMetadata
        {
            CreatedUtc = DateTimeOffset.UtcNow,
            Mode = mode,
            Width = image.Width,
            Height = image.Height,
            Dpi = DpiFor(region),
            CaptureBackend = backend,
        };

        var routed = await _router
            .RouteAsync(image, EnrichWithForegroundApp(metadata), preset, cancellationToken)
            .ConfigureAwait(false);

        // Composed images skip FinishAsync, so they are neither timed nor remembered as
        // LastRegion.
        Completed?.Invoke(this, new CaptureCompletedEventArgs { Preset = preset, Routed = routed, Message = routed.Summary() });
        return routed;
    }

    /// <summary>The monitor DPI that applies where a capture was taken.</summary>
    private int DpiFor(PhysicalRect? region)
    {
        // The centre picks the monitor, so a region spanning two screens takes the DPI of the one
        // holding most of its middle; for 0,0,200,100 that is the point 100,50.
        var monitor = region is { IsEmpty: false } r
            ? _topology.MonitorAt(r.X + r.Width / 2, r.Y + r.Height / 2) ?? _topology.Primary
            : _topology.Primary;
        // 96 is the standard Windows DPI at 100% scale, used when no monitor is known.
        return monitor?.Dpi ?? 96;
    }

    // ---- internals -----------------------------------------------------------------------

    private CaptureMetadata EnrichWithForegroundApp(CaptureMetadata metadata)
    {
        // Metadata that already names its source, such as a rerooted window frame, is kept
        // untouched.
        if (!string.IsNullOrEmpty(metadata.SourceApplication)) return metadata;

        var focused = _windows.GetForegroundWindow();
        var sourceApp = focused?.ProcessName;
        if (string.IsNullOrEmpty(sourceApp)) return metadata;

        // Never our own windows as a capture's source.
        if (sourceApp.Equals(Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase)) return metadata;

        return metadata with
        {
            SourceApplication = sourceApp,
            WindowTitle = string.IsNullOrEmpty(metadata.WindowTitle) ? focused!.Title : metadata.WindowTitle,
        };
    }

    private async Task<RoutedCapture?> FinishAsync(
        CaptureResult result,
        CapturePreset preset,
        PhysicalRect? region,
        string kind,
        long started,
        CancellationToken cancellationToken)
    {
        // Taken before routing so grab time and save time are measured separately.
        var grabbed = Stopwatch.GetTimestamp();

        if (!result.Success)
        {
            Completed?.Invoke(this, new CaptureCompletedEventArgs
            {
                Preset = preset,
                Failure = result.Failure,
                Message = result.Message,
            });
            return null;
        }

        // Only captures that pass a region update LastRegion; window captures pass null and leave
        // it alone.
        if (region is { IsEmpty: false } r) LastRegion = r;

        var routed = await _router.RouteAsync(result.Bitmap, EnrichWithForegroundApp(result.Metadata), preset, cancellationToken).ConfigureAwait(false);

        // Grab versus save, so a log can tell a capture that is slow to make from one
        // that is slow to keep.
        var saved = Stopwatch.GetTimestamp();
        // Written on every successful capture, not just crashes; -1 MB means the memory size could
        // not be read.
        Zenrenor.Core.Diagnostics.CrashLog.Write($"CAPTURE {kind}: grab {Ms(started, grabbed)} ms, save {Ms(grabbed, saved)} ms, {result.Bitmap.Width}x{result.Bitmap.Height}, private {PrivateMb()} MB");

        Completed?.Invoke(this, new CaptureCompletedEventArgs { Preset = preset, Routed = routed, Message = routed.Summary() });
        return routed;
    }

    /// <summary>
    /// Elapsed whole milliseconds between two stopwatch timestamps.
    /// </summary>
    private static long Ms(long from, long to)
        => (long)Stopwatch.GetElapsedTime(from, to).TotalMilliseconds;

    /// <summary>
    /// Private memory size in MB, or -1 if it cannot be read.
    /// </summary>
    private static long PrivateMb()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Integer division truncates: 1,572,864 bytes reads as 1 MB.
            return process.PrivateMemorySize64 / (1024 * 1024);
        }
        catch
        {
            return -1;
        }
    }
}

/// <summary>The result of <see cref="CaptureSession.RepeatLastRegionAsync"/>.</summary>
/// <param name="Routed">What the capture produced, or null if it did not run.</param>
/// <param name="Message">
/// The text for the panel's status line: the outcome summary on a capture, or the
/// explanation when there was nothing to repeat.
/// </param>
public sealed record RepeatOutcome(RoutedCapture? Routed, string? Message)
{
    /// <summary>True if a capture actually ran.</summary>
    public bool Success => Routed is not null;
}

/// <summary>
/// Raised after every capture attempt.
///
/// A class rather than a record because it derives from EventArgs.
/// </summary>
public sealed class CaptureCompletedEventArgs : EventArgs
{
    /// <summary>
    /// Required, so every completion, even "nothing to repeat", says which preset it came from.
    /// </summary>
    public required CapturePreset Preset { get; init; }
    public RoutedCapture? Routed { get; init; }
    public CaptureFailure Failure { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// A failed capture leaves Routed null, so Failure and Message carry the reason.
    /// </summary>
    public bool Success => Routed is not null;
}
