/*
 * Captures a screen region, a whole display or one window through an injected ScreenCaptureKit
 * core, and turns each native grab into a capture result. Every public capture first asks
 * ScreenRecordingRefusal whether permission is missing, and returns that refusal before the core
 * is called. Region and display captures resolve a monitor from the topology and parse its id as a
 * numeric display id. Window captures read the window's frame through CoreGraphics to size the
 * output. All three pass the grab to Finish, which converts and releases any returned image, or
 * otherwise uses Classify to pick a fallback, permission or fail-closed result.
 */
using System.Globalization;
using System.Runtime.Versioning;
using SkiaSharp;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using CoreGraphicsNative = Zenrenor.Capture.Mac.Native.CoreGraphics;
using CoreFoundationNative = Zenrenor.Capture.Mac.Native.CoreFoundation;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// Capture backend built on ScreenCaptureKit. Regions and displays are captured from one display
/// at a time; windows are captured by their window id. A failed grab is sorted by
/// <see cref="Classify"/> into a fallback, a permission refusal, or a failure that captures nothing.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class ScreenCaptureKitBackend : ICaptureBackend
{
    /// <summary>ScreenCaptureKit error codes after which another backend may try.</summary>
    internal static readonly IReadOnlySet<long> FallbackCodes = new HashSet<long>
    {
        -3802,
        -3804,
        -3805,
        -3806,
        -3811,
        -3812,
        -3813,
        -3814,
        -3815,
        -3823,
    };

    /// <summary>ScreenCaptureKit error codes that mean screen recording was refused.</summary>
    internal static readonly IReadOnlySet<long> DeniedCodes = new HashSet<long>
    {
        -3801,
        -3803,
    };

    private readonly IDisplayTopology _topology;
    private readonly IScreenRecordingPermission _permission;
    private readonly IScreenCaptureKitCore _core;

    public ScreenCaptureKitBackend(IDisplayTopology topology, IScreenRecordingPermission permission)
        : this(topology, permission, new ScreenCaptureKitCore())
    {
    }

    /// <summary>
    /// Lets a caller supply the core directly; the public constructor builds a real
    /// ScreenCaptureKitCore and passes it here.
    /// </summary>
    internal ScreenCaptureKitBackend(IDisplayTopology topology, IScreenRecordingPermission permission, IScreenCaptureKitCore core)
    {
        _topology = topology ?? throw new ArgumentNullException(nameof(topology));
        _permission = permission ?? throw new ArgumentNullException(nameof(permission));
        _core = core ?? throw new ArgumentNullException(nameof(core));
    }

    public string Name => "ScreenCaptureKit";

    public int Priority => 20;

    /// <summary>
    /// True when ScreenCaptureKit is present, screen recording has not been refused, and at least
    /// one display is attached. A missing native library or entry point counts as unavailable.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            // Only the two native-loading exceptions are turned into false; any other exception
            // from the core, permission or topology still propagates.
            try
            {
                // Present is checked first, so the permission status and the monitor list are only
                // read when the core reports itself present.
                return _core.Present && _permission.Status != ScreenRecordingPermissionStatus.Denied && _topology.Monitors.Count > 0;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The permission check runs before the region is validated, so an empty region still
        // reports the refusal while permission is missing.
        var refusal = ScreenRecordingRefusal.For(_permission);
        if (refusal is not null) return refusal;

        if (region.IsEmpty)
            return CaptureResult.Fail(CaptureFailure.InvalidRegion, "The selection was empty.");
        // An oversized selection is reported as OutOfMemory before any native call; for example,
        // an area of 9,000,000 against a MaxPixels of 8,000,000 fails here.
        if (region.Area > options.MaxPixels)
            return CaptureResult.Fail(CaptureFailure.OutOfMemory, $"The selection is {region.Area:N0} pixels, over the {options.MaxPixels:N0} limit.");

        // Contains requires the whole region to lie inside that monitor's bounds, so a region
        // spanning two displays fails as Unsupported.
        var monitor = DisplayFor(_topology, region, options);
        if (monitor is null || !Contains(monitor.Bounds, region))
            return CaptureResult.Fail(CaptureFailure.Unsupported, "ScreenCaptureKit captures one display at a time and this region is not on one.");

        if (!uint.TryParse(monitor.Id, CultureInfo.InvariantCulture, out var displayId))
            return CaptureResult.Fail(CaptureFailure.Unsupported, $"Display id '{monitor.Id}' is not a display number.");

        // A zero or negative ScaleFactor falls back to 1, so the divisions below never divide by
        // zero.
        var scale = monitor.ScaleFactor > 0 ? monitor.ScaleFactor : 1;
        // From here on the grab uses aligned.Grab rather than region, and aligned.CutFrom is
        // applied to the finished result.
        var aligned = PointAlignedRegion.For(region, scale, monitor.Bounds);
        var grabRegion = aligned.Grab;

        // Converts pixel coordinates relative to the monitor origin into points by dividing by
        // scale. For a monitor at X 0 with scale 2, a grab at X 400 and 800 pixels wide gives a
        // point x of 200 and a width of 400, while the requested output stays 800 pixels wide.
        var sourceRect = new CGRect(
            (grabRegion.X - monitor.Bounds.X) / scale,
            (grabRegion.Y - monitor.Bounds.Y) / scale,
            grabRegion.Width / scale,
            grabRegion.Height / scale);
        var grab = _core.Display(displayId, sourceRect, grabRegion.Width, grabRegion.Height, options.IncludeCursor);
        return aligned.CutFrom(Finish(grab, options.Mode, monitor, null, "region"));
    }

    /// <summary>
    /// Uses the monitor named by options.MonitorId when ById finds one, otherwise the monitor under
    /// the region's top-left corner.
    /// </summary>
    internal static MonitorInfo? DisplayFor(IDisplayTopology topology, PhysicalRect region, CaptureOptions options)
        => DisplayLookup.ById(topology, options.MonitorId) ?? topology.MonitorAt(region.X, region.Y);

    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A blank monitorId throws instead of returning a failed result.
        ArgumentException.ThrowIfNullOrWhiteSpace(monitorId);

        var refusal = ScreenRecordingRefusal.For(_permission);
        if (refusal is not null) return refusal;

        // Ids must match exactly; a display that is gone is reported as WindowNotFound.
        var monitor = _topology.Monitors.FirstOrDefault(m => m.Id == monitorId);
        if (monitor is null) return CaptureResult.Fail(CaptureFailure.WindowNotFound, $"Display {monitorId} is no longer attached.");
        if (!uint.TryParse(monitorId, CultureInfo.InvariantCulture, out var displayId))
            return CaptureResult.Fail(CaptureFailure.Unsupported, $"Display id '{monitorId}' is not a display number.");

        // A null source rect with the monitor's bounds as the output size asks for the whole
        // display.
        var grab = _core.Display(displayId, null, monitor.Bounds.Width, monitor.Bounds.Height, options.IncludeCursor);
        // Auto becomes Display; any other requested mode is passed through unchanged.
        return Finish(grab, options.Mode == CaptureMode.Auto ? CaptureMode.Display : options.Mode,
            monitor, monitorId, "display");
    }

    public CaptureResult CaptureWindow(IntPtr windowHandle, CaptureOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var refusal = ScreenRecordingRefusal.For(_permission);
        if (refusal is not null) return refusal;

        if (windowHandle == IntPtr.Zero)
            return CaptureResult.Fail(CaptureFailure.WindowNotFound, "No window was identified.");

        // Shadow requests are refused here as Unsupported instead of being captured without the
        // shadow.
        if (options.IncludeWindowShadow)
            return CaptureResult.Fail(CaptureFailure.Unsupported, "Window shadows are left to CoreGraphics.");

        // The handle's value is used as the window id, cut down to 32 bits.
        var windowId = (uint)windowHandle.ToInt64();
        var frame = WindowFrame(windowId);
        if (frame is null) return CaptureResult.Fail(CaptureFailure.Unsupported, $"Window {windowId} has no readable frame.");

        var (bounds, monitor) = frame.Value;
        // The scale comes from the monitor under the window's centre, or 1 when there is none. For
        // example, a window 300.4 points wide at scale 2 gives 600.8, which rounds to 601 pixels.
        var scale = monitor?.ScaleFactor is > 0 ? monitor.ScaleFactor : 1;
        var width = (int)Math.Round(bounds.Size.Width * scale);
        var height = (int)Math.Round(bounds.Size.Height * scale);
        if (width <= 0 || height <= 0)
            return CaptureResult.Fail(CaptureFailure.Unsupported, $"Window {windowId} has no size.");

        var grab = _core.Window(windowId, width, height, options.IncludeCursor);
        // A window whose centre lies on no known monitor takes the primary monitor for its
        // metadata.
        return Finish(grab, CaptureMode.Window, monitor ?? _topology.Primary, null, "window");
    }

    private CaptureResult Finish(ScreenCaptureKitGrab grab, CaptureMode mode, MonitorInfo monitor, string? monitorId, string what)
    {
        // A non-zero image counts as success whatever the grab's error fields hold.
        if (grab.Image != IntPtr.Zero)
        {
            try
            {
                // The finally below releases grab.Image on every path, including a null bitmap or
                // an exception, so the image must not be released or used again after Finish.
                var bitmap = CoreGraphicsCaptureBackend.ToSkBitmap(grab.Image);
                if (bitmap is null) return CaptureResult.Fail(CaptureFailure.Unsupported, $"The pixels of the {what} could not be read.");
                var metadata = new CaptureMetadata
                {
                    CreatedUtc = DateTimeOffset.UtcNow,
                    Mode = mode,
                    Width = bitmap.Width,
                    Height = bitmap.Height,
                    Dpi = monitor?.Dpi ?? 96,
                    MonitorId = monitorId ?? monitor?.Id,
                    CaptureBackend = Name,
                };
                return CaptureResult.Ok(bitmap, metadata);
            }
            finally
            {
                CoreGraphicsNative.CGImageRelease(grab.Image);
            }
        }

        return Classify(grab, _core.ErrorDomain) switch
        {
            Outcome.Fallback => CaptureResult.Fail(CaptureFailure.Unsupported, $"ScreenCaptureKit could not capture the {what} ({Describe(grab)})."),
            Outcome.Denied => ScreenRecordingRefusal.For(_permission) ?? CaptureResult.Fail(
                CaptureFailure.PermissionDenied,
                "macOS refused ScreenSnip permission to record the screen. Allow it in System Settings > Privacy & Security > Screen Recording, then quit and reopen ScreenSnip."),
            _ => CaptureResult.Fail(
                CaptureFailure.Unknown,
                $"macOS refused the capture with an error {"ScreenSnip"} does not recognise " +
                $"({Describe(grab)}), so nothing was captured rather than risk saving a blank or " +
                "partial picture. Try again; if it keeps happening, check Screen Recording in System Settings > Privacy & Security."),
        };
    }

    /// <summary>What a failed grab means.</summary>
    internal enum Outcome { Fallback, Denied, FailClosed }

    /// <summary>
    /// Sorts a failed grab. A timeout, a capture that was not offered, or one of the fallback codes
    /// lets another backend try; one of the denied codes is a permission refusal; anything else
    /// fails closed rather than risk a blank or partial picture.
    /// </summary>
    /// <remarks>
    /// Codes are only read against ScreenCaptureKit's own error domain. A code from any other
    /// domain fails closed.
    /// </remarks>
    internal static Outcome Classify(ScreenCaptureKitGrab grab, string? scErrorDomain)
    {
        // Timeouts and captures that were not offered are checked first, so they fall back even
        // when an error code is also set.
        if (grab.TimedOut || grab.NotOffered is not null) return Outcome.Fallback;
        var domain = grab.ErrorDomain;
        // Both domains must be present and equal under ordinal comparison; for example, code -3801
        // from any other domain skips both sets and fails closed.
        if (domain is not null && scErrorDomain is not null && string.Equals(domain, scErrorDomain, StringComparison.Ordinal))
        {
            if (DeniedCodes.Contains(grab.ErrorCode)) return Outcome.Denied;
            if (FallbackCodes.Contains(grab.ErrorCode)) return Outcome.Fallback;
        }
        return Outcome.FailClosed;
    }

    /// <summary>
    /// A timeout takes precedence over a NotOffered reason, which takes precedence over the numeric
    /// error code.
    /// </summary>
    private static string Describe(ScreenCaptureKitGrab grab)
        => grab.TimedOut ? "it did not answer in time" : grab.NotOffered ?? $"error {grab.ErrorCode}";

    /// <summary>
    /// Edges are inclusive: with an outer X of 0 and width 1920, an inner X of 1820 and width 100
    /// ends at exactly 1920 and still counts as contained.
    /// </summary>
    private static bool Contains(PhysicalRect outer, PhysicalRect inner)
        => inner.X >= outer.X && inner.Y >= outer.Y
           && inner.X + inner.Width <= outer.X + outer.Width
           && inner.Y + inner.Height <= outer.Y + outer.Height;

    /// <summary>
    /// The window's bounds in Quartz point space, and the display its centre is on. CoreGraphics is
    /// used for the frame only.
    /// </summary>
    private (CGRect Bounds, MonitorInfo? Monitor)? WindowFrame(uint windowId)
    {
        // The snapshot is owned here and released in the finally on every return.
        var snapshot = CoreGraphicsNative.CGWindowListCopyWindowInfo(
            CoreGraphicsNative.CGWindowListOption.IncludingWindow, windowId);
        if (snapshot == IntPtr.Zero) return null;
        try
        {
            // Only the first entry of the snapshot is read.
            if (CoreFoundationNative.CFArrayGetCount(snapshot) < 1) return null;
            var entry = CoreFoundationNative.CFArrayGetValueAtIndex(snapshot, 0);
            if (entry == IntPtr.Zero) return null;
            var boundsValue = CoreFoundationNative.CFDictionaryGetValue(entry, CoreFoundationNative.WindowKeys.Bounds);
            if (boundsValue == IntPtr.Zero || !CoreGraphicsNative.CGRectMakeWithDictionaryRepresentation(boundsValue, out var bounds))
                return null;
            // The centre is computed in points and passed to MonitorAtPoints, which may return
            // null when no monitor contains it.
            var monitor = MacDisplayTopology.MonitorAtPoints(_topology.Monitors, bounds.Origin.X + bounds.Size.Width / 2, bounds.Origin.Y + bounds.Size.Height / 2);
            return (bounds, monitor);
        }
        finally
        {
            CoreFoundationNative.CFRelease(snapshot);
        }
    }
}
