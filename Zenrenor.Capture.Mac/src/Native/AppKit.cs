using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>AppKit reached through the runtime: the framework, and NSWindows from platform handles.</summary>
[SupportedOSPlatform("macos")]
internal static class AppKit
{
    private const string Library = "/System/Library/Frameworks/AppKit.framework/AppKit";

    private static readonly Lazy<bool> Loaded = new(() =>
    {
        ObjC.LoadFramework(Library);
        return ObjC.Class("NSApplication") != 0;
    });

    internal static bool Available => Loaded.Value;

    /// <summary>
    /// The NSWindow behind a top-level handle, which may be the window itself or its content
    /// view; zero when it is neither.
    /// </summary>
    internal static nint WindowOf(nint handle)
    {
        if (handle == 0 || !Available) return 0;
        if (ObjC.SendBool1(handle, ObjC.Sel("isKindOfClass:"), ObjC.Class("NSWindow"))) return handle;
        if (ObjC.SendBool1(handle, ObjC.Sel("isKindOfClass:"), ObjC.Class("NSView"))) return ObjC.Send(handle, ObjC.Sel("window"));
        return 0;
    }

    internal static nint SharedWorkspace => ObjC.Send(ObjC.Class("NSWorkspace"), ObjC.Sel("sharedWorkspace"));
}
