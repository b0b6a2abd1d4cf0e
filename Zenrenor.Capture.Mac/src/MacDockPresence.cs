using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;

namespace Zenrenor.Capture.Mac;

/// <summary>Shows or hides the app's Dock icon by switching its activation policy.</summary>
[SupportedOSPlatform("macos")]
public static class MacDockPresence
{
    // NSApplicationActivationPolicy.
    private const nint Regular = 0;
    private const nint Accessory = 1;

    /// <summary>True when the Dock icon changed; false when it was already as asked.</summary>
    public static bool Show(bool visible)
    {
        if (!AppKit.Available) return false;
        var changed = false;
        Foundation.OnMainThread(() =>
        {
            var application = ObjC.Send(ObjC.Class("NSApplication"), ObjC.Sel("sharedApplication"));
            var wanted = visible ? Regular : Accessory;
            if (ObjC.Send(application, ObjC.Sel("activationPolicy")) == wanted) return;
            changed = ObjC.SendBool1(application, ObjC.Sel("setActivationPolicy:"), wanted);
        });
        return changed;
    }
}
