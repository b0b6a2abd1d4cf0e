/*
 * Takes one still image through ScreenCaptureKit and returns it in a ScreenCaptureKitGrab. The
 * framework is probed once, and only on macOS 14 or later. WithContent fetches the shareable
 * content with a bounded wait, runs Display or Window on it, and releases it afterwards. Display
 * and Window find the requested target by id and build a content filter. Shoot sets up a stream
 * configuration, asks the screenshot manager for the image, and releases both the filter and the
 * configuration whatever happens.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>
/// The paths below fill either TimedOut, NotOffered, or the completion's image and error fields, so
/// callers should test TimedOut and NotOffered before trusting Image.
/// </summary>
internal sealed record ScreenCaptureKitGrab(
    nint Image,           // CGImageRef, +1, zero when the grab produced nothing
    string? ErrorDomain,  // NSError from the completion handler
    long ErrorCode,
    bool TimedOut,
    string? NotOffered)   // why it could not be asked at all
{
    /// <summary>
    /// Used by every path that stops before any capture call is made; all other fields stay zero or
    /// false.
    /// </summary>
    public static ScreenCaptureKitGrab Offered(string why)
        => new(0, null, 0, false, why);
}

/// <summary>
/// ScreenCaptureKit's one-frame capture entry points.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class ScreenCaptureKitCore : IScreenCaptureKitCore
{
    private const string FrameworkPath =
        "/System/Library/Frameworks/ScreenCaptureKit.framework/ScreenCaptureKit";

    /// <summary>
    /// Evaluated once per process. If the OS version is too old, any of the four classes is
    /// missing, or blocks are unavailable, Present stays false for good.
    /// </summary>
    private static readonly Lazy<bool> Loaded = new(() =>
    {
        if (!OperatingSystem.IsMacOSVersionAtLeast(14, 0, 0)) return false;
        ObjC.LoadFramework(FrameworkPath);
        return ObjC.Class("SCScreenshotManager") != 0
            && ObjC.Class("SCShareableContent") != 0
            && ObjC.Class("SCContentFilter") != 0
            && ObjC.Class("SCStreamConfiguration") != 0
            && ObjCBlock.Available;
    });

    /// <summary>
    /// The exported symbol is the address of a variable holding the NSString pointer, so one extra
    /// ReadIntPtr is needed before the string can be read.
    /// </summary>
    private static readonly Lazy<string?> Domain = new(() =>
    {
        if (!Loaded.Value) return null;
        nint symbol = ObjC.Symbol("SCStreamErrorDomain");
        return symbol == 0 ? null : ObjCCompletion.ReadNSString(Marshal.ReadIntPtr(symbol));
    });

    public bool Present => Loaded.Value;
    public string? ErrorDomain => Domain.Value;

    /// <summary>
    /// The two flags are excludingDesktopWindows false and onScreenWindowsOnly true. WithContent
    /// releases the returned object, so the result is treated as owned by the caller.
    /// </summary>
    internal static ObjCCompletionResult ShareableContent() => ObjCCompletion.Call(
        block => ObjC.SendBoolBoolPointer(
            ObjC.Class("SCShareableContent"),
            ObjC.Sel("getShareableContentExcludingDesktopWindows:onScreenWindowsOnly:completionHandler:"),
            false, true, block),
        Retain,
        Release,
        ContentTimeout);

    // 0 when the content offers none of ours.
    internal static nint OurApplication(nint content)
        => Find(ObjC.Send(content, ObjC.Sel("applications")), "processID",
                (uint)Environment.ProcessId);

    public ScreenCaptureKitGrab Display(uint displayId, CGRect? sourcePoints,
                                        int width, int height, bool showsCursor)
        => WithContent(content =>
        {
            nint display = Find(ObjC.Send(content, ObjC.Sel("displays")),
                                "displayID", displayId);
            if (display == 0)
                return ScreenCaptureKitGrab.Offered($"display {displayId} was not offered");

            // This process's own application is excluded when the content lists it; otherwise an
            // empty array keeps the filter initializer valid.
            nint us = OurApplication(content);
            nint excluding = us != 0 ? ObjC.ArrayWith(us) : EmptyArray();
            return Shoot(
                ObjC.Send(ObjC.Send(ObjC.Class("SCContentFilter"), ObjC.Sel("alloc")),
                          ObjC.Sel("initWithDisplay:excludingApplications:exceptingWindows:"),
                          display, excluding, MacCaptureReadmission.ExceptingWindows(content)),
                width, height, showsCursor, sourcePoints, ignoreShadows: false);
        });

    /// <summary>
    /// A desktop-independent window filter takes no source rectangle, and shadows are dropped for
    /// single-window shots.
    /// </summary>
    public ScreenCaptureKitGrab Window(uint windowId, int width, int height, bool showsCursor)
        => WithContent(content =>
        {
            nint window = Find(ObjC.Send(content, ObjC.Sel("windows")), "windowID", windowId);
            if (window == 0)
                return ScreenCaptureKitGrab.Offered($"window {windowId} was not offered");

            return Shoot(
                ObjC.Send(ObjC.Send(ObjC.Class("SCContentFilter"), ObjC.Sel("alloc")),
                          ObjC.Sel("initWithDesktopIndependentWindow:"), window),
                width, height, showsCursor, null, ignoreShadows: true);
        });

    /// <summary>
    /// Fetches the shareable content inside an autorelease pool, hands it to
    /// <paramref name="use"/> and releases it afterwards.
    /// </summary>
    private ScreenCaptureKitGrab WithContent(Func<nint, ScreenCaptureKitGrab> use)
    {
        if (!Present)
            return ScreenCaptureKitGrab.Offered("ScreenCaptureKit is not available");

        return ObjC.InPool<ScreenCaptureKitGrab>(() =>
        {
            var content = ShareableContent();
            // A timeout carries no error, so it is reported separately before the null-result
            // check.
            if (content.TimedOut)
                return new(0, null, 0, TimedOut: true, null);
            if (content.Result == 0)
                return new(0, content.ErrorDomain, content.ErrorCode, false, null);

            // The content is released even if use throws, and use must not keep it beyond this
            // call.
            try { return use(content.Result); }
            finally { Release(content.Result); }
        });
    }

    internal static bool Available => Loaded.Value;

    /// <summary>
    /// Takes ownership of filter: every return path, including a failed configuration, releases it.
    /// </summary>
    private static ScreenCaptureKitGrab Shoot(
        nint filter, int width, int height, bool showsCursor,
        CGRect? sourcePoints, bool ignoreShadows)
    {
        if (filter == 0)
            return ScreenCaptureKitGrab.Offered("the content filter could not be built");

        nint config = ObjC.Send(ObjC.Send(ObjC.Class("SCStreamConfiguration"),
                                          ObjC.Sel("alloc")), ObjC.Sel("init"));
        if (config == 0)
        {
            Release(filter);
            return ScreenCaptureKitGrab.Offered("the stream configuration could not be built");
        }

        try
        {
            ObjC.Send(config, ObjC.Sel("setWidth:"), (nint)width);
            ObjC.Send(config, ObjC.Sel("setHeight:"), (nint)height);
            if (sourcePoints is { } source)
                ObjC.SendSetRect(config, ObjC.Sel("setSourceRect:"), source);
            ObjC.SendSetBool(config, ObjC.Sel("setShowsCursor:"), showsCursor);
            // The constant 1 is the ScreenCaptureKit value for best capture resolution.
            ObjC.Send(config, ObjC.Sel("setCaptureResolution:"), CaptureResolutionBest);
            if (ignoreShadows)
                ObjC.SendSetBool(config, ObjC.Sel("setIgnoreShadowsSingleWindow:"), true);

            // CGImageRetain and CGImageRelease manage the CGImage, and the image ends up in the
            // record at +1 for the caller to release.
            var grabbed = ObjCCompletion.Call(
                block => ObjC.SendVoid3(ObjC.Class("SCScreenshotManager"),
                                        ObjC.Sel("captureImageWithFilter:configuration:completionHandler:"),
                                        filter, config, block),
                CoreGraphics.CGImageRetain, CoreGraphics.CGImageRelease, ImageTimeout);

            return grabbed.TimedOut
                ? new(0, null, 0, TimedOut: true, null)
                : new(grabbed.Result, grabbed.ErrorDomain, grabbed.ErrorCode, false, null);
        }
        finally
        {
            Release(config);
            Release(filter);
        }
    }

    /// <summary>
    /// A linear scan comparing the property's value, truncated to uint, with wanted. For example, a
    /// displays array of two entries whose displayID values are 1 and 5, searched for 5, returns
    /// the second entry. A null array or no match gives 0.
    /// </summary>
    internal static nint Find(nint array, string property, uint wanted)
    {
        if (array == 0) return 0;
        long count = ObjC.Send(array, ObjC.Sel("count"));
        nint selector = ObjC.Sel(property);
        for (long i = 0; i < count; i++)
        {
            nint entry = ObjC.Send(array, ObjC.Sel("objectAtIndex:"), (nint)i);
            if (entry != 0 && (uint)ObjC.Send(entry, selector) == wanted)
                return entry;
        }
        return 0;
    }

    internal static nint EmptyArray() => ObjC.Send(ObjC.Class("NSArray"), ObjC.Sel("array"));

    private static nint Retain(nint value) => ObjC.Send(value, ObjC.Sel("retain"));
    /// <summary>
    /// Accepts zero, so cleanup paths can release fields that were never set.
    /// </summary>
    internal static void Release(nint value) { if (value != 0) ObjC.Send(value, ObjC.Sel("release")); }

    /// <summary>
    /// Image capture gets the longer bound of the two.
    /// </summary>
    internal static readonly TimeSpan ContentTimeout = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan ImageTimeout = TimeSpan.FromSeconds(5);

    // SCCaptureResolutionBest.
    private const nint CaptureResolutionBest = 1;
}
