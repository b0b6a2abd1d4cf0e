using System.Numerics;
using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Mac.Native;

// The delegate class's registration with the runtime, and the queue drain used by Close.
internal sealed unsafe partial class SampleBufferDelegate
{
    private const string AVFoundationPath = "/System/Library/Frameworks/AVFoundation.framework/AVFoundation";
    private const string ScreenCaptureKitPath = "/System/Library/Frameworks/ScreenCaptureKit.framework/ScreenCaptureKit";

    private static readonly string[] Protocols =
    [
        "AVCaptureVideoDataOutputSampleBufferDelegate",
        "AVCaptureAudioDataOutputSampleBufferDelegate",
        "SCStreamOutput",
        "SCStreamDelegate",
    ];

    [DllImport(LibSystem)] private static extern void dispatch_sync_f(nint queue, nint context, delegate* unmanaged<nint, void> work);

    /// <summary>
    /// Returns once every delivery queued before it on this object's serial queue has run.
    /// </summary>
    private void Drain()
    {
        var queue = _queue;
        if (queue != 0)
            dispatch_sync_f(queue, 0, &NoOp);
    }

    /// <summary>
    /// Registers the NSObject subclass with its target ivar and the four callbacks, and declares
    /// the protocols it answers. A class already registered under the name is reused.
    /// </summary>
    private static (nint Cls, nint Offset) RegisterLocked()
    {
        nint cls = objc_lookUpClass(ClassName);
        if (cls == 0)
        {
            // The protocols are only known to the runtime once their frameworks are loaded.
            ObjC.LoadFramework(AVFoundationPath);
            ObjC.LoadFramework(ScreenCaptureKitPath);

            nint superclass = objc_lookUpClass("NSObject");
            if (superclass == 0) return (0, 0);
            cls = objc_allocateClassPair(superclass, ClassName, 0);
            if (cls == 0) return (0, 0);

            bool built = class_addIvar(cls, IvarName, (nuint)IntPtr.Size, (byte)BitOperations.Log2((uint)IntPtr.Size), "^v")
                && class_addMethod(cls, ObjC.Sel("captureOutput:didOutputSampleBuffer:fromConnection:"),
                    (nint)(delegate* unmanaged<nint, nint, nint, nint, nint, void>)&OnCaptureOutput, "v@:@^{opaqueCMSampleBuffer=}@")
                && class_addMethod(cls, ObjC.Sel("stream:didOutputSampleBuffer:ofType:"),
                    (nint)(delegate* unmanaged<nint, nint, nint, nint, nint, void>)&OnStreamOutput, "v@:@^{opaqueCMSampleBuffer=}q")
                && class_addMethod(cls, ObjC.Sel(SessionFailedSelector),
                    (nint)(delegate* unmanaged<nint, nint, nint, void>)&OnSessionFailed, "v@:@")
                && class_addMethod(cls, ObjC.Sel("stream:didStopWithError:"),
                    (nint)(delegate* unmanaged<nint, nint, nint, nint, void>)&OnStreamStopped, "v@:@@");
            // A class pair that was never registered cannot be disposed of safely once methods
            // were added, so a failed build is simply left unregistered.
            if (!built) return (0, 0);

            foreach (var name in Protocols)
            {
                nint protocol = objc_getProtocol(name);
                if (protocol != 0) class_addProtocol(cls, protocol);
            }
            objc_registerClassPair(cls);
        }

        nint ivar = class_getInstanceVariable(cls, IvarName);
        return ivar == 0 ? (0, 0) : (cls, ivar_getOffset(ivar));
    }
}
