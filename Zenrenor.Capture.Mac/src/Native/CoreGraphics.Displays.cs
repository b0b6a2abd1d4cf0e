using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Mac.Native;

// Display reconfiguration, the pointer, window levels and the window-list keys not in WindowKeys.
internal static unsafe partial class CoreGraphics
{
    /// <summary>CGWindowListOption values, as the window-list calls take them.</summary>
    internal static class CGWindowListOption
    {
        internal const uint OnScreenOnly = WindowListOptionOnScreenOnly;
        internal const uint IncludingWindow = WindowListOptionIncludingWindow;
        internal const uint ExcludeDesktopElements = WindowListExcludeDesktopElements;
    }

    // CGWindowLevelKey.
    internal const int NormalWindowLevelKey = 4;
    internal const int MainMenuWindowLevelKey = 8;

    // kCGDisplayBeginConfigurationFlag: the first of the two callbacks of a change.
    internal const uint DisplayBeginConfigurationFlag = 1;

    // kCGWindowSharingNone.
    internal const long WindowSharingNone = 0;

    [LibraryImport(Library)]
    internal static partial int CGDisplayRegisterReconfigurationCallback(delegate* unmanaged<uint, uint, IntPtr, void> callback, IntPtr userInfo);

    [LibraryImport(Library)]
    internal static partial IntPtr CGEventCreate(IntPtr source);

    [LibraryImport(Library)]
    internal static partial CGPoint CGEventGetLocation(IntPtr cgEvent);

    [LibraryImport(Library)]
    internal static partial IntPtr CGBitmapContextCreateImage(IntPtr context);

    [LibraryImport(Library)]
    internal static partial IntPtr CGBitmapContextGetData(IntPtr context);

    [LibraryImport(Library)]
    internal static partial nuint CGBitmapContextGetBytesPerRow(IntPtr context);

    /// <summary>
    /// A +1 CGImage holding a copy of the bitmap's pixels. The pixels go into memory the context
    /// owns, because the image may share that memory after the context is gone.
    /// </summary>
    internal static IntPtr CreateImage(SkiaSharp.SKBitmap bitmap)
    {
        using var bgra = bitmap.ColorType == SkiaSharp.SKColorType.Bgra8888 && bitmap.AlphaType == SkiaSharp.SKAlphaType.Premul
            ? null
            : bitmap.Copy(SkiaSharp.SKColorType.Bgra8888);
        var source = bgra ?? bitmap;
        if (source is null || source.Width <= 0 || source.Height <= 0) return IntPtr.Zero;

        var space = CGColorSpaceCreateDeviceRGB();
        var context = CGBitmapContextCreate(IntPtr.Zero, (nuint)source.Width, (nuint)source.Height, 8, 0, space, BgraPremultipliedFirstLittleEndian);
        CGColorSpaceRelease(space);
        if (context == IntPtr.Zero) return IntPtr.Zero;
        try
        {
            var target = CGBitmapContextGetData(context);
            var stride = (int)CGBitmapContextGetBytesPerRow(context);
            var rowBytes = source.Width * 4;
            var pixels = source.GetPixels();
            for (int row = 0; row < source.Height; row++)
                Buffer.MemoryCopy((void*)(pixels + row * source.RowBytes), (void*)(target + row * stride), stride, rowBytes);
            return CGBitmapContextCreateImage(context);
        }
        finally
        {
            CGContextRelease(context);
        }
    }

    /// <summary>The pointer in global display points, origin at the top left of the main display.</summary>
    internal static CGPoint PointerLocation()
    {
        var cgEvent = CGEventCreate(IntPtr.Zero);
        if (cgEvent == IntPtr.Zero) return default;
        try { return CGEventGetLocation(cgEvent); }
        finally { CoreFoundation.CFRelease(cgEvent); }
    }

    /// <summary>A window-list key by its exported name, or a CFString of the name when it is not exported.</summary>
    internal static IntPtr WindowKey(string symbol)
    {
        var key = CoreFoundation.Exported(Library, symbol);
        return key != IntPtr.Zero ? key : CoreFoundation.CreateString(symbol);
    }

    internal static readonly IntPtr SharingStateKey = WindowKey("kCGWindowSharingState");
    internal static readonly IntPtr IsOnscreenKey = WindowKey("kCGWindowIsOnscreen");
}
