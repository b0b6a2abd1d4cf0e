using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zenrenor.Core.Diagnostics;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>
/// An Objective-C block whose body is a managed delegate, laid out by the block ABI: a literal
/// (isa, flags, invoke, descriptor) followed by one captured word, the GCHandle of the delegate.
///
/// <para>
/// The literal is a stack-class block. A callee that keeps a block copies it to the heap, and the
/// copy carries the handle, so the literal may be freed as soon as the call that took it returns
/// (<see cref="ReleaseLiteral"/>). The handle lives until <see cref="Dispose"/>, which must wait
/// until no copy can be invoked again.
/// </para>
///
/// <para>
/// One invoke trampoline serves every block shape used here: up to two pointer-sized arguments
/// (a BOOL arrives in the low byte), no result. Arguments a block does not have are whatever the
/// registers hold and are ignored by its delegate.
/// </para>
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed unsafe class ObjCBlock : IDisposable
{
    private const int HasSignature = 1 << 30;

    [StructLayout(LayoutKind.Sequential)]
    private struct Literal
    {
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
        public nint Cookie;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Descriptor
    {
        public nuint Reserved;
        public nuint Size;
        public nint Signature;
        public nint Layout;
    }

    private static readonly Lazy<nint> StackBlockClass = new(() =>
        NativeLibrary.TryLoad("/usr/lib/libSystem.dylib", out var system)
        && NativeLibrary.TryGetExport(system, "_NSConcreteStackBlock", out var isa) ? isa : 0);

    // One descriptor per signature for the life of the process: heap copies point at it.
    private static readonly ConcurrentDictionary<string, nint> Descriptors = new(StringComparer.Ordinal);

    private GCHandle _handle;
    private nint _literal;

    /// <summary>True when the block runtime's classes resolved, so blocks can be built.</summary>
    internal static bool Available => StackBlockClass.Value != 0;

    /// <param name="body">Receives the block's first and second argument.</param>
    /// <param name="signature">The block's type encoding, e.g. <c>v24@?0@8@16</c>.</param>
    internal ObjCBlock(Action<nint, nint> body, string signature)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (!Available) throw new PlatformNotSupportedException("Objective-C blocks are not available in this process.");

        _handle = GCHandle.Alloc(body);
        _literal = Marshal.AllocHGlobal(sizeof(Literal));
        *(Literal*)_literal = new Literal
        {
            Isa = StackBlockClass.Value,
            Flags = HasSignature,
            Invoke = (nint)(delegate* unmanaged<nint, nint, nint, void>)&Invoke,
            Descriptor = Descriptors.GetOrAdd(signature, CreateDescriptor),
            Cookie = GCHandle.ToIntPtr(_handle),
        };
    }

    /// <summary>The block to pass to a method; zero once released.</summary>
    internal nint Pointer => _literal;

    /// <summary>Frees the literal. Call only after the method that took the block has returned.</summary>
    internal void ReleaseLiteral()
    {
        var literal = Interlocked.Exchange(ref _literal, 0);
        if (literal != 0) Marshal.FreeHGlobal(literal);
    }

    public void Dispose()
    {
        ReleaseLiteral();
        if (_handle.IsAllocated) _handle.Free();
    }

    private static nint CreateDescriptor(string signature)
    {
        var descriptor = (Descriptor*)Marshal.AllocHGlobal(sizeof(Descriptor));
        *descriptor = new Descriptor
        {
            Size = (nuint)sizeof(Literal),
            Signature = Marshal.StringToCoTaskMemUTF8(signature),
        };
        return (nint)descriptor;
    }

    [UnmanagedCallersOnly]
    private static void Invoke(nint block, nint first, nint second)
    {
        // Nothing may unwind into native code.
        try
        {
            var cookie = ((Literal*)block)->Cookie;
            if (cookie != 0 && GCHandle.FromIntPtr(cookie).Target is Action<nint, nint> body)
                body(first, second);
        }
        catch (Exception ex)
        {
            CrashLog.Write("A macOS callback failed", ex);
        }
    }
}
