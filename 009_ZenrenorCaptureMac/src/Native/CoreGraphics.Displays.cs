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
