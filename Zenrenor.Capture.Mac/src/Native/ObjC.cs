using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>
/// The Objective-C runtime: classes, selectors, frameworks, autorelease pools and the typed
/// <c>objc_msgSend</c> entry points. Each Send overload is one C prototype of the trampoline, so
/// its name says the shape of the arguments and of the result.
/// </summary>
[SupportedOSPlatform("macos")]
internal static unsafe partial class ObjC
{
    private const string Runtime = "/usr/lib/libobjc.A.dylib";
    private const string LibSystem = "/usr/lib/libSystem.dylib";

    private const int RtldNow = 0x2;
    private const int RtldGlobal = 0x8;
    // RTLD_DEFAULT: every image loaded in the process.
    private const nint RtldDefault = -2;

    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint sel_registerName(string name);

    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint objc_getClass(string name);

    [LibraryImport(Runtime)]
    private static partial nint objc_autoreleasePoolPush();

    [LibraryImport(Runtime)]
    private static partial void objc_autoreleasePoolPop(nint pool);

    [LibraryImport(LibSystem, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint dlopen(string path, int mode);

    [LibraryImport(LibSystem, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint dlsym(nint handle, string symbol);

    internal static nint Sel(string name) => sel_registerName(name);

    /// <summary>Zero when the class is not registered, for example because its framework is not loaded.</summary>
    internal static nint Class(string name) => objc_getClass(name);

    /// <summary>Loads a framework so that its classes and exported symbols can be found. A missing one is ignored.</summary>
    internal static void LoadFramework(string path) => dlopen(path, RtldNow | RtldGlobal);

    /// <summary>The address of an exported symbol in any loaded image, or zero.</summary>
    internal static nint Symbol(string name) => dlsym(RtldDefault, name);

    /// <summary>Runs <paramref name="work"/> inside its own autorelease pool, drained on every path.</summary>
    internal static T InPool<T>(Func<T> work)
    {
        nint pool = objc_autoreleasePoolPush();
        try { return work(); }
        finally { objc_autoreleasePoolPop(pool); }
    }

    internal static void InPool(Action work)
    {
        nint pool = objc_autoreleasePoolPush();
        try { work(); }
        finally { objc_autoreleasePoolPop(pool); }
    }

    /// <summary>An autoreleased one-element NSArray.</summary>
    internal static nint ArrayWith(nint item) => Send(Class("NSArray"), Sel("arrayWithObject:"), item);

    // ---- objc_msgSend prototypes ------------------------------------------

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nint a);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nint a, nint b);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nint a, nint b, nint c);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint receiver, nint selector, nint a, nint b, nint c, nint d);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint SendDouble(nint receiver, nint selector, double a);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial nint SendBoolBoolPointer(nint receiver, nint selector,
        [MarshalAs(UnmanagedType.U1)] bool a, [MarshalAs(UnmanagedType.U1)] bool b, nint c);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial void SendVoid3(nint receiver, nint selector, nint a, nint b, nint c);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial void SendSetRect(nint receiver, nint selector, CGRect rect);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial void SendSetSize(nint receiver, nint selector, CGSize size);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial void SendSetBool(nint receiver, nint selector, [MarshalAs(UnmanagedType.U1)] bool value);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial void SendSetTime(nint receiver, nint selector, CMTime time);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial void SendSetTimeRange(nint receiver, nint selector, CMTimeRange range);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool SendBool(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool SendBool1(nint receiver, nint selector, nint a);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool SendBool2(nint receiver, nint selector, nint a, nint b);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool SendBool3(nint receiver, nint selector, nint a, nint b, nint c);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool SendBool4(nint receiver, nint selector, nint a, nint b, nint c, nint d);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool SendBoolPointerTime(nint receiver, nint selector, nint a, CMTime time);

    // Two doubles come back in registers on both architectures, so no _stret variant is needed.
    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial CGPoint SendReturnPoint(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    internal static partial CGSize SendReturnSize(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial CGRect SendReturnRectArm(nint receiver, nint selector);

    // On x86-64 a 32-byte struct comes back through memory, which objc_msgSend_stret expects as
    // the hidden first argument; arm64 has no _stret variant.
    [LibraryImport(Runtime, EntryPoint = "objc_msgSend_stret")]
    private static partial CGRect SendReturnRectStret(nint receiver, nint selector);

    internal static CGRect SendReturnRect(nint receiver, nint selector)
        => RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? SendReturnRectStret(receiver, selector)
            : SendReturnRectArm(receiver, selector);
}
