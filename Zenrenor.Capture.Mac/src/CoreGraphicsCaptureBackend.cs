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
/// Capture through the Quartz window list: any rectangle of the desktop, a display, or one window
/// by its number. It works on every macOS this app supports, but Apple deprecated these calls in
/// macOS 14, so ScreenCaptureKit comes first and this serves beneath it and for recording.
/// Regions and displays are composed from every on-screen window except this app's own.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class CoreGraphicsCaptureBackend : ICaptureBackend
{
    private readonly MacDisplayTopology _topology;
    private readonly IScreenRecordingPermission _permission = new MacScreenRecordingPermission();

    public CoreGraphicsCaptureBackend(MacDisplayTopology topology)
    {
        _topology = topology ?? throw new ArgumentNullException(nameof(topology));
    }

    public string Name => "CoreGraphics";

    public bool IsAvailable => _topology.Monitors.Count > 0;

    public int Priority => 10;

    public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (ScreenRecordingRefusal.For(_permission) is { } refusal) return refusal;

        if (region.IsEmpty)
            return CaptureResult.Fail(CaptureFailure.InvalidRegion, "The selection was empty.");
        if (region.Area > options.MaxPixels)
            return CaptureResult.Fail(CaptureFailure.OutOfMemory, $"The selection is {region.Area:N0} pixels, over the {options.MaxPixels:N0} limit.");

        var monitor = ScreenCaptureKitBackend.DisplayFor(_topology, region, options) ?? _topology.Primary;
        if (monitor is null)
            return CaptureResult.Fail(CaptureFailure.DisplayUnavailable, "No display is attached.");

        // Points are pixels over the display's scale; the grab is widened to whole points and the
        // selection cut back out of it.
        var scale = MacDisplayTopology.ScaleOf(monitor);
        var aligned = PointAlignedRegion.For(region, scale, monitor.Bounds);
        var grab = aligned.Grab;
        var points = new CGRect(grab.X / scale, grab.Y / scale, grab.Width / scale, grab.Height / scale);
        return aligned.CutFrom(Finish(GrabScreen(points), grab.Width, grab.Height, options.Mode, monitor, null, "region"));
    }

    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(monitorId);
        if (ScreenRecordingRefusal.For(_permission) is { } refusal) return refusal;

        var monitor = _topology.Monitors.FirstOrDefault(m => m.Id == monitorId);
        if (monitor is null) return CaptureResult.Fail(CaptureFailure.WindowNotFound, $"Display {monitorId} is no longer attached.");
        if (!uint.TryParse(monitorId, CultureInfo.InvariantCulture, out var displayId))
            return CaptureResult.Fail(CaptureFailure.Unsupported, $"Display id '{monitorId}' is not a display number.");

        var image = GrabScreen(CoreGraphicsNative.CGDisplayBounds(displayId));
        return Finish(image, monitor.Bounds.Width, monitor.Bounds.Height,
            options.Mode == CaptureMode.Auto ? CaptureMode.Display : options.Mode, monitor, monitorId, "display");
    }

    public CaptureResult CaptureWindow(IntPtr windowHandle, CaptureOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (ScreenRecordingRefusal.For(_permission) is { } refusal) return refusal;
        if (windowHandle == IntPtr.Zero)
            return CaptureResult.Fail(CaptureFailure.WindowNotFound, "No window was identified.");

        var windowId = (uint)windowHandle.ToInt64();
        // Without the framing option the window's shadow comes with it.
        var image = CoreGraphicsNative.CGWindowListCreateImage(CGRect.Null, CoreGraphicsNative.CGWindowListOption.IncludingWindow, windowId,
            options.IncludeWindowShadow ? CoreGraphicsNative.ImageDefault : CoreGraphicsNative.ImageBoundsIgnoreFraming);
        if (image == IntPtr.Zero)
            return CaptureResult.Fail(CaptureFailure.WindowGone, $"Window {windowId} is no longer on screen.");

        return Finish(image, 0, 0, CaptureMode.Window, WindowDisplay(windowId) ?? _topology.Primary, null, "window");
    }

    /// <summary>The display holding the window's centre, for the metadata.</summary>
    private MonitorInfo? WindowDisplay(uint windowId)
    {
        var list = CoreGraphicsNative.CGWindowListCopyWindowInfo(CoreGraphicsNative.CGWindowListOption.IncludingWindow, windowId);
        if (list == IntPtr.Zero) return null;
        try
        {
            if (CoreFoundationNative.CFArrayGetCount(list) < 1) return null;
            var bounds = CoreFoundationNative.CFDictionaryGetValue(CoreFoundationNative.CFArrayGetValueAtIndex(list, 0), CoreFoundationNative.WindowKeys.Bounds);
            if (bounds == IntPtr.Zero || !CoreGraphicsNative.CGRectMakeWithDictionaryRepresentation(bounds, out var frame)) return null;
            return MacDisplayTopology.MonitorAtPoints(_topology.Monitors, frame.Origin.X + frame.Size.Width / 2, frame.Origin.Y + frame.Size.Height / 2);
        }
        finally
        {
            CoreFoundationNative.CFRelease(list);
        }
    }

    /// <summary>
    /// A 32-bit BGRA premultiplied copy of a CGImage, drawn through a bitmap context over the
    /// bitmap's own pixels; null when the image has no size or the context cannot be made.
    /// </summary>
    internal static SKBitmap? ToSkBitmap(nint cgImage)
    {
        if (cgImage == 0) return null;
        var width = (int)CoreGraphicsNative.CGImageGetWidth(cgImage);
        var height = (int)CoreGraphicsNative.CGImageGetHeight(cgImage);
        if (width <= 0 || height <= 0) return null;

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var space = CoreGraphicsNative.CGColorSpaceCreateDeviceRGB();
        try
        {
            var context = CoreGraphicsNative.CGBitmapContextCreate(bitmap.GetPixels(), (nuint)width, (nuint)height, 8,
                (nuint)bitmap.RowBytes, space, CoreGraphicsNative.BgraPremultipliedFirstLittleEndian);
            if (context == IntPtr.Zero)
            {
                bitmap.Dispose();
                return null;
            }
            try
            {
                CoreGraphicsNative.CGContextDrawImage(context, new CGRect(0, 0, width, height), cgImage);
            }
            finally
            {
                CoreGraphicsNative.CGContextRelease(context);
            }
            bitmap.NotifyPixelsChanged();
            return bitmap;
        }
        finally
        {
            CoreGraphicsNative.CGColorSpaceRelease(space);
        }
    }

    /// <summary>
    /// The on-screen windows inside a rectangle of global points, composed without this
    /// process's own windows (readmitted ones excepted). +1 CGImage or zero.
    /// </summary>
    private static IntPtr GrabScreen(CGRect points)
    {
        var list = CoreGraphicsNative.CGWindowListCopyWindowInfo(CoreGraphicsNative.CGWindowListOption.OnScreenOnly, CoreGraphicsNative.NullWindowId);
        if (list == IntPtr.Zero) return IntPtr.Zero;
        var windows = new List<IntPtr>();
        try
        {
            var count = CoreFoundationNative.CFArrayGetCount(list);
            for (nint i = 0; i < count; i++)
            {
                var info = CoreFoundationNative.CFArrayGetValueAtIndex(list, i);
                if (CoreFoundationNative.GetInt64(info, CoreFoundationNative.WindowKeys.Number) is not { } number) continue;
                var own = CoreFoundationNative.GetInt64(info, CoreFoundationNative.WindowKeys.OwnerPid) == Environment.ProcessId;
                if (!own || MacCaptureReadmission.IsReadmitted((uint)number))
                    windows.Add((IntPtr)number);
            }
        }
        finally
        {
            CoreFoundationNative.CFRelease(list);
        }

        // The window list holds CGWindowIDs as pointer-sized values, so no callbacks are given.
        var array = CoreFoundationNative.CFArrayCreate(IntPtr.Zero, [.. windows], windows.Count, IntPtr.Zero);
        if (array == IntPtr.Zero) return IntPtr.Zero;
        try
        {
            return CoreGraphicsNative.CGWindowListCreateImageFromArray(points, array, CoreGraphicsNative.ImageDefault);
        }
        finally
        {
            CoreFoundationNative.CFRelease(array);
        }
    }

    /// <summary>
    /// Turns a grabbed image into a result and releases it. With a wanted size, an image that came
    /// back at another scale (a grab across displays of different densities) is resampled to it.
    /// </summary>
    private CaptureResult Finish(IntPtr image, int width, int height, CaptureMode mode, MonitorInfo? monitor, string? monitorId, string what)
    {
        if (image == IntPtr.Zero)
            return CaptureResult.Fail(CaptureFailure.Unknown, $"macOS returned no picture of the {what}.");
        SKBitmap? bitmap;
        try
        {
            bitmap = ToSkBitmap(image);
        }
        finally
        {
            CoreGraphicsNative.CGImageRelease(image);
        }
        if (bitmap is null) return CaptureResult.Fail(CaptureFailure.Unsupported, $"The pixels of the {what} could not be read.");

        if (width > 0 && height > 0 && (bitmap.Width != width || bitmap.Height != height))
        {
            var resized = bitmap.Resize(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), SKFilterQuality.High);
            bitmap.Dispose();
            if (resized is null) return CaptureResult.Fail(CaptureFailure.Unsupported, $"The picture of the {what} could not be scaled.");
            bitmap = resized;
        }

        return CaptureResult.Ok(bitmap, new CaptureMetadata
        {
            CreatedUtc = DateTimeOffset.UtcNow,
            Mode = mode,
            Width = bitmap.Width,
            Height = bitmap.Height,
            Dpi = monitor?.Dpi ?? 96,
            MonitorId = monitorId ?? monitor?.Id,
            CaptureBackend = Name,
        });
    }
}
