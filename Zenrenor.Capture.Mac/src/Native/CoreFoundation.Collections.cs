using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Mac.Native;

// CoreFoundation dictionaries, data and exported constants.
internal static unsafe partial class CoreFoundation
{
    [LibraryImport(Library)]
    internal static partial IntPtr CFDictionaryCreateMutable(IntPtr allocator, nint capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);

    [LibraryImport(Library)]
    internal static partial void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);

    [LibraryImport(Library)]
    internal static partial IntPtr CFDataCreate(IntPtr allocator, byte* bytes, nint length);

    [LibraryImport(Library)]
    internal static partial IntPtr CFDataGetBytePtr(IntPtr data);

    [LibraryImport(Library)]
    internal static partial nint CFDataGetLength(IntPtr data);

    /// <summary>
    /// The value of an exported pointer variable such as a CFStringRef key, or with
    /// <paramref name="dereference"/> false the variable's own address (for exported structs).
    /// Zero when the library or symbol is missing.
    /// </summary>
    internal static IntPtr Exported(string library, string symbol, bool dereference = true)
    {
        if (!NativeLibrary.TryLoad(library, out var handle) || !NativeLibrary.TryGetExport(handle, symbol, out var slot) || slot == IntPtr.Zero)
            return IntPtr.Zero;
        return dereference ? Marshal.ReadIntPtr(slot) : slot;
    }

    internal static IntPtr True => Exported(Library, "kCFBooleanTrue");

    /// <summary>A +1 mutable dictionary that retains its CF-type keys and values.</summary>
    internal static IntPtr CreateMutableDictionary() => CFDictionaryCreateMutable(IntPtr.Zero, 0,
        Exported(Library, "kCFTypeDictionaryKeyCallBacks", dereference: false),
        Exported(Library, "kCFTypeDictionaryValueCallBacks", dereference: false));

    /// <summary>Sets a value the dictionary retains, then drops the +1 reference handed in.</summary>
    internal static void SetAndRelease(IntPtr dictionary, IntPtr key, IntPtr ownedValue)
    {
        CFDictionarySetValue(dictionary, key, ownedValue);
        CFRelease(ownedValue);
    }

    internal static IntPtr CreateData(byte[] bytes)
    {
        fixed (byte* start = bytes)
            return CFDataCreate(IntPtr.Zero, start, bytes.Length);
    }

    internal static byte[] DataBytes(IntPtr data)
    {
        var length = (int)CFDataGetLength(data);
        var bytes = new byte[length];
        if (length > 0) Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, length);
        return bytes;
    }
}
