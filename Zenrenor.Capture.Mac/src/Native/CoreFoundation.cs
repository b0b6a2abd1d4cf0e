/*
 * Binds the CoreFoundation calls used to walk arrays, dictionaries, strings and numbers returned
 * by native APIs, and adds helpers that turn them into managed values. ToManagedString and
 * CreateString convert between CFString and .NET strings through UTF-8. GetInt64 reads a numeric
 * dictionary entry as a nullable long. WindowKeys holds the keys for window-info dictionaries,
 * resolved once when its static fields are first initialized.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Zenrenor.Capture.Mac.Native;

// P/Invoke bindings for macOS CoreFoundation.
[SupportedOSPlatform("macos")]
internal static unsafe partial class CoreFoundation
{
    private const string Library = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private const uint EncodingUtf8 = 0x08000100; // kCFStringEncodingUTF8
    private const int NumberTypeSInt64 = 4; // kCFNumberSInt64Type

    [LibraryImport(Library)]
    internal static partial void CFRelease(IntPtr cf);

    [LibraryImport(Library)]
    internal static partial nint CFArrayGetCount(IntPtr array);

    [LibraryImport(Library)]
    internal static partial IntPtr CFArrayGetValueAtIndex(IntPtr array, nint index);

    [LibraryImport(Library)]
    internal static partial IntPtr CFDictionaryGetValue(IntPtr dictionary, IntPtr key);

    [LibraryImport(Library)]
    internal static partial nint CFStringGetLength(IntPtr theString);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool CFStringGetCString(IntPtr theString, [Out] byte[] buffer, nint bufferSize, uint encoding);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool CFNumberGetValue(IntPtr number, nint theType, out long value);

    [LibraryImport(Library)]
    internal static partial IntPtr CFArrayCreate(IntPtr allocator, IntPtr[] values, nint numValues, IntPtr callBacks);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial IntPtr CFStringCreateWithCString(IntPtr alloc, string? cStr, uint encoding);

    // Sizes the buffer for the worst-case UTF-8 expansion plus the terminator, then decodes up to the NUL.
    internal static string? ToManagedString(IntPtr cfString)
    {
        if (cfString == IntPtr.Zero) return null;
        var utf16 = (int)CFStringGetLength(cfString);
        // An empty CFString returns early without calling into native code.
        if (utf16 == 0) return string.Empty;
        // A 3-unit string gets a 13-byte buffer: 12 bytes for the worst case of 4 UTF-8 bytes per
        // unit, plus 1 for the terminator.
        var bytes = new byte[utf16 * 4 + 1];
        // When the native conversion reports failure, the result is null rather than a partial
        // string.
        if (!CFStringGetCString(cfString, bytes, bytes.Length, EncodingUtf8)) return null;
        // If no NUL is found, the whole buffer is decoded.
        var i = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, i < 0 ? bytes.Length : i);
    }

    /// <summary>
    /// The returned CFString is created here, so the caller owns it and must release it with
    /// CFRelease.
    /// </summary>
    internal static IntPtr CreateString(string value) => CFStringCreateWithCString(IntPtr.Zero, value, EncodingUtf8);

    internal static long? GetInt64(IntPtr dictionary, IntPtr key)
    {
        var value = CFDictionaryGetValue(dictionary, key);
        if (value == IntPtr.Zero) return null;
        // Returns null both when the key is absent and when CFNumberGetValue cannot produce a
        // 64-bit signed value.
        return CFNumberGetValue(value, NumberTypeSInt64, out var raw) ? raw : null;
    }

    // The keys are exported CFStringRef globals; CFDictionaryGetValue compares with CFEqual, so a fresh CFString holding the same name suffices when resolution fails.
    internal static class WindowKeys
    {
        private static IntPtr Resolve(string symbol)
        {
            // The export is the address of the global variable, so the CFStringRef itself is read
            // from that slot.
            if (NativeLibrary.TryGetExport(NativeLibrary.Load("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics"), symbol, out var slot) && slot != IntPtr.Zero)
                return Marshal.ReadIntPtr(slot);
            return CreateString(symbol);
        }
        internal static readonly IntPtr Number = Resolve("kCGWindowNumber");
        internal static readonly IntPtr OwnerName = Resolve("kCGWindowOwnerName");
        internal static readonly IntPtr Name = Resolve("kCGWindowName");
        internal static readonly IntPtr Bounds = Resolve("kCGWindowBounds");
        internal static readonly IntPtr Layer = Resolve("kCGWindowLayer");
        internal static readonly IntPtr OwnerPid = Resolve("kCGWindowOwnerPID");
        internal static readonly IntPtr Alpha = Resolve("kCGWindowAlpha");
    }
}
