using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;

namespace Zenrenor.Capture.Mac;

/// <summary>Keeps a window on every Space, and lifts it above the menu bar.</summary>
[SupportedOSPlatform("macos")]
public static class MacSpaces
{
    // NSWindowCollectionBehavior.
    private const long CanJoinAllSpaces = 1 << 0;
    private const long MoveToActiveSpace = 1 << 1;
    private const long FullScreenAuxiliary = 1 << 8;

    /// <summary>The window shows on every Space, full-screen ones included.</summary>
    public static void JoinAllSpaces(nint nsWindow)
    {
        var window = AppKit.WindowOf(nsWindow);
        if (window == 0) return;
        long behaviour = ObjC.Send(window, ObjC.Sel("collectionBehavior"));
        // Joining every Space and following the active one are exclusive.
        behaviour = (behaviour & ~MoveToActiveSpace) | CanJoinAllSpaces | FullScreenAuxiliary;
        ObjC.Send(window, ObjC.Sel("setCollectionBehavior:"), (nint)behaviour);
    }

    /// <summary>Puts the window one level above the menu bar, so it can cover the whole display.</summary>
    public static void RaiseAboveMenuBar(nint nsWindow)
    {
        var window = AppKit.WindowOf(nsWindow);
        if (window == 0) return;
        ObjC.Send(window, ObjC.Sel("setLevel:"), CoreGraphics.CGWindowLevelForKey(CoreGraphics.MainMenuWindowLevelKey) + 1);
    }
}

/// <summary>Where a window sits among the window server's levels.</summary>
[SupportedOSPlatform("macos")]
public static class MacWindowLevel
{
    /// <summary>True when the window floats above normal windows.</summary>
    public static bool IsAboveNormalWindows(nint nsWindow)
    {
        var window = AppKit.WindowOf(nsWindow);
        return window != 0
            && ObjC.Send(window, ObjC.Sel("level")) > CoreGraphics.CGWindowLevelForKey(CoreGraphics.NormalWindowLevelKey);
    }
}

/// <summary>Lets mouse events pass through a window to whatever is beneath it.</summary>
[SupportedOSPlatform("macos")]
public static class MacClickThrough
{
    /// <summary>True when the window now ignores the mouse.</summary>
    public static bool Apply(nint nsWindow)
    {
        var window = AppKit.WindowOf(nsWindow);
        if (window == 0) return false;
        ObjC.SendSetBool(window, ObjC.Sel("setIgnoresMouseEvents:"), true);
        return ObjC.SendBool(window, ObjC.Sel("ignoresMouseEvents"));
    }
}
