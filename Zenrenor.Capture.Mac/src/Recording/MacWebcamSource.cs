using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Mac.Recording;

/// <summary>
/// A camera through AVFoundation: an AVCaptureSession with an AVCaptureVideoDataOutput asked for
/// 32-bit BGRA, each frame copied out as tightly packed opaque BGRA.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacWebcamSource : IWebcamSource, ISampleBufferReceiver
{
    /// <summary>
    /// Held only while Start and Stop swap the runner and flags; frame delivery never takes it.
    /// </summary>
    private readonly object _gate = new();
    private CaptureSessionRunner? _runner;
    private volatile bool _isRunning;
    /// <summary>
    /// 0 while running, 1 once a loss has been reported; Start resets it so each session reports at
    /// most one loss.
    /// </summary>
    private int _lost;

    public MacWebcamSource(WebcamDevice device)
    {
        Device = device ?? throw new ArgumentNullException(nameof(device));
    }

    /// <summary>The cameras attached now, by their unique ID and name.</summary>
    public static IReadOnlyList<WebcamDevice> Enumerate()
        => AVFoundation.Available
            ? AVFoundation.Devices(AVFoundation.MediaTypeVideo).Select(d => new WebcamDevice { Id = d.Id, Name = d.Name }).ToList()
            : [];

    public WebcamDevice Device { get; }

    public bool IsRunning => _isRunning;

    public string? Refusal { get; private set; }

    public event EventHandler<WebcamFrame>? FrameCaptured;
    public event EventHandler<string>? DeviceLost;

    public void Start()
    {
        lock (_gate)
        {
            if (_isRunning) return;
            // Cleared before the session opens so that a stop signal from the new session is not
            // swallowed by the old flag.
            Interlocked.Exchange(ref _lost, 0);
            try
            {
                var output = ObjC.InPool(() =>
                {
                    var created = Foundation.New("AVCaptureVideoDataOutput");
                    ObjC.Send(created, ObjC.Sel("setVideoSettings:"), Foundation.Dictionary(
                        (CoreVideo.PixelFormatTypeKey, Foundation.Number((long)CoreVideo.PixelFormat32Bgra))));
                    // Frames that arrive while a delivery is still busy are dropped rather than
                    // queued, so latency does not build up.
                    ObjC.SendSetBool(created, ObjC.Sel("setAlwaysDiscardsLateVideoFrames:"), true);
                    return created;
                });
                // If this throws, _runner stays null and _isRunning stays false, so a later Start
                // tries again from scratch.
                _runner = CaptureSessionRunner.Start(this, "webcam", AVFoundation.MediaTypeVideo, Device.Id, output);
                Refusal = null;
                _isRunning = true;
            }
            catch (Exception ex)
            {
                Refusal = $"{Device.Name} could not be opened: {ex.Message}";
                throw;
            }
        }
    }

    public void Stop()
    {
        CaptureSessionRunner? runner;
        // The runner is taken and cleared under the lock but stopped outside it. A second Stop
        // finds null and does nothing.
        lock (_gate)
        {
            runner = _runner;
            _runner = null;
            _isRunning = false;
        }
        runner?.Stop();
    }

    public void Dispose() => Stop();

    void ISampleBufferReceiver.Receive(nint sampleBuffer, long type)
    {
        // Volatile read without the lock: frames that arrive after Stop or a loss are dropped.
        if (!_isRunning) return;
        var image = CoreMedia.CMSampleBufferGetImageBuffer(sampleBuffer);
        if (image == IntPtr.Zero) return;
        var pixels = CoreVideo.CopyBgra(image, out var width, out var height);
        if (pixels is null) return;
        // The fourth byte may be padding; frames are handed on opaque.
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        FrameCaptured?.Invoke(this, new WebcamFrame { Width = width, Height = height, Pixels = pixels });
    }

    void ISampleBufferReceiver.ProducerStopped(long code)
    {
        // Only the first stop report acts; a repeat gets no second event.
        if (Interlocked.Exchange(ref _lost, 1) != 0) return;
        _isRunning = false;
        Refusal = $"{Device.Name} stopped delivering pictures.";
        CrashLog.Write($"The camera stopped (code {code}).");
        DeviceLost?.Invoke(this, Device.Name);
        // The session is torn down off the delivery; Close defers itself when called from inside one.
        ThreadPool.QueueUserWorkItem(_ => Stop());
    }
}
