using System.Diagnostics;
using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Mac.Recording;

/// <summary>
/// What the Mac is playing, through a ScreenCaptureKit stream that captures audio only (macOS 13
/// and later), leaving this app's own sound out. The Screen Recording grant covers it. Chunks are
/// interleaved 16-bit PCM in <see cref="AudioFormat.Default"/>.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed unsafe class MacSystemAudioSource : IAudioSource, ISampleBufferReceiver
{
    private const string FrameworkPath = "/System/Library/Frameworks/ScreenCaptureKit.framework/ScreenCaptureKit";

    // SCStreamOutputTypeAudio.
    private const nint AudioOutput = 1;

    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// This is checked once per process. The version check comes first so the framework is only
    /// loaded on macOS 13 or later. Blocks are required because starting and stopping take
    /// completion handlers.
    /// </summary>
    private static readonly Lazy<bool> Present = new(() =>
    {
        if (!OperatingSystem.IsMacOSVersionAtLeast(13)) return false;
        ObjC.LoadFramework(FrameworkPath);
        var configuration = ObjC.Class("SCStreamConfiguration");
        return ObjC.Class("SCStream") != 0 && configuration != 0 && ObjC.Class("SCShareableContent") != 0
            && ObjC.SendBool1(configuration, ObjC.Sel("instancesRespondToSelector:"), ObjC.Sel("setCapturesAudio:"))
            && ObjCBlock.Available;
    });

    private readonly object _gate = new();
    private SampleBufferDelegate? _callbacks;
    private nint _stream;
    private volatile bool _isRunning;
    private volatile float _level;
    private long _lastProgress = Stopwatch.GetTimestamp();
    private int _lost;

    /// <summary>True where ScreenCaptureKit can capture audio.</summary>
    public static bool IsAvailable => Present.Value;

    public AudioSourceKind Kind => AudioSourceKind.SystemAudio;

    public AudioFormat Format => AudioFormat.Default;

    public bool IsRunning => _isRunning;

    public float Level => _level;

    public TimeSpan SinceProgress => Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastProgress));

    public event EventHandler<byte[]>? ChunkCaptured;
    public event EventHandler<string>? DeviceLost;

    public void Start()
    {
        lock (_gate)
        {
            // Start does nothing while already running, the same as the microphone source.
            if (_isRunning) return;
            if (!IsAvailable) throw new PlatformNotSupportedException("Recording the Mac's sound needs macOS 13 or later.");
            Interlocked.Exchange(ref _lost, 0);
            Interlocked.Exchange(ref _lastProgress, Stopwatch.GetTimestamp());
            // StartStream sets _callbacks and _stream only on success. If it throws, _isRunning
            // stays false and Stop finds nothing.
            ObjC.InPool(StartStream);
            _isRunning = true;
        }
    }

    private void StartStream()
    {
        var content = ScreenCaptureKitCore.ShareableContent();
        if (content.TimedOut) throw new TimeoutException("ScreenCaptureKit did not answer in time.");
        // A zero result without a timeout usually means the Screen Recording grant is missing,
        // which is why the message points there.
        if (content.Result == 0)
            throw new InvalidOperationException($"ScreenCaptureKit refused to list what can be recorded (error {content.ErrorCode}). Check Screen Recording in System Settings > Privacy & Security.");

        nint filter = 0, configuration = 0, stream = 0;
        SampleBufferDelegate? callbacks = null;
        try
        {
            var displays = ObjC.Send(content.Result, ObjC.Sel("displays"));
            // The main display is preferred, and the first offered display is the fallback. The
            // filter needs a display even though only sound is kept.
            var display = ScreenCaptureKitCore.Find(displays, "displayID", CoreGraphics.CGMainDisplayID());
            if (display == 0 && Foundation.Count(displays) > 0) display = Foundation.At(displays, 0);
            if (display == 0) throw new InvalidOperationException("No display was offered to record the sound of.");

            // If this app is not among the shareable applications, nothing is excluded by
            // application. Its sound is still left out by setExcludesCurrentProcessAudio.
            var us = ScreenCaptureKitCore.OurApplication(content.Result);
            filter = ObjC.Send(ObjC.Send(ObjC.Class("SCContentFilter"), ObjC.Sel("alloc")),
                ObjC.Sel("initWithDisplay:excludingApplications:exceptingWindows:"),
                display, us != 0 ? ObjC.ArrayWith(us) : ScreenCaptureKitCore.EmptyArray(), ScreenCaptureKitCore.EmptyArray());

            configuration = Foundation.New("SCStreamConfiguration");
            ObjC.SendSetBool(configuration, ObjC.Sel("setCapturesAudio:"), true);
            ObjC.SendSetBool(configuration, ObjC.Sel("setExcludesCurrentProcessAudio:"), true);
            ObjC.Send(configuration, ObjC.Sel("setSampleRate:"), Format.SampleRate);
            ObjC.Send(configuration, ObjC.Sel("setChannelCount:"), Format.Channels);
            // The stream must still carry video; it is kept as small and as slow as it goes.
            ObjC.Send(configuration, ObjC.Sel("setWidth:"), 2);
            ObjC.Send(configuration, ObjC.Sel("setHeight:"), 2);
            // A CMTime of 1/1 is one second, so at most one 2×2 frame is produced each second.
            ObjC.SendSetTime(configuration, ObjC.Sel("setMinimumFrameInterval:"), CMTime.Make(1, 1));

            callbacks = new SampleBufferDelegate(this, "system-audio");
            stream = ObjC.Send(ObjC.Send(ObjC.Class("SCStream"), ObjC.Sel("alloc")),
                ObjC.Sel("initWithFilter:configuration:delegate:"), filter, configuration, callbacks.Instance);
            if (stream == 0) throw new InvalidOperationException("The sound stream could not be created.");

            nint error = 0;
            // Only the audio output type is registered. Screen frames are still filtered out in
            // Receive.
            if (!ObjC.SendBool4(stream, ObjC.Sel("addStreamOutput:type:sampleHandlerQueue:error:"), callbacks.Instance, AudioOutput, callbacks.Queue, (nint)(&error)))
                throw new InvalidOperationException(Foundation.Describe(error) ?? "The sound stream would not take its output.");

            // This blocks until the completion handler reports, or for at most StartTimeout, which
            // is 5 seconds.
            var started = ObjCCompletion.CallForError(
                block => ObjC.Send(stream, ObjC.Sel("startCaptureWithCompletionHandler:"), block), StartTimeout);
            if (started.TimedOut) throw new TimeoutException("The sound stream did not start in time.");
            if (started.ErrorDomain is not null)
                throw new InvalidOperationException($"The sound stream would not start ({started.ErrorDomain} {started.ErrorCode}).");

            _callbacks = callbacks;
            _stream = stream;
        }
        catch
        {
            if (callbacks is not null)
            {
                var failed = stream;
                // A stream that may have started is stopped before its last reference is released
                // below.
                callbacks.Close(() => { }, () => StopStream(failed), SampleBufferDelegate.TeardownTimeout);
            }
            Foundation.Release(stream);
            throw;
        }
        finally
        {
            // The stream keeps its own references to the filter and the configuration.
            Foundation.Release(filter);
            Foundation.Release(configuration);
            // The shareable content comes from ScreenCaptureKitCore and is released through it, on
            // success and on failure alike.
            ScreenCaptureKitCore.Release(content.Result);
        }
    }

    public void Stop()
    {
        SampleBufferDelegate? callbacks;
        nint stream;
        lock (_gate)
        {
            callbacks = _callbacks;
            stream = _stream;
            _callbacks = null;
            _stream = 0;
            _isRunning = false;
            _level = 0;
        }
        // Null means the source never started or was already stopped, so repeated Stop and Dispose
        // calls do nothing.
        if (callbacks is null) return;

        var outcome = callbacks.Close(
            () => ObjC.InPool(() =>
            {
                nint error = 0;
                // The error is ignored, because the stream is stopped and released next either
                // way.
                ObjC.SendBool3(stream, ObjC.Sel("removeStreamOutput:type:error:"), callbacks.Instance, AudioOutput, (nint)(&error));
            }),
            () => StopStream(stream),
            SampleBufferDelegate.TeardownTimeout);
        // A stream that did not settle in time is left alive, because it may still call its
        // delegate.
        if (outcome == CloseOutcome.Retired) Foundation.Release(stream);
    }

    public void Dispose() => Stop();

    private static void StopStream(nint stream)
    {
        // The stream is zero when creating it failed, and then there is nothing to stop.
        if (stream == 0) return;
        ObjC.InPool(() => ObjCCompletion.CallForError(
            block => ObjC.Send(stream, ObjC.Sel("stopCaptureWithCompletionHandler:"), block), SampleBufferDelegate.TeardownTimeout));
    }

    void ISampleBufferReceiver.Receive(nint sampleBuffer, long type)
    {
        // This drops any sample buffer that is not audio.
        if (type != AudioOutput || !_isRunning) return;
        if (SampleBufferAudio.Read(sampleBuffer, Format) is not { } chunk) return;
        Interlocked.Exchange(ref _lastProgress, Stopwatch.GetTimestamp());
        _level = chunk.Peak;
        if (chunk.Pcm.Length > 0) ChunkCaptured?.Invoke(this, chunk.Pcm);
    }

    void ISampleBufferReceiver.ProducerStopped(long code)
    {
        // Only the first stop in a run is logged and reported.
        if (Interlocked.Exchange(ref _lost, 1) != 0) return;
        _isRunning = false;
        _level = 0;
        CrashLog.Write($"The system sound stream stopped (code {code}).");
        DeviceLost?.Invoke(this, "macOS stopped sharing the Mac's sound.");
        // Stop runs on the thread pool rather than here, because it closes the delegate whose
        // callback is running.
        ThreadPool.QueueUserWorkItem(_ => Stop());
    }
}
