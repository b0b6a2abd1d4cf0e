using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;

namespace Zenrenor.Capture.Mac.Recording;

/// <summary>
/// One running AVCaptureSession: a capture device's input, one data output delivering into a
/// <see cref="SampleBufferDelegate"/>, and the runtime-error and disconnect notifications routed to
/// the delegate's session-failed callback.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed unsafe class CaptureSessionRunner
{
    private readonly SampleBufferDelegate _callbacks;
    private readonly nint _session;
    private readonly nint _output;
    private readonly nint _device;

    private CaptureSessionRunner(SampleBufferDelegate callbacks, nint session, nint output, nint device)
    {
        _callbacks = callbacks;
        _session = session;
        _output = output;
        _device = device;
    }

    /// <summary>
    /// Opens the device (the default one for the media type when <paramref name="deviceId"/> is
    /// empty), wires <paramref name="output"/> (+1, taken over) and starts the session.
    /// </summary>
    internal static CaptureSessionRunner Start(ISampleBufferReceiver receiver, string purpose, nint mediaType, string? deviceId, nint output)
    {
        if (!AVFoundation.Available) throw new PlatformNotSupportedException("AVFoundation is not available.");
        if (output == 0) throw new InvalidOperationException("The capture output could not be created.");

        // The pool drains the autoreleased objects the class factories return; the input and the
        // session are kept alive only by what retains them.
        return ObjC.InPool(() =>
        {
            SampleBufferDelegate? callbacks = null;
            nint session = 0, device = 0;
            try
            {
                var deviceClass = ObjC.Class("AVCaptureDevice");
                // The device lookups return objects this code does not own. The retain keeps the
                // device alive after the pool drains, and it is balanced in Stop or in the catch
                // below.
                device = Foundation.Retain(string.IsNullOrEmpty(deviceId)
                    ? ObjC.Send(deviceClass, ObjC.Sel("defaultDeviceWithMediaType:"), mediaType)
                    : ObjC.Send(deviceClass, ObjC.Sel("deviceWithUniqueID:"), Foundation.String(deviceId)));
                if (device == 0) throw new InvalidOperationException("The device is not connected.");

                nint error = 0;
                // On failure the error slot receives an autoreleased NSError, which the pool still
                // holds while it is described.
                var input = ObjC.Send(ObjC.Class("AVCaptureDeviceInput"), ObjC.Sel("deviceInputWithDevice:error:"), device, (nint)(&error));
                if (input == 0)
                    throw new InvalidOperationException(Foundation.Describe(error) ?? "The device could not be opened.");

                session = Foundation.New("AVCaptureSession");
                callbacks = new SampleBufferDelegate(receiver, purpose);
                ObjC.Send(session, ObjC.Sel("beginConfiguration"));
                if (!ObjC.SendBool1(session, ObjC.Sel("canAddInput:"), input))
                    throw new InvalidOperationException("The device cannot be used for capture.");
                ObjC.Send(session, ObjC.Sel("addInput:"), input);
                // The delegate and its queue are set before the output joins the session, so the
                // session never runs the output without a receiver.
                ObjC.Send(output, ObjC.Sel("setSampleBufferDelegate:queue:"), callbacks.Instance, callbacks.Queue);
                if (!ObjC.SendBool1(session, ObjC.Sel("canAddOutput:"), output))
                    throw new InvalidOperationException("The device cannot deliver in the format asked for.");
                ObjC.Send(session, ObjC.Sel("addOutput:"), output);
                ObjC.Send(session, ObjC.Sel("commitConfiguration"));

                var center = ObjC.Send(ObjC.Class("NSNotificationCenter"), ObjC.Sel("defaultCenter"));
                var failed = ObjC.Sel(SampleBufferDelegate.SessionFailedSelector);
                // Both registrations name an object, so only this session's runtime errors and
                // this device's disconnect reach the delegate.
                ObjC.Send(center, ObjC.Sel("addObserver:selector:name:object:"), callbacks.Instance, failed,
                    AVFoundation.Constant("AVCaptureSessionRuntimeErrorNotification"), session);
                ObjC.Send(center, ObjC.Sel("addObserver:selector:name:object:"), callbacks.Instance, failed,
                    AVFoundation.Constant("AVCaptureDeviceWasDisconnectedNotification"), device);

                ObjC.Send(session, ObjC.Sel("startRunning"));
                // startRunning returns once the session has started or failed. A false isRunning
                // means it never started.
                if (!ObjC.SendBool(session, ObjC.Sel("isRunning")))
                    throw new InvalidOperationException("The capture session did not start.");
                return new CaptureSessionRunner(callbacks, session, output, device);
            }
            catch
            {
                // Delivery and notifications are cut off and the session is stopped before
                // anything is released. The output is released even here because Start took it
                // over.
                callbacks?.Close(() => Unwire(callbacks.Instance, output), () => { if (session != 0) ObjC.Send(session, ObjC.Sel("stopRunning")); },
                    SampleBufferDelegate.TeardownTimeout);
                Foundation.Release(session);
                Foundation.Release(output);
                Foundation.Release(device);
                throw;
            }
        });
    }

    /// <summary>Stops delivery and the session; the native objects are freed once it has settled.</summary>
    internal void Stop()
    {
        // Unwire runs first so no more buffers or notifications arrive while the session stops.
        var outcome = _callbacks.Close(() => Unwire(_callbacks.Instance, _output),
            () => ObjC.InPool(() => ObjC.Send(_session, ObjC.Sel("stopRunning"))),
            SampleBufferDelegate.TeardownTimeout);
        // A session that did not stop in time may still deliver, so it is left alive with its delegate.
        if (outcome != CloseOutcome.Retired) return;
        Foundation.Release(_session);
        Foundation.Release(_output);
        Foundation.Release(_device);
    }

    private static void Unwire(nint instance, nint output) => ObjC.InPool(() =>
    {
        var center = ObjC.Send(ObjC.Class("NSNotificationCenter"), ObjC.Sel("defaultCenter"));
        // This drops both notification registrations of the delegate at once.
        ObjC.Send(center, ObjC.Sel("removeObserver:"), instance);
        // A nil delegate and queue stop the output from calling back into the delegate.
        ObjC.Send(output, ObjC.Sel("setSampleBufferDelegate:queue:"), 0, 0);
    });
}
