using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>
/// The Accessibility API's hit-test: the innermost UI element at a point, its frame and its role.
/// Answers only when this process has been trusted in System Settings.
/// </summary>
[SupportedOSPlatform("macos")]
internal static unsafe partial class Accessibility
{
    private const string Library = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";

    // AXValueType.
    private const int ValueCGPoint = 1;
    private const int ValueCGSize = 2;

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool AXIsProcessTrusted();

    [LibraryImport(Library)]
    private static partial IntPtr AXUIElementCreateSystemWide();

    [LibraryImport(Library)]
    private static partial int AXUIElementCopyElementAtPosition(IntPtr application, float x, float y, out IntPtr element);

    [LibraryImport(Library)]
    private static partial int AXUIElementCopyAttributeValue(IntPtr element, IntPtr attribute, out IntPtr value);

    [LibraryImport(Library)]
    private static partial int AXUIElementGetPid(IntPtr element, out int pid);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool AXValueGetValue(IntPtr value, int type, void* valuePointer);

    /// <summary>The element at a point in global display points, or null when there is none or no trust.</summary>
    internal static (CGRect Frame, string? Role, int Pid)? ElementAt(CGPoint point)
    {
        // Trust is checked first because an untrusted process gets only errors from the calls
        // below, so nothing is created before that check.
        if (!AXIsProcessTrusted()) return null;
        var systemWide = AXUIElementCreateSystemWide();
        if (systemWide == IntPtr.Zero) return null;
        try
        {
            // A non-zero return is an AXError. The element comes from a Copy call, so it is owned
            // here and released in the finally on every path after this one.
            if (AXUIElementCopyElementAtPosition(systemWide, (float)point.X, (float)point.Y, out var element) != 0 || element == IntPtr.Zero)
                return null;
            try
            {
                if (AXUIElementGetPid(element, out var pid) != 0) return null;
                CGPoint origin;
                CGSize size;
                // Position and size are both needed for a frame, so failing to read either
                // discards the element. The role is optional and may be null.
                if (!ReadValue(element, "AXPosition", ValueCGPoint, &origin) || !ReadValue(element, "AXSize", ValueCGSize, &size))
                    return null;
                return (new CGRect { Origin = origin, Size = size }, ReadString(element, "AXRole"), pid);
            }
            finally
            {
                CoreFoundation.CFRelease(element);
            }
        }
        finally
        {
            CoreFoundation.CFRelease(systemWide);
        }
    }

    /// <summary>
    /// The type must match what the AXValue holds, or AXValueGetValue returns false and the frame
    /// is rejected.
    /// </summary>
    private static bool ReadValue(IntPtr element, string attribute, int type, void* into)
    {
        var value = Copy(element, attribute);
        if (value == IntPtr.Zero) return false;
        try { return AXValueGetValue(value, type, into); }
        finally { CoreFoundation.CFRelease(value); }
    }

    private static string? ReadString(IntPtr element, string attribute)
    {
        var value = Copy(element, attribute);
        if (value == IntPtr.Zero) return null;
        try { return CoreFoundation.ToManagedString(value); }
        finally { CoreFoundation.CFRelease(value); }
    }

    /// <summary>
    /// Follows the Copy rule: the value returned is +1 and the caller releases it. Any error gives
    /// zero. The attribute name is created and released on every call.
    /// </summary>
    private static IntPtr Copy(IntPtr element, string attribute)
    {
        var name = CoreFoundation.CreateString(attribute);
        try { return AXUIElementCopyAttributeValue(element, name, out var value) == 0 ? value : IntPtr.Zero; }
        finally { CoreFoundation.CFRelease(name); }
    }
}
