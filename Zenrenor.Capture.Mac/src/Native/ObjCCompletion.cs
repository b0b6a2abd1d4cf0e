using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>
/// What a completion handler delivered. <see cref="Result"/> carries the reference taken by the
/// caller's retain function; it is zero on error and on timeout.
/// </summary>
internal sealed record ObjCCompletionResult(nint Result, bool TimedOut, string? ErrorDomain, long ErrorCode);

/// <summary>
/// Calls an asynchronous Cocoa method and waits, with a bound, for its completion handler.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class ObjCCompletion
{
    /// <summary>
    /// Builds a <c>^(id result, NSError *error)</c> block, hands it to <paramref name="start"/> and
    /// waits up to <paramref name="timeout"/>. The result is kept with <paramref name="retain"/>;
    /// one that arrives after the wait has given up is freed with <paramref name="release"/>.
    /// </summary>
    internal static ObjCCompletionResult Call(Action<nint> start, Func<nint, nint> retain, Action<nint> release, TimeSpan timeout)
        => Run(start, pending => (result, error) => pending.Complete(result, error), retain, release, timeout, "v24@?0@8@16");

    /// <summary>For a <c>^(NSError *error)</c> handler: the result is always zero.</summary>
    internal static ObjCCompletionResult CallForError(Action<nint> start, TimeSpan timeout)
        => Run(start, pending => (error, _) => pending.Complete(0, error), NoRetain, NoRelease, timeout, "v16@?0@8");

    /// <summary>For a <c>^(void)</c> handler, which only says that the work is done.</summary>
    internal static ObjCCompletionResult CallForSignal(Action<nint> start, TimeSpan timeout)
        => Run(start, pending => (_, _) => pending.Complete(0, 0), NoRetain, NoRelease, timeout, "v8@?0");

    /// <summary>The contents of an NSString, or null for nil.</summary>
    internal static string? ReadNSString(nint value)
    {
        if (value == 0) return null;
        nint utf8 = ObjC.Send(value, ObjC.Sel("UTF8String"));
        return utf8 == 0 ? null : Marshal.PtrToStringUTF8(utf8);
    }

    private static nint NoRetain(nint value) => value;
    private static void NoRelease(nint value) { }

    private static ObjCCompletionResult Run(Action<nint> start, Func<Pending, Action<nint, nint>> body,
        Func<nint, nint> retain, Action<nint> release, TimeSpan timeout, string signature)
    {
        var pending = new Pending(retain, release);
        var block = new ObjCBlock(body(pending), signature);
        pending.Block = block;
        try
        {
            start(block.Pointer);
        }
        catch
        {
            block.Dispose();
            throw;
        }
        finally
        {
            // The method has returned, so it has either used the block or copied it.
            block.ReleaseLiteral();
        }
        return pending.Wait(timeout);
    }

    private sealed class Pending(Func<nint, nint> retain, Action<nint> release)
    {
        private readonly ManualResetEventSlim _done = new(false);
        private readonly object _gate = new();
        private bool _completed;
        private bool _abandoned;
        private ObjCCompletionResult? _result;

        internal ObjCBlock? Block { get; set; }

        internal void Complete(nint result, nint error)
        {
            nint kept = result != 0 ? retain(result) : 0;
            string? domain = null;
            long code = 0;
            if (error != 0)
            {
                domain = ReadNSString(ObjC.Send(error, ObjC.Sel("domain")));
                code = ObjC.Send(error, ObjC.Sel("code"));
            }

            bool abandoned;
            lock (_gate)
            {
                abandoned = _abandoned;
                if (!abandoned)
                {
                    _completed = true;
                    _result = new ObjCCompletionResult(kept, false, domain, code);
                }
            }

            if (abandoned)
            {
                // Nobody is waiting any more, so the late result is freed here.
                if (kept != 0) release(kept);
                Block?.Dispose();
                return;
            }
            _done.Set();
        }

        internal ObjCCompletionResult Wait(TimeSpan timeout)
        {
            _done.Wait(timeout);
            lock (_gate)
            {
                if (!_completed)
                {
                    // The block stays alive for the late call, which then frees it.
                    _abandoned = true;
                    return new ObjCCompletionResult(0, true, null, 0);
                }
            }
            Block?.Dispose();
            return _result!;
        }
    }
}
