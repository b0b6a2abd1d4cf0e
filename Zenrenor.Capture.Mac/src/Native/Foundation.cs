using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>
/// Foundation objects built and read through <see cref="ObjC"/>. Objects returned here are
/// autoreleased unless a method says otherwise, so callers run inside an autorelease pool.
/// </summary>
[SupportedOSPlatform("macos")]
internal static unsafe class Foundation
{
    private const string LibSystem = "/usr/lib/libSystem.dylib";

    [DllImport(LibSystem)] private static extern void dispatch_sync_f(nint queue, nint context, delegate* unmanaged<nint, void> work);

    internal static nint String(string value)
    {
        // NSString copies the UTF-8 bytes, so the unmanaged buffer can be freed as soon as the
        // call returns.
        nint utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try { return ObjC.Send(ObjC.Class("NSString"), ObjC.Sel("stringWithUTF8String:"), utf8); }
        finally { Marshal.FreeCoTaskMem(utf8); }
    }

    /// <summary>
    /// A relative path is resolved against the current directory before it becomes a file URL.
    /// </summary>
    internal static nint FileUrl(string path)
        => ObjC.Send(ObjC.Class("NSURL"), ObjC.Sel("fileURLWithPath:"), String(Path.GetFullPath(path)));

    internal static nint Number(long value)
        => ObjC.Send(ObjC.Class("NSNumber"), ObjC.Sel("numberWithLongLong:"), (nint)value);

    internal static nint Number(double value)
        => ObjC.SendDouble(ObjC.Class("NSNumber"), ObjC.Sel("numberWithDouble:"), value);

    internal static nint Number(bool value)
        => ObjC.Send(ObjC.Class("NSNumber"), ObjC.Sel("numberWithBool:"), value ? 1 : 0);

    internal static nint Array(params nint[] items)
    {
        // The array is pinned only for the call. An empty array passes count 0.
        fixed (nint* start = items)
            return ObjC.Send(ObjC.Class("NSArray"), ObjC.Sel("arrayWithObjects:count:"), (nint)start, items.Length);
    }

    internal static nint Dictionary(params (nint Key, nint Value)[] entries)
    {
        // The native call takes two parallel C arrays, objects first and then keys, so keys[i] is
        // paired with values[i].
        var keys = entries.Select(e => e.Key).ToArray();
        var values = entries.Select(e => e.Value).ToArray();
        fixed (nint* k = keys)
        fixed (nint* v = values)
            return ObjC.Send(ObjC.Class("NSDictionary"), ObjC.Sel("dictionaryWithObjects:forKeys:count:"), (nint)v, (nint)k, entries.Length);
    }

    /// <summary>
    /// A nil array counts as empty, so Items yields nothing for it.
    /// </summary>
    internal static int Count(nint array) => array == 0 ? 0 : (int)ObjC.Send(array, ObjC.Sel("count"));

    internal static nint At(nint array, int index) => ObjC.Send(array, ObjC.Sel("objectAtIndex:"), index);

    internal static IEnumerable<nint> Items(nint array)
    {
        int count = Count(array);
        for (int i = 0; i < count; i++) yield return At(array, i);
    }

    internal static nint Data(byte[] bytes)
    {
        fixed (byte* start = bytes)
            return ObjC.Send(ObjC.Class("NSData"), ObjC.Sel("dataWithBytes:length:"), (nint)start, bytes.Length);
    }

    internal static byte[] Bytes(nint data)
    {
        // nil gives an empty array. The bytes pointer is only read when the length is above zero.
        if (data == 0) return [];
        var length = (int)ObjC.Send(data, ObjC.Sel("length"));
        var bytes = new byte[length];
        if (length > 0) Marshal.Copy(ObjC.Send(data, ObjC.Sel("bytes")), bytes, 0, length);
        return bytes;
    }

    /// <summary>An NSError's localised description, or null for nil.</summary>
    internal static string? Describe(nint error)
        => error == 0 ? null : ObjCCompletion.ReadNSString(ObjC.Send(error, ObjC.Sel("localizedDescription")));

    internal static void Release(nint value)
    {
        if (value != 0) ObjC.Send(value, ObjC.Sel("release"));
    }

    internal static nint Retain(nint value) => value == 0 ? 0 : ObjC.Send(value, ObjC.Sel("retain"));

    /// <summary>
    /// Not autoreleased: alloc/init returns +1, and the caller must Release it.
    /// </summary>
    internal static nint New(string className)
        => ObjC.Send(ObjC.Send(ObjC.Class(className), ObjC.Sel("alloc")), ObjC.Sel("init"));

    /// <summary>
    /// Runs AppKit work on the main thread, waiting for it: directly when already there, otherwise
    /// through the main dispatch queue.
    /// </summary>
    internal static void OnMainThread(Action work)
    {
        // dispatch_sync_f onto the main queue from the main thread would deadlock, so work already
        // on the main thread runs inline.
        if (ObjC.SendBool(ObjC.Class("NSThread"), ObjC.Sel("isMainThread")))
        {
            work();
            return;
        }

        // The exported symbol is the main queue object itself, so its address is used without
        // dereferencing it.
        nint mainQueue = CoreFoundation.Exported(LibSystem, "_dispatch_main_q", dereference: false);
        if (mainQueue == 0) throw new PlatformNotSupportedException("The main dispatch queue could not be found.");
        var job = new MainThreadJob(work);
        // The handle keeps the job alive while it passes through native code as the context
        // pointer. Because the dispatch is synchronous, the handle can be freed as soon as the
        // call returns.
        var handle = GCHandle.Alloc(job);
        try { dispatch_sync_f(mainQueue, GCHandle.ToIntPtr(handle), &RunJob); }
        finally { handle.Free(); }
        // The exception is caught in the callback because it must not cross the unmanaged
        // boundary. It is rethrown here on the caller's thread.
        if (job.Failure is { } failure) throw new InvalidOperationException(failure.Message, failure);
    }

    private sealed class MainThreadJob(Action work)
    {
        internal Action Work { get; } = work;
        internal Exception? Failure { get; set; }
    }

    [UnmanagedCallersOnly]
    private static void RunJob(nint context)
    {
        if (GCHandle.FromIntPtr(context).Target is not MainThreadJob job) return;
        // Work on the main queue gets its own autorelease pool.
        try { ObjC.InPool(job.Work); }
        catch (Exception ex) { job.Failure = ex; }
    }
}
