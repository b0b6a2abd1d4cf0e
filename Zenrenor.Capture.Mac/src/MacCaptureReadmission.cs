using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// Puts one of the app's own windows back into captures. Captures leave this process's windows
/// out; a readmitted window is the exception, by its window number.
/// </summary>
[SupportedOSPlatform("macos")]
public static class MacCaptureReadmission
{
    // NSWindowSharingReadOnly: other processes may read the window's contents.
    private const nint SharingReadOnly = 1;

    private static readonly object Gate = new();
    private static readonly Dictionary<nint, uint> Readmitted = new();

    /// <summary>True when the window is readmitted; false when the handle names no window.</summary>
    public static bool Readmit(nint nsWindow)
    {
        var window = AppKit.WindowOf(nsWindow);
        if (window == 0) return false;
        var number = ObjC.Send(window, ObjC.Sel("windowNumber"));
        if (number <= 0) return false;

        ObjC.Send(window, ObjC.Sel("setSharingType:"), SharingReadOnly);
        lock (Gate) Readmitted[nsWindow] = (uint)number;
        return true;
    }

    /// <summary>Drops the exception for a window, normally once it has closed.</summary>
    public static void Forget(nint nsWindow)
    {
        lock (Gate) Readmitted.Remove(nsWindow);
    }

    internal static bool IsReadmitted(uint windowNumber)
    {
        lock (Gate) return Readmitted.ContainsValue(windowNumber);
    }

    /// <summary>The readmitted windows among a SCShareableContent's windows, as an autoreleased NSArray.</summary>
    internal static nint ExceptingWindows(nint content)
    {
        uint[] numbers;
        lock (Gate) numbers = [.. Readmitted.Values];
        if (numbers.Length == 0) return ScreenCaptureKitCore.EmptyArray();

        var windows = ObjC.Send(content, ObjC.Sel("windows"));
        var kept = numbers.Select(n => ScreenCaptureKitCore.Find(windows, "windowID", n)).Where(w => w != 0).ToArray();
        return kept.Length == 0 ? ScreenCaptureKitCore.EmptyArray() : Foundation.Array(kept);
    }
}
