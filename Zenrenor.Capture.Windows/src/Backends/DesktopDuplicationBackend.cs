using System;
using System.Linq;
using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Native;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using SkiaSharp;
using static Zenrenor.Capture.Windows.Backends.Direct3DInterop;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Whole-display frames out of DXGI desktop duplication. A region is cut out of the frame of the one
/// display it lies on; a selection that crosses displays is refused.
///
/// The Direct3D device is only created when the first capture needs it. The duplication of an output
/// is kept for later captures of the same display and counted per capture that is using it.
///
/// Newly dirtied desktop frames can need a moment before they become readable. When an acquired frame
/// reports no accumulated frames, a copy of it is kept as a fallback and the display is followed for up
/// to two seconds; a later frame that reports accumulated changes replaces it. A static desktop still
/// returns the kept frame.
///
/// When access to the output is lost, the duplication is opened once more before the capture fails.
/// </summary>
public sealed class DesktopDuplicationBackend : ICaptureBackend, IBackendCapabilities, IDisposable
{
    private readonly IDisplayTopology _topology;
    private readonly IDuplicationSource _duplicationSource;
    private GraphicsDevice? _device;
    private bool _deviceTried;
    private readonly object _deviceGate = new();
    private string _deviceReason = "not yet probed";
    private bool _disposed;
    /// <summary>Whether the last failed capture is the sort that goes away on its own.</summary>
    private volatile bool _lastFailureWasTransient;
    private Direct3DInterop.IDxgiOutputDuplication? _duplication;
    private string? _duplicationMonitorId;
    /// <summary>
    /// How many captures are holding <see cref="_duplication"/> right now. The output is only released
    /// when it is retired while no capture is counting on it.
    /// </summary>
    private int _duplicationUsers;

    public DesktopDuplicationBackend(IDisplayTopology topology)
        : this(topology, new RealDuplicationSource())
    {
    }

    internal DesktopDuplicationBackend(IDisplayTopology topology, IDuplicationSource duplicationSource)
    {
        _topology = topology;
        _duplicationSource = duplicationSource;
    }

    /// <summary>
    /// This overload supplies a ready device and marks it as tried, so Device() never creates one
    /// of its own.
    /// </summary>
    internal DesktopDuplicationBackend(IDisplayTopology topology, IDuplicationSource duplicationSource, GraphicsDevice device)
        : this(topology, duplicationSource)
    {
        _device = device;
        _deviceTried = true;
        _deviceReason = "supplied by test";
    }

    public string Name => "DXGI Desktop Duplication";
    public int Priority => 50;
    public bool CanCaptureWindows => false;
    /// <summary>Whether the last failed capture looks like something that will be possible a moment from now.</summary>
    public bool LastFailureWasTransient => _lastFailureWasTransient;
    /// <summary>What the backend says about its availability.</summary>
    public string AvailabilityDetail { get; private set; } = "not yet probed";
    /// <summary>
    /// Whether this backend can be tried at all. It does not touch Direct3D - probing is not free - so the
    /// device is only examined when the first capture comes looking for it.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            if (_disposed)
            {
                return false;
            }

            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0))
            {
                AvailabilityDetail = "unavailable: needs Windows 10 or later";
                return false;
            }

            AvailabilityDetail = "available (duplication not attempted until the first capture)";
            return true;
        }
    }

    private GraphicsDevice? Device()
    {
        lock (_deviceGate)
        {
            if (_deviceTried)
            {
                return _device;
            }

            // The flag is set before the attempt, so a failed or throwing device creation is never
            // retried. Later captures get null and the stored reason.
            _deviceTried = true;
            try
            {
                _device = GraphicsDevice.TryCreate(out var reason);
                _deviceReason = reason;
            }
            catch (Exception exception)
            {
                _device = null;
                _deviceReason = "creating a Direct3D device threw " + exception.GetType().Name + ": " + exception.Message;
            }

            return _device;
        }
    }

    public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options)
    {
        if (region.IsEmpty)
        {
            return CaptureResult.Fail(CaptureFailure.InvalidRegion, "Nothing was selected.");
        }

        var clamped = region.ClampTo(_topology.VirtualDesktop);
        if (clamped.IsEmpty)
        {
            return CaptureResult.Fail(CaptureFailure.InvalidRegion, "The selected area is outside every connected display.");
        }
        // The pixel limit is checked on the clamped area, so the parts of a selection that fall
        // off every display do not count against it.
        if (clamped.Area > options.MaxPixels)
        {
            return CaptureResult.Fail(CaptureFailure.TooLarge,
                $"That area is {clamped.Area:N0} pixels, above the {options.MaxPixels:N0} limit.");
        }
        // A single capture is of one monitor.
        var monitor = _topology.MonitorAt(clamped.X, clamped.Y);
        if (monitor is null)
        {
            return CaptureResult.Fail(CaptureFailure.InvalidRegion, "The selected area is not on any connected display.");
        }
        // Clamping to the monitor changes the rectangle only if some of it lies outside that
        // display. Any difference means the selection spans more than one display.
        if (clamped.ClampTo(monitor.Bounds) != clamped)
        {
            return CaptureResult.Fail(CaptureFailure.Unsupported,
                "That selection crosses more than one display, which this backend cannot capture in one shot.");
        }

        var output = CaptureOutput(monitor, options, out var failure, out var message);
        if (output is null)
        {
            return CaptureResult.Fail(failure, message!);
        }

        // The output and the selection are both physical pixels on the same monitor, so the crop is a
        // straight offset.
        var cropArea = new PhysicalRect(clamped.X - monitor.Bounds.X, clamped.Y - monitor.Bounds.Y, clamped.Width, clamped.Height);
        var cropped = CaptureBorder.Crop(output, cropArea);
        if (cropped is null)
        {
            return CaptureResult.Fail(CaptureFailure.Native, "The selection could not be cut out of the display capture.");
        }
        return CaptureResult.Ok(cropped, Metadata(monitor, options.Mode, cropped));
    }

    public CaptureResult CaptureWindow(nint windowHandle, CaptureOptions options) =>
        CaptureResult.Fail(CaptureFailure.Native, "Desktop duplication captures whole displays, not individual windows.");

    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options)
    {
        var monitor = _topology.Monitors.FirstOrDefault(m => m.Id == monitorId);
        if (monitor is null)
        {
            return CaptureResult.Fail(CaptureFailure.DisplayUnavailable, "That display is no longer connected.");
        }

        // The mode is forced to Display, so a caller's region mode never reaches the capture of a
        // whole display.
        var output = CaptureOutput(monitor, options with { Mode = CaptureMode.Display }, out var failure, out var message);
        if (output is null)
        {
            return CaptureResult.Fail(failure, message!);
        }

        return CaptureResult.Ok(output, Metadata(monitor, CaptureMode.Display, output));
    }

    /// <summary>
    /// One display of the desktop, grabbed as the display frame it is.
    /// </summary>
    private SKBitmap? CaptureOutput(MonitorInfo monitor, CaptureOptions options, out CaptureFailure failure, out string? message)
    {
        failure = CaptureFailure.Native;
        message = null;
        // The flag is reset at the start of each capture, so it only ever describes the most
        // recent failure.
        _lastFailureWasTransient = false;

        var device = Device();
        if (device is null)
        {
            message = "No graphics device: " + _deviceReason;
            return null;
        }

        var duplication = DuplicationFor(device, monitor, out var duplicationReason, out var transientRefusal);
        if (duplication is null)
        {
            // A locked session is not an error to chase: there is genuinely nothing to copy, and
            // (as WindowsCapturePlatform.IsSessionLocked says) trying is what is slow.
            if (WindowsCapturePlatform.IsSessionLocked())
            {
                failure = CaptureFailure.SessionLocked;
                message = "Your screen is locked, so there is nothing to capture. Unlock the machine and try again.";
            }
            else
            {
                _lastFailureWasTransient = transientRefusal;
                message = "Desktop duplication is not available for that display: " + duplicationReason;
            }
            return null;
        }

        SKBitmap? fallback = null;
        try
        {
            // The display is reopened at most once per capture. A second loss of access inside the
            // same two-second window fails the capture.
            var mayReopen = true;
            // The loop waits in 100 ms acquires, so two seconds allows roughly twenty attempts.
            // Timeouts retry until the deadline. A cached duplication only delivers changes, so on a
            // still desktop it is reopened once to get the current image.
            var deadline = DateTime.UtcNow.AddSeconds(2);
            while (DateTime.UtcNow < deadline)
            {
                var result = duplication.AcquireNextFrame(100, out var info, out var resource);
                if (result == DxgiErrorWaitTimeout)
                {
                    if (fallback is null && mayReopen && duplicationReason == "cached")
                    {
                        mayReopen = false;
                        DoneWith(duplication);
                        ForgetDuplication();
                        var fresh = DuplicationFor(device, monitor, out duplicationReason, out _);
                        if (fresh is null)
                        {
                            message = "Desktop duplication is not available for that display: " + duplicationReason;
                            return null;
                        }
                        duplication = fresh;
                    }
                    continue;
                }

                if (result != 0 || resource == 0)
                {
                    var lost = result == DxgiErrorAccessLost || result == DxgiErrorSessionDisconnected;
                    if (lost)
                    {
                        // The lost duplication is dropped from the cache first, so that
                        // DuplicationFor below opens a fresh one instead of handing back the dead
                        // one.
                        DoneWith(duplication);
                        ForgetDuplication();
                        if (mayReopen)
                        {
                            mayReopen = false;
                            // The reopened duplication counts one more user than before. DoneWith
                            // in the finally only decrements when the object matches the cached
                            // one, which is now the reopened duplication.
                            var reopened = DuplicationFor(device, monitor, out duplicationReason, out _);
                            if (reopened is not null)
                            {
                                duplication = reopened;
                                continue;
                            }
                        }
                    }

                    // Only lost access or a disconnected session is marked transient. Any other
                    // failed acquire, or a success with no resource, is reported as a plain
                    // failure.
                    _lastFailureWasTransient = lost;
                    fallback?.Dispose();
                    message = "The display could not be read: " + Direct3DInterop.DescribeHResult(result);
                    return null;
                }

                try
                {
                    // A frame that reports zero accumulated frames may not yet hold new content.
                    // The first one is kept, and the display is followed until a frame reports
                    // changes or the two-second deadline passes.
                    if (info.AccumulatedFrames == 0)
                    {
                        // Nothing new has been presented yet: keep this frame in case nothing ever is.
                        if (fallback is null)
                        {
                            // Only the first frame without accumulated changes is copied. Later
                            // unchanged frames are released without a read, so the loop holds at
                            // most one fallback bitmap.
                            fallback = ReadFrame(device, resource, out _);
                        }
                        continue;
                    }

                    // A frame with accumulated changes wins over the kept copy. The copy is
                    // disposed here because only the new read is returned.
                    fallback?.Dispose();
                    return ReadFrame(device, resource, out message);
                }
                finally
                {
                    // The frame is released and its resource reference dropped on every path out
                    // of the try, including the fallback branch that continues the loop. Without
                    // this, the next AcquireNextFrame would find the previous frame still held.
                    duplication.ReleaseFrame();
                    if (resource != 0)
                    {
                        Marshal.Release(resource);
                    }
                }
            }

            // This is reached only when no frame reported accumulated changes before the deadline.
            // A static desktop then still yields the first frame that was seen.
            if (fallback is not null)
            {
                return fallback;
            }

            message = "The desktop did not change during the capture window, so no frame was produced.";
            return null;
        }
        catch (COMException exception)
        {
            fallback?.Dispose();
            DoneWith(duplication);
            ForgetDuplication();
            message = "The display capture failed: " + exception.Message;
            return null;
        }
        finally
        {
            // The user count taken in DuplicationFor is given back on every exit, whether by a
            // return, a failure or a COMException.
            DoneWith(duplication);
        }
    }

    private Direct3DInterop.IDxgiOutputDuplication? DuplicationFor(GraphicsDevice device, MonitorInfo monitor, out string reason, out bool transientRefusal)
    {
        transientRefusal = false;
        lock (_deviceGate)
        {
            // A cache hit needs both a live duplication and the same monitor id. Asking for
            // another monitor retires the cached output before opening a new one.
            if (_duplication is not null && _duplicationMonitorId == monitor.Id)
            {
                // Another capture is counting on this output: count this one too.
                _duplicationUsers++;
                reason = "cached";
                return _duplication;
            }
            // The old output is retired while the gate is held. RetireDuplication releases it only
            // if no capture is counting on it; otherwise it is just dropped from the cache.
            RetireDuplication();
            var opened = _duplicationSource.TryDuplicate(device, monitor, out reason, out transientRefusal);
            if (opened is null)
            {
                return null;
            }

            _duplication = opened;
            _duplicationMonitorId = monitor.Id;
            // The count restarts at one for the capture that opened it. Any count left over from
            // the retired output was already reset in RetireDuplication.
            _duplicationUsers = 1;
            return opened;
        }
    }

    /// <summary>Stop counting on an output once this capture's last read has returned.</summary>
    private void DoneWith(Direct3DInterop.IDxgiOutputDuplication? duplication)
    {
        lock (_deviceGate)
        {
            // A capture whose duplication has since been retired or replaced no longer matches, so
            // the count of the current output is left untouched.
            if (duplication == _duplication && _duplicationUsers > 0)
            {
                _duplicationUsers--;
            }
        }
    }

    /// <summary>
    /// Let go of the cached output duplication, if one is held. The caller holds <see cref="_deviceGate"/>.
    /// </summary>
    private void RetireDuplication()
    {
        // This must be called with _deviceGate held. Dispose, ForgetDuplication and DuplicationFor
        // all take the gate before calling.
        var retiring = _duplication;
        _duplication = null;
        _duplicationMonitorId = null;
        // Somebody may still be reading the frame this output just produced, on another thread, so it is
        // only released when no capture is counting on it.
        if (retiring is not null && _duplicationUsers == 0)
        {
            _duplicationSource.Release(retiring);
        }

        // The count belongs to the cached output, so it is cleared together with it, whether or
        // not the old output was released.
        _duplicationUsers = 0;
    }

    private void ForgetDuplication()
    {
        lock (_deviceGate)
        {
            RetireDuplication();
        }
    }

    private static SKBitmap? ReadFrame(GraphicsDevice device, nint desktopResource, out string message)
    {
        return device.ReadDesktopDuplicationFrame(desktopResource, out message);
    }

    private CaptureMetadata Metadata(MonitorInfo monitor, CaptureMode mode, SKBitmap bitmap) => new()
    {
        CreatedUtc = DateTimeOffset.UtcNow,
        Mode = mode,
        Width = bitmap.Width,
        Height = bitmap.Height,
        Dpi = monitor.Dpi,
        MonitorId = monitor.Id,
        CaptureBackend = Name,
    };

    public void Dispose()
    {
        // Dispose runs once. Later calls return at once, and IsAvailable reports false from then
        // on.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        lock (_deviceGate)
        {
            RetireDuplication();
            _device?.Dispose();
            _device = null;
        }
    }
}

/// <summary>The thing a <see cref="DesktopDuplicationBackend"/> gets its duplication from, kept apart so a test can supply one.</summary>
internal sealed class RealDuplicationSource : IDuplicationSource
{

    public void Release(Direct3DInterop.IDxgiOutputDuplication duplication)
    {
        // Only runtime-callable wrappers are released this way. An object supplied that is not a
        // COM object is left alone.
        if (Marshal.IsComObject(duplication))
        {
            Marshal.ReleaseComObject(duplication);
        }
    }

    public Direct3DInterop.IDxgiOutputDuplication? TryDuplicate(GraphicsDevice device, MonitorInfo monitor, out string reason, out bool transientRefusal)
    {
        reason = "no matching display adapter output";
        transientRefusal = false;
        // What must match is the monitor handle behind this output, found from the centre of the display.
        var desired = Win32.MonitorFromPoint(
            new Win32.Point(monitor.Bounds.X + monitor.Bounds.Width / 2, monitor.Bounds.Y + monitor.Bounds.Height / 2),
            Win32.MonitorDefaultToNearest);
        try
        {
            if (Marshal.GetObjectForIUnknown(device.DxgiDevice) is not Direct3DInterop.IDxgiDevice dxgi)
            {
                reason = "the graphics device did not expose a DXGI interface";
                return null;
            }

            if (dxgi.GetAdapter(out var adapterPointer) != 0 || adapterPointer == 0)
            {
                reason = "the display adapter could not be reached";
                return null;
            }

            try
            {
                if (Marshal.GetObjectForIUnknown(adapterPointer) is not Direct3DInterop.IDxgiAdapter adapter)
                {
                    reason = "the display adapter did not expose the expected interface";
                    return null;
                }

                // The enumeration ends at the first failed or null output. If no output matches
                // the desired monitor, the default reason set above is returned.
                for (uint index = 0; ; index++)
                {
                    var outputResult = adapter.EnumOutputs(index, out var outputPointer);
                    if (outputResult != 0 || outputPointer == 0)
                    {
                        break;
                    }

                    try
                    {
                        var output = (Direct3DInterop.IDxgiOutput)Marshal.GetObjectForIUnknown(outputPointer);
                        if (output.GetDesc(out var description) != 0)
                        {
                            continue;
                        }

                        if (description.Monitor != desired)
                        {
                            continue;
                        }

                        // Only the matching output is asked for IDXGIOutput1. If it lacks that
                        // interface, the search ends there instead of trying other outputs.
                        if (Marshal.QueryInterface(outputPointer, in Direct3DInterop.IidDxgiOutput1, out var output1Pointer) != 0
                            || output1Pointer == 0)
                        {
                            reason = "this display adapter is too old to offer desktop duplication";
                            return null;
                        }

                        try
                        {
                            var output1 = (Direct3DInterop.IDxgiOutput1)Marshal.GetObjectForIUnknown(output1Pointer);
                            var duplicateResult = output1.DuplicateOutput(device.DxgiDevice, out var duplicationPointer);
                            if (duplicateResult != 0 || duplicationPointer == 0)
                            {
                                // This one result code is reported as a duplicate use by this
                                // application. Every other failure is described from its HRESULT.
                                reason = duplicateResult == EInvalidArg
                                    ? "desktop duplication for this output is already in use by this application"
                                    : Direct3DInterop.DescribeHResult(duplicateResult);
                                // Only the listed result codes make the refusal transient. Any
                                // other failed DuplicateOutput is reported as lasting.
                                transientRefusal = duplicateResult is EAccessDenied
                                    or EInvalidArg or DxgiErrorNotCurrentlyAvailable
                                    or DxgiErrorAccessLost or DxgiErrorSessionDisconnected;
                                return null;
                            }

                            try
                            {
                                // The runtime wrapper takes its own reference, so the one handed out by
                                // DuplicateOutput is released once the wrapper exists.
                                return (Direct3DInterop.IDxgiOutputDuplication)Marshal.GetObjectForIUnknown(duplicationPointer);
                            }
                            finally
                            {
                                Marshal.Release(duplicationPointer);
                            }
                        }
                        finally
                        {
                            Marshal.Release(output1Pointer);
                        }
                    }
                    finally
                    {
                        // Each enumerated output pointer is released, including the ones skipped
                        // by continue, because the finally runs on those paths too.
                        Marshal.Release(outputPointer);
                    }
                }

                return null;
            }
            finally
            {
                Marshal.Release(adapterPointer);
            }
        }
        catch (COMException exception)
        {
            reason = "the display adapter refused: " + exception.Message;
            return null;
        }
    }
}
