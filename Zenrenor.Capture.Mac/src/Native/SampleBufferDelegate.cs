using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zenrenor.Core.Diagnostics;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>
/// An Objective-C object that can be handed to a capture source as its
/// sample-buffer delegate.
///
/// <para>
/// The class is registered at the runtime with <c>objc_allocateClassPair</c> /
/// <c>class_addMethod</c>. Each instance holds a GCHandle to its managed target
/// in an instance variable.
/// </para>
///
/// <para>
/// Teardown stops delivery and frees the handle and the object only once every
/// queued delivery has drained. If that does not happen in time, both are
/// deliberately left allocated for the rest of the process's life.
/// </para>
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed partial class SampleBufferDelegate
{
    /// <summary>
    /// How long teardown may wait for a source's own stop/quiesce callbacks
    /// before the owning object is deliberately left alive instead.
    /// </summary>
    internal static readonly TimeSpan TeardownTimeout = TimeSpan.FromSeconds(3);

    private const string ClassName = "ZenrenorSampleBufferDelegate";
    private const string IvarName = "_zenrenorTarget";
    private const string Runtime = "/usr/lib/libobjc.A.dylib";
    private const string LibSystem = "/usr/lib/libSystem.dylib";

    /// <summary>
    /// The class is registered once per process and the result is cached, including a zero class,
    /// so a failed registration is not retried and every later constructor throws.
    /// </summary>
    private static readonly Lazy<(nint Cls, nint Offset)> Registered = new(Register);

    // Optional settle delay inserted before reclaiming a retired callback
    // object — see the call site in Close. Zero or less retires the object
    // as soon as the queue drains.
    internal static TimeSpan RetireGrace { get; set; } = TimeSpan.FromSeconds(5);

    private readonly Target _target;
    private GCHandle _handle;
    private nint _instance;
    private nint _queue;
    /// <summary>
    /// 0 while open and 1 once a Close has claimed teardown. It is only changed through
    /// Interlocked.Exchange.
    /// </summary>
    private int _closed;

    /// <summary>
    /// This flag is per thread. Each callback sets it and restores the previous value, so a close
    /// issued from inside a delivery can be detected.
    /// </summary>
    [ThreadStatic]
    private static bool _insideCallback;

    private static readonly object RegisterGate = new();

    internal nint Instance => _instance;
    internal nint Queue => _queue;
    internal bool Leaked { get; private set; }
    internal bool Freed { get; private set; }

    internal SampleBufferDelegate(ISampleBufferReceiver receiver, string purpose)
    {
        ArgumentNullException.ThrowIfNull(receiver);
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);

        var (cls, ivarOffset) = Registered.Value;
        if (cls == 0)
            throw new InvalidOperationException("The sample-buffer delegate class could not be registered.");

        _target = new Target(receiver);
        // The handle keeps the Target reachable while only native code refers to it. Its IntPtr is
        // the cookie stored in the instance variable.
        _handle = GCHandle.Alloc(_target);

        _instance = ObjC.Send(ObjC.Send(cls, ObjC.Sel("alloc")), ObjC.Sel("init"));
        if (_instance == 0)
        {
            // Freed here because the constructor throws, and no Close will ever run for this
            // object.
            _handle.Free();
            throw new InvalidOperationException("The sample-buffer delegate could not be created.");
        }

        // TargetOf reads this cookie back and treats zero as closed.
        Marshal.WriteIntPtr(_instance + (int)ivarOffset, GCHandle.ToIntPtr(_handle));
        _queue = dispatch_queue_create("com.example.screensnip." + purpose, 0);
    }

    /// <summary>
    /// Stops whatever delivers into this object, then — only once nothing can
    /// still be using it — frees it.
    ///
    /// <para>
    /// <paramref name="unregister"/>, <paramref name="stopProducer"/> and the
    /// drains run with a bounded wait each; if any of them does not finish in
    /// time, the object is left allocated.
    /// </para>
    /// </summary>
    internal CloseOutcome Close(Action unregister, Action stopProducer, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(unregister);
        ArgumentNullException.ThrowIfNull(stopProducer);

        // Closing from inside one of this object's callbacks would wait on the
        // very delivery that is running, so the close is deferred to the pool.
        if (_insideCallback)
        {
            ThreadPool.QueueUserWorkItem(static state =>
            {
                var (self, unregisterAction, stopProducerAction, bound) =
                    ((SampleBufferDelegate, Action, Action, TimeSpan))state!;
                self.Close(unregisterAction, stopProducerAction, bound);
            }, (this, unregister, stopProducer, timeout));
            return CloseOutcome.Deferred;
        }

        // Only the first caller tears down. Repeated or concurrent closes return at once without
        // waiting.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return CloseOutcome.AlreadyClosed;

        // The && chain stops at the first step that times out, and settled stays false. Each step
        // may use the full timeout, so a close can wait about four times as long, e.g. 12 s at the
        // 3 s TeardownTimeout.
        bool settled = RunWithin(unregister, timeout)
                        && RunWithin(stopProducer, timeout)
                        && RunWithin(Drain, timeout)
                        && RunWithin(Drain, timeout);
        // This runs whether or not teardown settled, so the receiver gets no more buffers even
        // when the object is left allocated.
        _target.Close();

        // Late callbacks find no handle and become no-ops.
        if (_instance != 0)
            Marshal.WriteIntPtr(_instance + (int)Registered.Value.Offset, 0);

        // Nothing is freed on this path. A stuck producer may still call in, and it must then find
        // a live object and a live handle.
        if (!settled)
        {
            Leaked = true;
            CrashLog.Write($"A recording source did not stop cleanly within {timeout.TotalSeconds:0} s; its " +
                           $"callback object was left allocated rather than freed.");
            return CloseOutcome.Leaked;
        }

        // Captured before the fields are cleared below: the deferred free must
        // only ever release this session's object.
        GCHandle retiredHandle = _handle;
        nint retiredObject = _instance;
        nint retiredQueue = _queue;
        _instance = 0;
        _queue = 0;
        // The fields are already zero when Close returns, even while the release waits out
        // RetireGrace.
        Retire(() =>
        {
            // The ivar was zeroed above, so a callback arriving during the grace period never
            // looks up this handle.
            retiredHandle.Free();
            Freed = true;
            ObjC.Send(retiredObject, ObjC.Sel("release"));
            dispatch_release(retiredQueue);
        });
        return CloseOutcome.Retired;
    }

    /// <summary>
    /// Runs the final release at once when <see cref="RetireGrace"/> is zero or
    /// less; otherwise delays it by that long on a ThreadPool continuation
    /// rather than blocking this thread.
    /// </summary>
    private static void Retire(Action free)
    {
        var grace = RetireGrace;
        if (grace <= TimeSpan.Zero)
        {
            free();
            return;
        }
        // Close does not wait for this. With the default 5 s grace, the release happens about 5 s
        // later. Failures are logged because nothing observes the task.
        Task.Delay(grace).ContinueWith(_ =>
        {
            try { free(); }
            catch (Exception ex) { CrashLog.Write("A retired callback object could not be freed", ex); }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs work off this thread with a bound on how long this one will
    /// wait for it — used for every source's teardown.
    /// </summary>
    private static bool RunWithin(Action work, TimeSpan timeout)
    {
        Exception? failure = null;
        var worker = new Thread(() =>
        {
            try { work(); }
            catch (Exception ex) { failure = ex; }
        }) { IsBackground = true, Name = "Zenrenor capture teardown" };
        worker.Start();
        // A worker that overruns is abandoned, not stopped. It keeps running, and because it is a
        // background thread it does not hold the process open at exit.
        if (!worker.Join(timeout)) return false;
        // A step that throws still counts as finished, so teardown moves on to the next step.
        if (failure is not null)
            CrashLog.Write("A recording source failed while stopping", failure);
        return true;
    }

    // ---- Callbacks (run on the source's queue) -------------------------

    private static void Dispatch(nint self, nint sampleBuffer, long type)
    {
        // The flag is saved and restored rather than cleared, so a callback nested inside another
        // on the same thread does not reset it early.
        bool wasInside = _insideCallback;
        _insideCallback = true;
        try
        {
            if (sampleBuffer == 0) return;
            TargetOf(self)?.Receive(sampleBuffer, type);
        }
        catch (Exception ex)
        {
            // Nothing may unwind into native code.
            LogReceiverFailure(ex);
        }
        finally
        {
            _insideCallback = wasInside;
        }
    }

    [UnmanagedCallersOnly]
    private static void OnCaptureOutput(nint self, nint cmd, nint output, nint sampleBuffer, nint connection)
        => Dispatch(self, sampleBuffer, -1);

    [UnmanagedCallersOnly]
    private static void OnStreamOutput(nint self, nint cmd, nint stream, nint sampleBuffer, nint type)
        => Dispatch(self, sampleBuffer, type);

    [UnmanagedCallersOnly]
    private static void OnSessionFailed(nint self, nint cmd, nint notification)
    {
        bool wasInside = _insideCallback;
        _insideCallback = true;
        try
        {
            // A session failure reports -1 as its stop code. A stream stop reports 0, or the
            // NSError's code.
            TargetOf(self)?.ProducerStopped(-1);
        }
        catch (Exception ex)
        {
            LogReceiverFailure(ex);
        }
        finally
        {
            _insideCallback = wasInside;
        }
    }

    [UnmanagedCallersOnly]
    private static void OnStreamStopped(nint self, nint cmd, nint stream, nint error)
    {
        bool wasInside = _insideCallback;
        _insideCallback = true;
        try
        {
            TargetOf(self)?.ProducerStopped(error == 0 ? 0 : ObjC.Send(error, ObjC.Sel("code")));
        }
        catch
        {
            // Stopping after the producer has already stopped must be benign.
        }
        finally
        {
            _insideCallback = wasInside;
        }
    }

    [UnmanagedCallersOnly]
    private static void RunJob(nint context)
    {
        try
        {
            if (GCHandle.FromIntPtr(context).Target is Action action) action();
        }
        catch (Exception)
        {
        }
    }

    [UnmanagedCallersOnly]
    private static void RunAndFreeJob(nint context)
    {
        // The handle is freed even if the action throws, so each context may be passed here only
        // once. RunJob leaves its handle allocated for the caller.
        GCHandle handle = GCHandle.FromIntPtr(context);
        try
        {
            if (handle.Target is Action action) action();
        }
        catch (Exception)
        {
        }
        finally
        {
            handle.Free();
        }
    }

    [UnmanagedCallersOnly]
    private static void NoOp(nint context) { }

    private static void LogReceiverFailure(Exception ex)
    {
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastReceiverFailureLog);
        // At most one entry is written per 60 000 ms of TickCount64. A zero means nothing has been
        // logged yet, so the first failure always logs.
        if (now - last < 60_000 && last != 0) return;
        // Of threads racing past the time check, only the one whose exchange succeeds writes the
        // entry.
        if (Interlocked.CompareExchange(ref _lastReceiverFailureLog, now, last) != last) return;
        try
        {
            CrashLog.Write("A recording source could not handle a sample buffer", ex);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Reads the managed target back out of an instance pointer. Returns
    /// null once the instance is closed or the receiver has been released,
    /// so late callbacks degrade to no-ops rather than faulting.
    /// </summary>
    private static unsafe ISampleBufferReceiver? TargetOf(nint self)
    {
        if (self == 0) return null;
        var (_, offset) = Registered.Value;
        // A volatile read, so the zero that Close writes into the ivar is seen rather than an
        // earlier read value.
        var cookie = Volatile.Read(ref Unsafe.AsRef<nint>((void*)(self + (int)offset)));
        if (cookie == 0) return null;
        // The result is null when the Target has been closed or the handle no longer holds a
        // Target.
        return GCHandle.FromIntPtr(cookie).Target is Target target ? target.Receiver : null;
    }

    // ---- Class registration --------------------------------------------

    private static (nint Cls, nint Offset) Register()
    {
        lock (RegisterGate)
            return RegisterLocked();
    }

    internal static bool ClassConformsTo(string protocol)
    {
        nint cls = Registered.Value.Cls;
        nint proto = objc_getProtocol(protocol);
        // Returns false when either the class or the protocol is unknown, rather than sending a
        // message to zero.
        return cls != 0 && proto != 0 && ObjC.SendBool1(cls, ObjC.Sel("conformsToProtocol:"), proto);
    }

    internal static bool ClassRespondsTo(string selector)
    {
        nint cls = Registered.Value.Cls;
        return cls != 0 && ObjC.SendBool1(cls, ObjC.Sel("instancesRespondToSelector:"), ObjC.Sel(selector));
    }

    // ---- Natives (entry points not covered by the ObjC helper) ---------

    [DllImport(Runtime)] private static extern nint objc_lookUpClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Runtime)] private static extern nint objc_allocateClassPair(nint superclass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nuint extraBytes);
    [DllImport(Runtime)] private static extern void objc_registerClassPair(nint cls);
    [DllImport(Runtime)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool class_addIvar(nint cls, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nuint size, byte alignment, [MarshalAs(UnmanagedType.LPUTF8Str)] string types);
    [DllImport(Runtime)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool class_addMethod(nint cls, nint name, nint imp, [MarshalAs(UnmanagedType.LPUTF8Str)] string types);
    [DllImport(Runtime)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool class_addProtocol(nint cls, nint protocol);
    [DllImport(Runtime)] private static extern nint objc_getProtocol([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Runtime)] private static extern nint class_getInstanceVariable(nint cls, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Runtime)] private static extern nint ivar_getOffset(nint ivar);
    [DllImport(LibSystem)] private static extern nint dispatch_queue_create([MarshalAs(UnmanagedType.LPUTF8Str)] string label, nint attr);
    [DllImport(LibSystem)] private static extern void dispatch_release(nint obj);

    internal const string SessionFailedSelector = "zenrenorSessionFailed:";

    // Time of the last LogReceiverFailure entry, for its rate limit.
    private static long _lastReceiverFailureLog;

    private sealed class Target
    {
        private volatile ISampleBufferReceiver? _receiver;

        public Target(ISampleBufferReceiver receiver)
        {
            _receiver = receiver;
        }

        public ISampleBufferReceiver? Receiver => _receiver;

        public void Close()
        {
            _receiver = null;
        }
    }
}
