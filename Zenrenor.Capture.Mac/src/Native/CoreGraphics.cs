/*
 * Declares the CoreGraphics entry points for display geometry, screen and window image capture,
 * window enumeration, bitmap rendering and screen-capture permission. It also defines a CGRect
 * value type in the native layout and the flag constants these calls take. Handles returned from
 * Copy and Create functions belong to the caller and are freed with the matching Release call:
 * CGImageRelease, CGContextRelease, CGColorSpaceRelease, CGDisplayModeRelease, or CFRelease for
 * window-info arrays.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>
/// Fields are declared in native order so the struct can be passed to and returned from the
/// bindings by value.
/// </summary>
internal struct CGRect
{
    public CGPoint Origin;
    public CGSize Size;

    public CGRect(double x, double y, double width, double height)
    {
        Origin = new CGPoint { X = x, Y = y };
        Size = new CGSize { Width = width, Height = height };
    }

    /// <summary>
    /// This is the same value as CoreGraphics' CGRectNull: an infinite origin with zero size, not
    /// an empty rectangle at the origin.
    /// </summary>
    public static CGRect Null => new CGRect(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
}

// P/Invoke bindings for macOS CoreGraphics (Quartz display capture + window list).
[SupportedOSPlatform("macos")]
internal static unsafe partial class CoreGraphics
{
    internal const string Library = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    internal const uint AlphaPremultipliedFirst = 2;
    internal const uint ByteOrder32Little = 8192;        // kCGBitmapByteOrder32Little
    /// <summary>
    /// With 32 bits per pixel, little-endian order plus alpha-first places bytes in memory as B, G,
    /// R, A.
    /// </summary>
    internal const uint BgraPremultipliedFirstLittleEndian = AlphaPremultipliedFirst | ByteOrder32Little; // 8194

    internal const uint WindowListOptionAll = 0;
    /// <summary>
    /// The on-screen, below-window and including-window options are bits that can be ORed together.
    /// The option value 0 lists every window.
    /// </summary>
    internal const uint WindowListOptionOnScreenOnly = 1 << 0;
    internal const uint WindowListOptionOnScreenBelowWindow = 1 << 2;
    internal const uint WindowListOptionIncludingWindow = 1 << 3;
    internal const uint WindowListExcludeDesktopElements = 1 << 4;
    /// <summary>
    /// Passed as the window argument when the chosen list option does not refer to a specific
    /// window.
    /// </summary>
    internal const uint NullWindowId = 0;
    internal const uint ImageDefault = 0;
    /// <summary>
    /// Asks for the window's own bounds, leaving out its shadow framing.
    /// </summary>
    internal const uint ImageBoundsIgnoreFraming = 1 << 0;

    [LibraryImport(Library)]
    internal static partial int CGWindowLevelForKey(int key);

    [LibraryImport(Library)]
    internal static partial uint CGMainDisplayID();

    [LibraryImport(Library)]
    internal static partial CGRect CGDisplayBounds(uint display);

    /// <summary>
    /// These report the display's pixel size. The display-mode width and height below are in
    /// points, so comparing the two gives the backing scale: a mode 1440 wide with a pixel width of
    /// 2880 gives a scale of 2.
    /// </summary>
    [LibraryImport(Library)]
    internal static partial nuint CGDisplayPixelsWide(uint display);

    [LibraryImport(Library)]
    internal static partial nuint CGDisplayPixelsHigh(uint display);

    [LibraryImport(Library)]
    internal static partial IntPtr CGDisplayCopyDisplayMode(uint display);

    [LibraryImport(Library)]
    internal static partial void CGDisplayModeRelease(IntPtr mode);

    [LibraryImport(Library)]
    internal static partial nuint CGDisplayModeGetWidth(IntPtr mode);

    [LibraryImport(Library)]
    internal static partial nuint CGDisplayModeGetHeight(IntPtr mode);

    [LibraryImport(Library)]
    internal static partial nuint CGDisplayModeGetPixelWidth(IntPtr mode);

    [LibraryImport(Library)]
    internal static partial nuint CGDisplayModeGetPixelHeight(IntPtr mode);

    [LibraryImport(Library)]
    internal static partial IntPtr CGDisplayCreateImage(uint displayId);

    [LibraryImport(Library)]
    internal static partial IntPtr CGDisplayCreateImageForRect(uint displayId, CGRect rect);

    [LibraryImport(Library)]
    internal static partial IntPtr CGWindowListCreateImage(CGRect screenBounds, uint listOption, uint windowId, uint imageOption);

    [LibraryImport(Library)]
    internal static partial IntPtr CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);

    /// <summary>
    /// The window array is a CFArray of window ids, as built with CFArrayCreate.
    /// </summary>
    [LibraryImport(Library)]
    internal static partial IntPtr CGWindowListCreateImageFromArray(CGRect screenBounds, IntPtr windowArray, uint imageOption);

    [LibraryImport(Library)]
    internal static partial nuint CGImageGetWidth(IntPtr image);

    [LibraryImport(Library)]
    internal static partial nuint CGImageGetHeight(IntPtr image);

    [LibraryImport(Library)]
    internal static partial void CGImageRelease(IntPtr image);

    [LibraryImport(Library)]
    internal static partial IntPtr CGImageRetain(IntPtr image);

    [LibraryImport(Library)]
    internal static partial IntPtr CGColorSpaceCreateDeviceRGB();

    [LibraryImport(Library)]
    internal static partial void CGColorSpaceRelease(IntPtr space);

    /// <summary>
    /// With zero for data, CoreGraphics allocates the pixel buffer. For 32-bit pixels, bytesPerRow
    /// must be at least width × 4, which is 7680 for a 1920-pixel width.
    /// </summary>
    [LibraryImport(Library)]
    internal static partial IntPtr CGBitmapContextCreate(
        IntPtr data, nuint width, nuint height, nuint bitsPerComponent, nuint bytesPerRow,
        IntPtr space, uint bitmapInfo);

    [LibraryImport(Library)]
    internal static partial void CGContextDrawImage(IntPtr context, CGRect rect, IntPtr image);

    [LibraryImport(Library)]
    internal static partial void CGContextRelease(IntPtr context);

    /// <summary>
    /// Returns a CGError, where 0 means success. displayCount receives the number of ids written,
    /// up to maxDisplays.
    /// </summary>
    [LibraryImport(Library)]
    internal static partial int CGGetActiveDisplayList(uint maxDisplays, [Out] uint[] activeDisplays, out uint displayCount);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool CGRectMakeWithDictionaryRepresentation(IntPtr dictionary, out CGRect rect);

    /// <summary>
    /// Checks the current permission without prompting. CGRequestScreenCaptureAccess may show the
    /// system prompt.
    /// </summary>
    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool CGPreflightScreenCaptureAccess();

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool CGRequestScreenCaptureAccess();
}
