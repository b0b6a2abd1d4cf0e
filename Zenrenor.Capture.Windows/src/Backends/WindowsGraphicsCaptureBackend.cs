using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Native;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using SkiaSharp;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using WinRT;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Captures the screen with Windows.Graphics.Capture, which reads frames from the compositor and so also
/// sees GPU-composited content.
///
/// Displays and windows are captured whole. Regions are cut out of a capture of the display that
/// contains them.
/// </summary>
public sealed partial class WindowsGraphicsCaptureBackend : ICaptureBackend, ICapturePreparer,
    IBackendCapabilities, IDisposable
{
    internal const int ForgivenTimingMisses = 2;

    /// <summary>
    /// Kept per thread so that captures running on different threads cannot overwrite each other's
    /// failure classification between the capture and the caller's check.
    /// </summary>
    private readonly ThreadLocal<bool> _lastFailureWasTransient = new ThreadLocal<bool>();

    private readonly ThreadLocal<bool> _lastGrabWasTimingMiss = new ThreadLocal<bool>();

    private int _consecutiveTimingMisses;

    private readonly IDisplayTopology _topology;
    private readonly IWindowEnumerator _windows;
    private readonly object _deviceGate = new();
    private readonly Dictionary<nint, GraphicsCaptureItem> _monitorItems = new();
    private readonly object _itemGate = new();
    private readonly object _prepGate = new();
    private PreparedSession? _prepared;
    private GraphicsDevice? _device;
    private bool _deviceTried;
    private string _deviceReason = "not yet probed";
    private bool _disposed;
    private long _idleWarmingNotBefore;
    private int _idleWarmingRefused;

    private static readonly TimeSpan IdleWarmingBackoff = TimeSpan.FromSeconds(30);

    public string AvailabilityDetail { get; private set; } = "not yet probed";

    public WindowsGraphicsCaptureBackend(IDisplayTopology topology, IWindowEnumerator windows)
    {
        _topology = topology;
        _windows = windows;
        // Cached monitor items and the prepared session are retired whenever the display topology changes.
        _topology.Changed += OnTopologyChanged;
    }

    private void OnTopologyChanged(object? sender, EventArgs e)
    {
        DiscardPrepared();
        EvictMonitorItems();
    }

    /// <summary>How many monitor items are currently cached.</summary>
    internal int CachedMonitorItems
    {
        get { lock (_itemGate) { return _monitorItems.Count; } }
    }

    /// <summary>
    /// Closes and forgets every cached monitor item. Closing releases the native capture object at once
    /// instead of leaving it to garbage collection.
    /// </summary>
    private void EvictMonitorItems()
    {
        lock (_itemGate)
        {
            foreach (GraphicsCaptureItem item in _monitorItems.Values)
                Direct3DInterop.CloseIfClosable(item);
            _monitorItems.Clear();
        }
    }

    /// <summary>
    /// The one long-lived <see cref="GraphicsCaptureItem"/> for this monitor, created on first use and
    /// closed only when the cache is evicted.
    /// </summary>
    private GraphicsCaptureItem? MonitorItem(nint handle, out string? error)
    {
        error = null;
        // The lookup and the insertion take the lock separately, so item creation runs outside
        // _itemGate and other monitors are not blocked while it runs.
        lock (_itemGate)
            if (_monitorItems.TryGetValue(handle, out GraphicsCaptureItem? cached)) return cached;
        // The interop call returns an HRESULT. Only 0 is success; any other result is mapped to a
        // null pointer, which CreateItem reports as a refused target.
        GraphicsCaptureItem? item = CreateItem(interop => interop.CreateForMonitor(handle, in Direct3DInterop.IidGraphicsCaptureItem, out nint ptr) == 0 ? ptr : 0, out error);
        if (item is null) return null;
        lock (_itemGate)
        {
            // Another thread may have raced; the earlier insertion wins and ours is closed.
            if (_monitorItems.TryGetValue(handle, out GraphicsCaptureItem? cachedWinner))
            {
                Direct3DInterop.CloseIfClosable(item);
                return cachedWinner;
            }
            _monitorItems[handle] = item;
        }
        return item;
    }

    /// <summary>
    /// Prepares a session on the display that holds the given region. Best effort: a region that cannot be
    /// honoured is ignored, never thrown.
    /// </summary>
    public void PrepareRegion(PhysicalRect region, CaptureOptions options)
    {
        if (_disposed) return;
        // Same rules as CaptureRegion: clamp to the desktop, then require a single monitor to
        // contain the region. Anything else is skipped silently.
        PhysicalRect target = region.ClampTo(_topology.VirtualDesktop);
        if (target.IsEmpty) return;
        MonitorInfo monitor = _topology.MonitorAt(target.X, target.Y);
        if (monitor is null || !Contains(monitor.Bounds, target)) return;
        Prepare(monitor, options);
    }

    /// <summary>
    /// Opens the session for the next capture on whichever display it is most likely to land on: the
    /// one under the pointer when the pointer can be read, else the primary display. Skipped while idle
    /// warming is refused, while the session is locked, and during the back-off after a preparation that
    /// did not stick.
    /// </summary>
    public void PrepareWhereTheNextCaptureIsLikelyToLand(CaptureOptions options)
    {
        if (_disposed) return;
        if (Volatile.Read(ref _idleWarmingRefused) != 0) return;
        if (WindowsCapturePlatform.IsSessionLocked()) return;
        // The back-off deadline is stored in Stopwatch ticks. A 30 s back-off adds 30 ×
        // Stopwatch.Frequency ticks to the current timestamp.
        if (Stopwatch.GetTimestamp() < Interlocked.Read(ref _idleWarmingNotBefore)) return;

        MonitorInfo? monitor = TryPointerPosition(out int x, out int y)
            ? _topology.MonitorAt(x, y) ?? _topology.Primary
            : _topology.Primary;
        if (monitor is null) return;

        // The native monitor handle is looked up from the centre of the monitor's bounds, with the
        // nearest monitor as the fallback. This is the same handle CaptureMonitor computes, so
        // TakePrepared can match it.
        nint handle = Win32.MonitorFromPoint(
            new Win32.Point(monitor.Bounds.X + monitor.Bounds.Width / 2, monitor.Bounds.Y + monitor.Bounds.Height / 2),
            Win32.MonitorDefaultToNearest);
        if (handle == 0) return;

        lock (_prepGate)
        {
            // No work is done when the prepared session already fits the monitor and cursor
            // setting. Size is not compared here; TakePrepared checks it when a capture arrives.
            if (_prepared is not null && _prepared.MonitorHandle == handle && _prepared.IncludeCursor == options.IncludeCursor) return;
        }

        Prepare(monitor, options);
        RefuseIdleWarmingIfWindowsWillDrawTheIndicator();

        lock (_prepGate)
        {
            // Prepare left nothing behind, either because it failed or because the refusal check
            // just discarded the session. Further warming attempts are held off for the back-off
            // period.
            if (_prepared is null)
                Interlocked.Exchange(ref _idleWarmingNotBefore,
                    Stopwatch.GetTimestamp() + (long)(IdleWarmingBackoff.TotalSeconds * Stopwatch.Frequency));
        }
    }

    /// <summary>
    /// Turns idle warming off for good when the prepared session still draws the recording border, and
    /// drops that session.
    /// </summary>
    private void RefuseIdleWarmingIfWindowsWillDrawTheIndicator()
    {
        bool borderDrawn;
        lock (_prepGate)
        {
            if (_prepared is null) return;
            borderDrawn = _prepared.BorderDrawn;
        }
        if (!borderDrawn) return;
        // The refusal is never cleared. From here on, sessions exist only during a capture.
        Volatile.Write(ref _idleWarmingRefused, 1);
        IdleWarmingRefusedDetail = "this machine will not let the recording indicator be suppressed, so a capture session is only ever held while a capture is being taken";
        DiscardPrepared();
    }

    /// <summary>The reason idle warming has been turned off for this machine; null while it is on.</summary>
    public string? IdleWarmingRefusedDetail { get; private set; }

    /// <summary>
    /// Where the pointer is on the virtual desktop. Returns false when the cursor cannot be read or is
    /// hidden.
    /// </summary>
    private static bool TryPointerPosition(out int x, out int y)
    {
        x = 0;
        y = 0;
        Win32.CursorInfo info = new() { Size = Marshal.SizeOf<Win32.CursorInfo>() };
        if (!Win32.GetCursorInfo(ref info) || (info.Flags & Win32.CursorShowing) == 0) return false;
        x = info.ScreenPosition.X;
        y = info.ScreenPosition.Y;
        return true;
    }

    /// <summary>Closes the prepared session, if any.</summary>
    public void DiscardPrepared()
    {
        PreparedSession? take;
        // The slot is emptied under the lock and the session is closed outside it, so native
        // teardown never holds _prepGate.
        lock (_prepGate) { take = _prepared; _prepared = null; }
        take?.Close();
    }

    /// <summary>
    /// Hands the prepared session to a capture only while it still matches the wanted monitor, size and
    /// cursor setting; a session that does not match is closed.
    /// </summary>
    private PreparedSession? TakePrepared(nint handle, SizeInt32 size, CaptureOptions options)
    {
        PreparedSession? use = null, spare = null;
        lock (_prepGate)
        {
            if (_prepared is null) return null;
            if (_prepared.MonitorHandle == handle && _prepared.Size.Width == size.Width
                && _prepared.Size.Height == size.Height && _prepared.IncludeCursor == options.IncludeCursor) use = _prepared;
            else spare = _prepared;
            _prepared = null;
        }
        // A mismatched session is closed outside the lock for the same reason as in
        // DiscardPrepared. Either way the slot ends up empty.
        spare?.Close();
        return use;
    }

    /// <summary>
    /// Wall-time breakdown (ms) of the most recent frame grab, in order: frame-pool creation, session
    /// creation, configuration, start, frame wait, surface readback, border trim and teardown.
    /// </summary>
    public static string? LastGrabBreakdown { get; private set; }

    /// <summary>Item lookup and cursor-ring times (ms) of the most recent display capture.</summary>
    public static string? LastMonitorBreakdown { get; private set; }

    // =========================================================================
    // ICaptureBackend
    // =========================================================================

    public string Name => "Windows.Graphics.Capture";

    public int Priority => 100;

    public bool IsAvailable
    {
        get
        {
            if (_disposed) return false;
            bool supported = SupportedByOs(out string detail);
            AvailabilityDetail = detail;
            return supported;
        }
    }

    private static bool SupportedByOs(out string reason)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
        {
            reason = "unavailable: needs Windows 10 version 2004 or later";
            return false;
        }
        try
        {
            if (!GraphicsCaptureSession.IsSupported())
            {
                reason = "unavailable: this build of Windows does not offer Windows.Graphics.Capture";
                return false;
            }
        }
        catch (Exception e) when (e is TypeLoadException or NotSupportedException)
        {
            reason = "unavailable: the capture API did not load (" + e.GetType().Name + ")";
            return false;
        }
        reason = "available (device not created until the first capture)";
        return true;
    }

    /// <summary>The Direct3D device, created once on first use; a failed attempt is not retried.</summary>
    private GraphicsDevice? Device()
    {
        lock (_deviceGate)
        {
            // The first result is cached even when it is null. Later calls return it without
            // retrying, and _deviceReason keeps the first failure's text.
            if (_deviceTried) return _device;
            _deviceTried = true;
            try
            {
                _device = GraphicsDevice.TryCreate(out string reason);
                _deviceReason = reason;
            }
            catch (Exception e)
            {
                _device = null;
                _deviceReason = "creating a Direct3D device threw " + e.GetType().Name + ": " + e.Message;
            }
            return _device;
        }
    }

    /// <summary>Whether the last capture on this thread failed in a way that is worth retrying.</summary>
    public bool LastFailureWasTransient => _lastFailureWasTransient.Value;

    public bool CanCaptureWindows => true;

    /// <summary>
    /// Records a capture that missed its timing. The first <see cref="ForgivenTimingMisses"/> misses in a
    /// row count as transient.
    /// </summary>
    internal CaptureResult TimingMiss(CaptureResult failure)
    {
        _lastGrabWasTimingMiss.Value = true;
        // With ForgivenTimingMisses = 2, the first and second misses in a row are transient and
        // the third and later are not. The count goes back to zero only when a grab succeeds
        // through TimingMissesEnded. The counter is shared across threads, but the resulting flag
        // is stored for the calling thread only.
        _lastFailureWasTransient.Value = Interlocked.Increment(ref _consecutiveTimingMisses) <= ForgivenTimingMisses;
        return failure;
    }

    private void ForgetLastFailure()
    {
        _lastFailureWasTransient.Value = false;
        _lastGrabWasTimingMiss.Value = false;
    }

    internal void TimingMissesEnded()
    {
        Interlocked.Exchange(ref _consecutiveTimingMisses, 0);
    }

    public CaptureResult CaptureRegion(PhysicalRect region, global::Zenrenor.Core.Captures.CaptureOptions options)
    {
        ForgetLastFailure();
        if (region.IsEmpty) return CaptureResult.Fail(CaptureFailure.InvalidArgument, "Nothing was selected.");
        PhysicalRect clamped = region.ClampTo(_topology.VirtualDesktop);
        if (clamped.IsEmpty) return CaptureResult.Fail(CaptureFailure.InvalidArgument, "The selected area is outside every connected display.");
        // The pixel limit is checked against the clamped area before the display is captured. Grab
        // checks again against the whole display size.
        if (clamped.Area > options.MaxPixels)
            return CaptureResult.Fail(CaptureFailure.TooLarge, $"That area is {clamped.Area:N0} pixels, above the {options.MaxPixels:N0} limit.");
        MonitorInfo monitor = _topology.MonitorAt(clamped.X, clamped.Y);
        if (monitor is null) return CaptureResult.Fail(CaptureFailure.InvalidArgument, "The selected area is not on any connected display.");
        // A region that spans monitors cannot come from one Direct3D surface.
        if (!Contains(monitor.Bounds, clamped))
            return CaptureResult.Fail(CaptureFailure.ScenePrerequisiteMissing, "That selection crosses more than one display, which this backend cannot capture in one shot.");

        CaptureResult r = CaptureMonitor(monitor, options);
        if (!r.Success) return r;
        // The capture from above is full-monitor. Compute where the clamped selection sits within that
        // monitor's coordinate space and cut it out.
        PhysicalRect local = new(clamped.X - monitor.Bounds.X, clamped.Y - monitor.Bounds.Y, clamped.Width, clamped.Height);
        SKBitmap? cropped = CaptureBorder.Crop(r.Bitmap!, local);
        return cropped is null
            ? CaptureResult.Fail(CaptureFailure.CaptureFailed, "The selection could not be cut out of the display capture.")
            : CaptureResult.Ok(cropped, r.Metadata! with { Mode = options.Mode, Width = cropped.Width, Height = cropped.Height });
    }

    public CaptureResult CaptureWindow(nint windowHandle, global::Zenrenor.Core.Captures.CaptureOptions options)
    {
        ForgetLastFailure();
        if (windowHandle == 0 || !Win32.IsWindowVisible(windowHandle))
            return BackendFailures.TargetGone("That window is no longer on screen.");
        // An application that opted out of capture produces a black surface, not its content.
        // Refuse rather than saving a black rectangle.
        if (Win32.GetWindowDisplayAffinity(windowHandle, out uint affinity)
            && affinity is Win32.WdaMonitor or Win32.WdaExcludeFromCapture)
            return CaptureResult.Fail(CaptureFailure.ExcludedByApplication,
                "This window blocks screen capture, so there is nothing to save. Applications do this to protect content such as video or banking screens.");

        // The item is created for the window itself and closed after the grab.
        PhysicalRect bounds = GdiCaptureBackend.WindowBounds(windowHandle, options.IncludeWindowShadow);
        MonitorInfo? monitor = _topology.MonitorAt(bounds.X, bounds.Y);
        GraphicsCaptureItem? item = CreateItem(interop => interop.CreateForWindow(windowHandle, in Direct3DInterop.IidGraphicsCaptureItem, out nint ptr) == 0 ? ptr : 0, out string? error);
        if (item is null) return BackendFailures.TargetGone(error ?? "That window could not be captured.");

        // Title and process metadata come from whichever window the enumerator reports at the
        // centre of the captured bounds.
        CapturableWindow? named = _windows.WindowAt(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        // An unspecified mode is recorded as a window capture without shadow.
        CaptureResult r = Grab(item, monitor, options,
            mode: options.Mode == CaptureMode.Unknown ? CaptureMode.WindowWithoutShadow : options.Mode,
            windowTitle: named?.Title, processName: named?.ProcessName, executablePath: named?.ExecutablePath,
            ownsItem: true);
        if (r.Success)
        {
            // The captured image begins at the window's top-left, so the cursor ring is placed relative to
            // the window bounds.
            CursorRing.Compose(r.Bitmap!, bounds, options);
        }
        return r;
    }

    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options)
    {
        ForgetLastFailure();
        MonitorInfo? monitor = _topology.Monitors.FirstOrDefault(m => m.Id == monitorId);
        if (monitor is null) return CaptureResult.Fail(CaptureFailure.TargetNotFound, "That display is no longer connected.");
        // The mode is forced to Monitor whatever the caller passed in.
        return CaptureMonitor(monitor, options with { Mode = CaptureMode.Monitor });
    }

    private CaptureResult CaptureMonitor(MonitorInfo monitor, global::Zenrenor.Core.Captures.CaptureOptions options)
    {
        nint handle = Win32.MonitorFromPoint(
            new Win32.Point(monitor.Bounds.X + monitor.Bounds.Width / 2, monitor.Bounds.Y + monitor.Bounds.Height / 2),
            Win32.MonitorDefaultToNearest);
        if (handle == 0) return BackendFailures.TargetGone("That display could not be identified.");

        // The item is the long-lived one cached per monitor, not created or closed on every capture.
        Stopwatch created = Stopwatch.StartNew();
        GraphicsCaptureItem? item = MonitorItem(handle, out string? error);
        double createItemMs = created.Elapsed.TotalMilliseconds;
        if (item is null) return BackendFailures.Unclassified(error ?? "That display could not be captured.");

        CaptureResult r = Grab(item, monitor, options, CaptureMode.Monitor, ownsItem: false,
            prepared: TakePrepared(handle, item.Size, options));
        // Timing misses skip the retry because a fresh item would not make the frame arrive
        // sooner. The retry also passes no prepared session, because TakePrepared has already
        // taken and cleared it.
        if (!r.Success && !_lastGrabWasTimingMiss.Value)
        {
            // One retry with a fresh item: a failure that was not a timing miss may mean the cached item is
            // no longer usable, so the cache is evicted before asking for a new one.
            EvictMonitorItems();
            GraphicsCaptureItem? fresh = MonitorItem(handle, out _);
            if (fresh is not null) r = Grab(fresh, monitor, options, CaptureMode.Monitor, ownsItem: false);
        }

        created.Restart();
        if (r.Success)
        {
            // The captured image begins at the monitor's top-left, so the cursor ring is placed relative to
            // the monitor bounds.
            CursorRing.Compose(r.Bitmap!, monitor.Bounds, options);
        }
        // The cursor-ring time covers the ring composition. The item time covers only the first
        // lookup, not the retry.
        LastMonitorBreakdown = $"createitem {createItemMs:0.0} | cursorring {created.Elapsed.TotalMilliseconds:0.0}";
        return r;
    }

    private GraphicsCaptureItem? CreateItem(Func<Direct3DInterop.IGraphicsCaptureItemInterop, nint> create, out string? error)
    {
        error = null;
        Direct3DInterop.IGraphicsCaptureItemInterop? interop = Direct3DInterop.GetCaptureItemInterop();
        if (interop is null)
        {
            error = "The capture system did not offer a way to capture by handle.";
            return null;
        }
        nint pointer;
        try
        {
            pointer = create(interop);
        }
        catch (Exception e)
        {
            error = "The capture target was refused: " + e.Message;
            return null;
        }
        if (pointer == 0)
        {
            error = "The capture target was refused, which usually means it closed while we were asking.";
            return null;
        }
        try
        {
            return MarshalInterface<GraphicsCaptureItem>.FromAbi(pointer);
        }
        finally
        {
            // The reference handed out by the create call is released on every path, including
            // when wrapping throws. The returned wrapper does not depend on this pointer's
            // reference.
            Marshal.Release(pointer);
        }
    }

    private CaptureResult Grab(GraphicsCaptureItem item, MonitorInfo? monitor, CaptureOptions options,
        CaptureMode mode, string? windowTitle = null, string? processName = null, string? executablePath = null,
        bool ownsItem = true, PreparedSession? prepared = null)
    {
        ForgetLastFailure();
        GraphicsDevice? device = Device();
        if (device is null) return CaptureResult.Fail(CaptureFailure.CaptureFailed, "No graphics device: " + _deviceReason);

        SizeInt32 size = item.Size;
        if (size.Width <= 0 || size.Height <= 0) return BackendFailures.TargetGone("That capture target has no size.");
        if ((long)size.Width * size.Height > options.MaxPixels)
            return CaptureResult.Fail(CaptureFailure.TooLarge, $"That target is {(long)size.Width * size.Height:N0} pixels, above the {options.MaxPixels:N0} limit.");

        Direct3D11CaptureFramePool? pool = null;
        GraphicsCaptureSession? session = null;
        TypedEventHandler<Direct3D11CaptureFramePool, object>? arrived = null;
        using var frameArrived = new ManualResetEventSlim(false);
        Stopwatch stage = Stopwatch.StartNew();
        double createPool = 0, createSession = 0, configure = 0, start = 0, framewait = 0, read = 0, trim = 0;
        bool wasPrepared = prepared is not null;
        // The pool, session and (when owned) item are closed in the finally on every path; the frame is
        // released by its `using`.
        try
        {
            // A free-threaded pool raises FrameArrived on a worker thread, so the wait below works
            // without a dispatcher on the calling thread. The pool holds two buffers at the item's
            // current size.
            pool = prepared?.Pool ?? Direct3D11CaptureFramePool.CreateFreeThreaded(device.WinRtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            createPool = stage.Elapsed.TotalMilliseconds;
            // The handler is attached before StartCapture so the first frame cannot arrive unseen.
            // The event stays set once signalled, so a frame that arrives before Wait is still
            // caught.
            arrived = (_, _) => frameArrived.Set();
            pool.FrameArrived += arrived;
            stage.Restart();
            session = prepared?.Session ?? pool.CreateCaptureSession(item);
            createSession = stage.Elapsed.TotalMilliseconds;
            stage.Restart();
            // A prepared session was configured when it was prepared, so its recorded border state
            // is reused rather than configuring the session again.
            bool borderDrawn = prepared is not null ? prepared.BorderDrawn : ConfigureSession(session, options);
            configure = stage.Elapsed.TotalMilliseconds;
            stage.Restart();
            session.StartCapture();
            start = stage.Elapsed.TotalMilliseconds;
            stage.Restart();

            // After two seconds with no frame, a locked session is reported as a refusal the user
            // can act on. Any other timeout is counted as a timing miss.
            if (!frameArrived.Wait(TimeSpan.FromSeconds(2)))
            {
                return WindowsCapturePlatform.IsSessionLocked()
                    ? CaptureResult.Fail(CaptureFailure.SceneRefused, "Your screen is locked, so there is nothing to capture. Unlock the machine and try again.")
                    : TimingMiss(CaptureResult.Fail(CaptureFailure.CaptureFailed, "No frame arrived from the capture system."));
            }
            framewait = stage.Elapsed.TotalMilliseconds;

            using Direct3D11CaptureFrame? frame = pool.TryGetNextFrame();
            if (frame is null) return BackendFailures.Unclassified("The capture system reported a frame and then had none.");

            stage.Restart();
            SKBitmap? bitmap = GraphicsDevice.ReadSurface(frame.Surface, TimeSpan.FromSeconds(5), out string? readError);
            if (bitmap is null)
            {
                CaptureResult unavailable = BackendFailures.Unclassified(readError ?? "The frame could not be read.");
                // Only this exact message from ReadSurface, and only when it classifies as
                // CaptureFailed, counts as a timing miss. Every other read failure is final and
                // clears nothing.
                return readError == "the graphics driver did not finish copying the frame in time"
                    && unavailable.Failure == CaptureFailure.CaptureFailed
                    ? TimingMiss(unavailable)
                    : unavailable;
            }
            read = stage.Elapsed.TotalMilliseconds;
            int dpi = monitor?.Dpi ?? 96;
            stage.Restart();
            // The border flag decides whether Trim removes the recording border. The dpi scales
            // how much is removed, and 96 is used when no monitor is known.
            SKBitmap? trimmed = CaptureBorder.Trim(bitmap, borderDrawn, dpi);
            trim = stage.Elapsed.TotalMilliseconds;
            if (trimmed is null) return CaptureResult.Fail(CaptureFailure.CaptureFailed, "The capture was too small to contain anything once the recording border was removed.");
            // Only a fully successful grab resets the consecutive-miss count. Every failure path
            // returns before reaching this line.
            TimingMissesEnded();

            return CaptureResult.Ok(trimmed, new CaptureMetadata
            {
                CreatedUtc = DateTimeOffset.UtcNow,
                Mode = mode,
                Width = trimmed.Width,
                Height = trimmed.Height,
                Dpi = dpi,
                MonitorId = monitor?.Id,
                WindowTitle = windowTitle,
                SourceApplication = processName,
                SourceExecutable = executablePath,
                CaptureBackend = Name,
            });
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or ArgumentException or ObjectDisposedException)
        {
            return BackendFailures.Unclassified("The capture failed: " + e.Message);
        }
        finally
        {
            // The handler is detached before the pool is closed, so a late frame cannot signal an
            // event that the using block has already disposed.
            if (pool is not null && arrived is not null) pool.FrameArrived -= arrived;
            stage.Restart();
            // The session is closed before the frame pool that delivers into it.
            Direct3DInterop.CloseIfClosable(session);
            Direct3DInterop.CloseIfClosable(pool);
            // Cached monitor items arrive with ownsItem false and stay open for reuse. Window
            // items are owned by the grab and closed here.
            if (ownsItem) Direct3DInterop.CloseIfClosable(item);
            LastGrabBreakdown = (wasPrepared ? "PREPARED | " : "")
                + $"pool {createPool:0.0} | session {createSession:0.0} | configure {configure:0.0}"
                + $" [{(wasPrepared ? "paid at prepare time" : LastConfigureBreakdown)}]"
                + $" | start {start:0.0} | "
                + $"framewait {framewait:0.0} | read {read:0.0} | trim {trim:0.0} | " + $"teardown {stage.Elapsed.TotalMilliseconds:0.0}";
        }
    }

    /// <summary>The most recent <see cref="ConfigureSession"/>'s per-stage wall times, folded into <see cref="LastGrabBreakdown"/>.</summary>
    internal static string? LastConfigureBreakdown { get; private set; }

    /// <summary>
    /// Applies the cursor setting and asks the session to leave out the recording border where the
    /// platform allows it. Returns whether the border will still be drawn.
    /// </summary>
    private static bool ConfigureSession(GraphicsCaptureSession session, global::Zenrenor.Core.Captures.CaptureOptions options)
    {
        Stopwatch clock = Stopwatch.StartNew();
        double cursor = 0, apiInfo = 0, cast = 0, setBorder = 0, getBorder = 0;
        try
        {
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
            {
                // If the cursor setting cannot be applied, the session keeps its default and the
                // capture continues.
                try { session.IsCursorCaptureEnabled = options.IncludeCursor; }
                catch (Exception e) when (e is System.Runtime.InteropServices.COMException or NotSupportedException) { }
            }
            cursor = clock.Elapsed.TotalMilliseconds;
            clock.Restart();

            if (!global::Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired"))
            {
                apiInfo = clock.Elapsed.TotalMilliseconds;
                // Without the IsBorderRequired property the border cannot be turned off, so it is
                // reported as drawn.
                return true;
            }

            apiInfo = clock.Elapsed.TotalMilliseconds;
            try
            {
                clock.Restart();
                Direct3DInterop.IGraphicsCaptureSession3 s3 = session.As<Direct3DInterop.IGraphicsCaptureSession3>();
                cast = clock.Elapsed.TotalMilliseconds;
                clock.Restart();
                s3.SetIsBorderRequired(false);
                setBorder = clock.Elapsed.TotalMilliseconds;
                clock.Restart();
                // A non-zero HRESULT from the getter counts as "border drawn", just like a true
                // value. The non-short-circuit | evaluates both sides, so any doubt about the
                // border resolves toward it being present.
                bool required = s3.GetIsBorderRequired(out bool now) != 0 | now;
                getBorder = clock.Elapsed.TotalMilliseconds;
                return required;
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or System.UnauthorizedAccessException or System.InvalidCastException) { return true; }
        }
        finally
        {
            LastConfigureBreakdown = $"cursor {cursor:0.0} / apiinfo {apiInfo:0.0} / cast {cast:0.0} / "
                + $"setborder {setBorder:0.0} / getborder {getBorder:0.0}";
        }
    }

    /// <summary>
    /// Edges are inclusive. In a 0..1920-wide monitor, a region at X = 1820 with width 100 ends
    /// exactly at 1920 and is contained.
    /// </summary>
    private static bool Contains(PhysicalRect outer, PhysicalRect inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y && inner.X + inner.Width <= outer.X + outer.Width && inner.Y + inner.Height <= outer.Y + outer.Height;

    public void Dispose()
    {
        // A second Dispose does nothing. The device is released under its gate so that it cannot
        // be disposed while Device() is creating it.
        if (_disposed) return;
        _disposed = true;
        _topology.Changed -= OnTopologyChanged;
        DiscardPrepared();
        EvictMonitorItems();
        _lastFailureWasTransient.Dispose();
        _lastGrabWasTimingMiss.Dispose();
        lock (_deviceGate) { _device?.Dispose(); _device = null; }
    }

    private sealed class PreparedSession
    {
        public required nint MonitorHandle { get; init; }
        public required Direct3D11CaptureFramePool Pool { get; init; }
        public required GraphicsCaptureSession Session { get; init; }
        public required SizeInt32 Size { get; init; }
        public required bool BorderDrawn { get; init; }
        public required bool IncludeCursor { get; init; }

        public void Close()
        {
            // The session is closed before the frame pool that delivers into it.
            Direct3DInterop.CloseIfClosable(Session);
            Direct3DInterop.CloseIfClosable(Pool);
        }
    }
}
