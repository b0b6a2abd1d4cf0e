using System.Diagnostics;
using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Mac.Recording;

/// <summary>AVAuthorizationStatus for the microphone.</summary>
public enum MicrophoneAccess
{
    NotDetermined = 0,
    Restricted = 1,
    Denied = 2,
    Granted = 3,
}

/// <summary>The microphones attached now.</summary>
[SupportedOSPlatform("macos")]
public static class MacMicrophoneDevices
{
    public static IReadOnlyList<AudioDevice> Enumerate()
        => AVFoundation.Available
            ? AVFoundation.Devices(AVFoundation.MediaTypeAudio).Select(d => new AudioDevice { Id = d.Id, Name = d.Name }).ToList()
            : [];
}

/// <summary>
/// A microphone through an AVCaptureSession and an AVCaptureAudioDataOutput, delivering
/// interleaved 16-bit PCM in <see cref="AudioFormat.Default"/>.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacMicrophoneSource : IAudioSource, ISampleBufferReceiver
{
    private readonly object _gate = new();
    private CaptureSessionRunner? _runner;
    private volatile bool _isRunning;
    private volatile float _level;
    private long _lastProgress = Stopwatch.GetTimestamp();
    private int _lost;

    /// <param name="deviceId">The device's unique ID, or null or empty for the system's default input.</param>
    public MacMicrophoneSource(string? deviceId)
    {
        DeviceId = string.IsNullOrEmpty(deviceId) ? null : deviceId;
    }

    /// <summary>Whether this app may use the microphone, read afresh each time.</summary>
    public static MicrophoneAccess Access()
    {
        // Without AVFoundation there can be no access, so this reports Restricted rather than
        // NotDetermined.
        if (!AVFoundation.Available) return MicrophoneAccess.Restricted;
        var status = ObjC.Send(ObjC.Class("AVCaptureDevice"), ObjC.Sel("authorizationStatusForMediaType:"), AVFoundation.MediaTypeAudio);
        // Any status value outside the enum is reported as Restricted, so callers only see the
        // four known values.
        return Enum.IsDefined(typeof(MicrophoneAccess), (int)status) ? (MicrophoneAccess)(int)status : MicrophoneAccess.Restricted;
    }

    public string? DeviceId { get; }

    public AudioSourceKind Kind => AudioSourceKind.Microphone;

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
            // A second Start while running does nothing. The session is not restarted.
            if (_isRunning) return;
            // Clearing _lost lets this run report a loss once more. The progress clock restarts so
            // SinceProgress does not count time from an earlier run.
            Interlocked.Exchange(ref _lost, 0);
            Interlocked.Exchange(ref _lastProgress, Stopwatch.GetTimestamp());
            var output = ObjC.InPool(() =>
            {
                var created = Foundation.New("AVCaptureAudioDataOutput");
                // Asked for the format the mixer takes; the reader converts whatever still differs.
                ObjC.Send(created, ObjC.Sel("setAudioSettings:"), Foundation.Dictionary(
                    (AVFoundation.Constant("AVFormatIDKey"), Foundation.Number((long)AudioStreamBasicDescription.LinearPcm)),
                    (AVFoundation.Constant("AVSampleRateKey"), Foundation.Number((double)Format.SampleRate)),
                    (AVFoundation.Constant("AVNumberOfChannelsKey"), Foundation.Number((long)Format.Channels)),
                    (AVFoundation.Constant("AVLinearPCMBitDepthKey"), Foundation.Number(16L)),
                    (AVFoundation.Constant("AVLinearPCMIsFloatKey"), Foundation.Number(false)),
                    (AVFoundation.Constant("AVLinearPCMIsNonInterleaved"), Foundation.Number(false)),
                    (AVFoundation.Constant("AVLinearPCMIsBigEndianKey"), Foundation.Number(false))));
                return created;
            });
            // If this throws, the runner has already released the output and _isRunning stays
            // false.
            _runner = CaptureSessionRunner.Start(this, "microphone", AVFoundation.MediaTypeAudio, DeviceId, output);
            _isRunning = true;
        }
    }

    public void Stop()
    {
        CaptureSessionRunner? runner;
        lock (_gate)
        {
            // The runner is taken under the lock but stopped outside it, because its teardown can
            // wait up to the teardown timeout.
            runner = _runner;
            _runner = null;
            _isRunning = false;
            _level = 0;
        }
        runner?.Stop();
    }

    public void Dispose() => Stop();

    void ISampleBufferReceiver.Receive(nint sampleBuffer, long type)
    {
        // Buffers still queued after Stop are dropped here.
        if (!_isRunning) return;
        if (SampleBufferAudio.Read(sampleBuffer, Format) is not { } chunk) return;
        Interlocked.Exchange(ref _lastProgress, Stopwatch.GetTimestamp());
        _level = chunk.Peak;
        // An empty chunk still counts as progress and sets the level, but it raises no event.
        if (chunk.Pcm.Length > 0) ChunkCaptured?.Invoke(this, chunk.Pcm);
    }

    void ISampleBufferReceiver.ProducerStopped(long code)
    {
        // The disconnect and the runtime-error notification can both fire. Only the first one in a
        // run is reported.
        if (Interlocked.Exchange(ref _lost, 1) != 0) return;
        _isRunning = false;
        _level = 0;
        CrashLog.Write($"The microphone stopped (code {code}).");
        DeviceLost?.Invoke(this, "The microphone was disconnected or stopped working.");
        // Stop runs on the thread pool rather than here, because it tears down the delegate whose
        // callback is running.
        ThreadPool.QueueUserWorkItem(_ => Stop());
    }
}
