// Zenrenor - WASAPI audio capture source.
//
// A single background thread runs the whole capture loop (open device -> poll -> close).
// Each wakeup drains every packet currently available, then pads with silence up to the
// stream-clock deadline (time since Start at the configured sample rate), and a short
// idle sleep between wakeups keeps the loop from spinning when nothing was captured.
namespace Zenrenor.Capture.Windows.Recording;

using System.Diagnostics;
using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Recording.Interop;
using Zenrenor.Core.Recording;

/// <summary>
/// WASAPI-backed <see cref="IAudioSource"/> for system audio (loopback on a render
/// endpoint) or a microphone (a selected capture device, or the default one when
/// <c>deviceId</c> is null). One background thread owns the whole WASAPI lifecycle via
/// <see cref="ComApartment"/>. Emits PCM in <see cref="Format"/>, negotiated with
/// AUTOCONVERTPCM.
/// </summary>
public sealed class WasapiAudioSource : IAudioSource
{
    /// <summary>
    /// Requested shared-mode buffer length, passed to Initialize in 100-nanosecond ticks; 200 ms at
    /// 48 kHz holds about 9,600 frames.
    /// </summary>
    private static readonly TimeSpan BufferDuration = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Idle sleep only after a wakeup that drained nothing, so a busy stream is polled back to
    /// back.
    /// </summary>
    private const int PollIntervalMs = 10;
    private const uint StreamFlagsAutoConvertPcm = 0x80000000;
    private const uint StreamFlagsSrcDefaultQuality = 0x08000000;
    private const uint StreamFlagsLoopback = 0x00020000;

    private readonly object _gate = new();
    private Thread? _thread;
    private volatile bool _stopRequested;
    /// <summary>
    /// Cleared by Stop and by RaiseDeviceLost, so a lost device lets a later Start create a fresh
    /// thread.
    /// </summary>
    private volatile bool _isRunning;
    private volatile float _level;
    private bool _disposed;

    public WasapiAudioSource(AudioSourceKind kind, AudioFormat? format = null, string? deviceId = null)
    {
        Kind = kind;
        Format = format ?? AudioFormat.Default;
        DeviceId = deviceId;
    }

    public AudioSourceKind Kind { get; }
    public AudioFormat Format { get; }

    /// <summary>
    /// The render (loopback) or capture (microphone) endpoint id this source was built
    /// for, or <c>null</c> for "use the system default at capture time".
    /// </summary>
    public string? DeviceId { get; }

    /// <summary>
    /// Every render endpoint (Kind == <see cref="AudioSourceKind.SystemLoopback"/>) or
    /// capture endpoint (any other kind) currently active on this machine.
    /// </summary>
    public static IReadOnlyList<AudioDevice> EnumerateDevices(AudioSourceKind kind) =>
        Wasapi.EnumerateDevices(kind == AudioSourceKind.SystemLoopback ? Wasapi.DataFlowRender : Wasapi.DataFlowCapture)
            .Select(d => new AudioDevice { Id = d.Id, Name = d.Name })
            .ToList();

    public bool IsRunning => _isRunning;
    public float Level => _level;

    public event EventHandler<byte[]>? ChunkCaptured;
    public event EventHandler<string>? DeviceLost;

    public void Start()
    {
        Thread? previous;
        lock (_gate)
        {
            if (_isRunning) return;
            previous = _thread;
        }
        // A thread left behind by a Stop whose bounded join ran out must finish before a new one
        // reuses the client and device fields; joined outside _gate, as in Stop.
        if (previous is not null && previous != Thread.CurrentThread)
        {
            previous.Join();
        }
        lock (_gate)
        {
            if (_isRunning) return;
            _stopRequested = false;
            _isRunning = true;
            // The silence deadline and SinceStart both count from this timestamp, so it is set
            // before the thread can read it.
            _startedAt = Stopwatch.GetTimestamp();
            // Progress restarts at Start, so SinceProgress does not report the idle time before
            // this run as a stall.
            Volatile.Write(ref _lastProgress, _startedAt);
            _thread = new Thread(RunCaptureLoop) { IsBackground = true, Name = $"Wasapi-{Kind}" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            if (!_isRunning) return;
            _stopRequested = true;
            thread = _thread;
        }

        // Join is bounded at two seconds; if the thread is stuck in a COM call, the source still
        // reports stopped while that thread finishes on its own.
        thread?.Join(TimeSpan.FromSeconds(2));

        lock (_gate)
        {
            _isRunning = false;
            _level = 0;
        }
    }

    /// <summary>
    /// Whether <paramref name="hr"/> is <c>AUDCLNT_E_DEVICE_INVALIDATED</c>
    /// (<c>0x88890004</c>, the one <see cref="COMException.HResult"/> the capture loop
    /// maps to "device disconnected").
    /// </summary>
    internal static bool IsDeviceInvalidated(int hr) => hr == unchecked((int)0x88890004);

    /// <summary>
    /// The time the last <see cref="OpenDevice"/> call took, measured on the capture
    /// thread. <see cref="TimeSpan.Zero"/> until an open actually completes.
    /// </summary>
    public TimeSpan LastOpenDuration { get; private set; }

    /// <summary>
    /// Test hook invoked once on the capture thread, before <see cref="ComApartment.Enter"/>.
    /// Null in production.
    /// </summary>
    internal Action? BeforeCaptureThreadRunsForTest { get; set; }

    private void RunCaptureLoop()
    {
        BeforeCaptureThreadRunsForTest?.Invoke();
        // All WASAPI objects are created, used and released inside this apartment on this one
        // thread, so no COM pointer crosses threads.
        using var apartment = ComApartment.Enter();
        string? lostReason = null;
        try
        {
            var beforeOpen = SinceStart;
            OpenDevice();
            // Measures only the open, not the time the thread took to get scheduled.
            LastOpenDuration = SinceStart - beforeOpen;

            PollLoop();
        }
        catch (COMException ex) when (IsDeviceInvalidated(ex.HResult))
        {
            // Unplugged mid-capture - surfaced via DeviceLost.
            lostReason = "The " + DescribeKind() + " device was disconnected.";
        }
        catch (Exception)
        {
            // The endpoint could not be activated at all (no device of this kind on this
            // machine, or a COM failure).
            lostReason = "The " + DescribeKind() + " device could not be opened.";
        }
        finally
        {
            CleanUp();
            if (lostReason is not null)
            {
                RaiseDeviceLost(lostReason);
            }
        }
    }

    private void OpenDevice()
    {
        _enumerator = Wasapi.CreateDeviceEnumerator();
        IMMDevice device;
        // An empty id is treated like null and falls back to the default endpoint.
        if (DeviceId is { Length: > 0 } idForChosenDevice)
        {
            Wasapi.Check(_enumerator.GetDevice(idForChosenDevice, out device), "GetDevice");
        }
        else
        {
            var flow = Kind == AudioSourceKind.SystemLoopback ? Wasapi.DataFlowRender : Wasapi.DataFlowCapture;
            Wasapi.Check(_enumerator.GetDefaultAudioEndpoint(flow, Wasapi.ERoleConsole, out device), "GetDefaultAudioEndpoint");
        }
        _device = device;
        Guid audioClientIid = Wasapi.AudioClientRiid;
        Wasapi.Check(_device.Activate(in audioClientIid, Wasapi.ClsctxAll, IntPtr.Zero, out var audioClientObj), "IMMDevice.Activate(IAudioClient)");
        _client = (IAudioClient)audioClientObj;

        // The capture buffer is requested in the source's own PCM format even when the
        // endpoint's mix format differs - the reason AUTOCONVERTPCM is set.
        var format = WaveFormatEx.Pcm(Format.SampleRate, Format.Channels, Format.BitsPerSample);
        // AUTOCONVERTPCM lets the shared engine resample and convert the mix format to the
        // requested PCM; SRC_DEFAULT_QUALITY chooses the resampler quality for that conversion.
        uint streamFlags = StreamFlagsAutoConvertPcm | StreamFlagsSrcDefaultQuality;
        if (Kind == AudioSourceKind.SystemLoopback)
        {
            // Loopback captures what a render endpoint is playing, so it needs the render device
            // chosen above.
            streamFlags |= StreamFlagsLoopback;
        }

        Wasapi.Check(
            _client.Initialize(Wasapi.AudclntShareModeShared, streamFlags,
                BufferDuration.Ticks, 0, in format, IntPtr.Zero),
            "IAudioClient.Initialize");

        Guid captureClientIid = Wasapi.AudioCaptureClientRiid;
        Wasapi.Check(_client.GetService(in captureClientIid, out var captureObj), "IAudioClient.GetService");
        _captureClient = (IAudioCaptureClient)captureObj;

        Wasapi.Check(_client.Start(), "IAudioClient.Start");
    }

    private void PollLoop()
    {
        var captureClient = _captureClient!;
        long samplesConsumed = 0;

        // Nothing captured yet (initial buffer latency) - emit the owed silence now so
        // downstream consumers start advancing straight away.
        samplesConsumed += EmitOwedSilence(samplesConsumed);

        while (!_stopRequested)
        {
            var drainedAnyData = false;
            while (true)
            {
                // Written before every packet so a backlog drain keeps SinceProgress low and does
                // not look like a hang.
                Volatile.Write(ref _lastProgress, Stopwatch.GetTimestamp()); // reached per packet, not only after a full drain
                Wasapi.Check(captureClient.GetNextPacketSize(out var packetFrames), "GetNextPacketSize");
                if (packetFrames == 0)
                {
                    break;
                }

                // Timestamp and position outputs are ignored; pacing comes only from the stopwatch
                // deadline.
                var hr = captureClient.GetBuffer(out var dataPtr, out var framesAvailable, out var flags, out _, out _);
                if (hr == Wasapi.AudclntSBufferempty)
                {
                    // No packet actually available yet - stop draining for now rather
                    // than treating it as an error.
                    break;
                }
                Wasapi.Check(hr, "GetBuffer");

                // For example, 480 frames of 16-bit stereo with a BlockAlign of 4 give 1,920
                // bytes.
                int byteCount = framesAvailable * Format.BlockAlign;
                var bytes = new byte[byteCount];
                if ((flags & AudclntBufferflagsSilent) == 0)
                {
                    Marshal.Copy(dataPtr, bytes, 0, byteCount);
                }
                // When flags has AUDCLNT_BUFFERFLAGS_SILENT set, dataPtr must not be
                // read - bytes stays zero-filled from the new-array initialization above,
                // which is exactly silence.

                Wasapi.Check(captureClient.ReleaseBuffer(framesAvailable), "ReleaseBuffer");

                samplesConsumed += framesAvailable;
                // The meter reads a 16-bit sample layout, so it assumes BitsPerSample is 16.
                _level = AudioLevelMeter.ComputeLevel16(bytes);
                ChunkCaptured?.Invoke(this, bytes);

                drainedAnyData = true;
            }

            // Fills any gap where the device delivered less than real time, such as loopback while
            // nothing is playing, so consumers always receive a continuous timeline.
            samplesConsumed += EmitOwedSilence(samplesConsumed);

            if (!drainedAnyData)
            {
                Thread.Sleep(PollIntervalMs);
            }
        }
    }

    private long EmitOwedSilence(long samplesEmitted)
    {
        // Frames owed by wall time, truncated to a whole frame; for example, 1.5 s at 44,100 Hz
        // gives 66,150.
        var deadlineFrames = (long)(SinceStart.TotalSeconds * Format.SampleRate);
        // Zero or negative when captured data has caught up to or run ahead of the clock, and in
        // that case nothing is padded.
        var owed = deadlineFrames - samplesEmitted;
        if (owed <= 0)
        {
            return 0;
        }
        // Padding is silence, so the level drops to zero rather than keeping the stale
        // last reading.
        _level = 0f;
        ChunkCaptured?.Invoke(this, new byte[owed * Format.BlockAlign]);
        return owed;
    }

    private void RaiseDeviceLost(string reason)
    {
        lock (_gate)
        {
            _isRunning = false;
            _level = 0f;
        }
        DeviceLost?.Invoke(this, reason);
    }

    private string DescribeKind() => Kind == AudioSourceKind.SystemLoopback ? "system audio" : "microphone";

    /// <summary>
    /// Released in reverse order of creation; the client is stopped before release, and a Stop
    /// failure on an invalidated device is ignored.
    /// </summary>
    private void CleanUp()
    {
        if (_captureClient is not null)
        {
            Marshal.ReleaseComObject(_captureClient);
            _captureClient = null;
        }
        if (_client is not null)
        {
            try { _client.Stop(); } catch (COMException) { }
            Marshal.ReleaseComObject(_client);
            _client = null;
        }
        if (_device is not null)
        {
            Marshal.ReleaseComObject(_device);
            _device = null;
        }
        if (_enumerator is not null)
        {
            Marshal.ReleaseComObject(_enumerator);
            _enumerator = null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop works out the real state itself, so Dispose needs no other teardown.
        Stop();
    }

    private IMMDeviceEnumerator? _enumerator;
    private IMMDevice? _device;
    private IAudioClient? _client;
    private IAudioCaptureClient? _captureClient;

    private long _startedAt;
    // Read cross-thread via SinceProgress, written from the capture thread via
    // Volatile.Write - a Stopwatch timestamp stored as a long.
    private long _lastProgress = Stopwatch.GetTimestamp();

    /// <summary>
    /// Time since the capture loop last made progress - reset on every pass through the
    /// packet-drain loop, so a long backlog drain still counts as progress.
    /// </summary>
    public TimeSpan SinceProgress => Stopwatch.GetElapsedTime(Volatile.Read(ref _lastProgress));

    /// <summary>
    /// Stopwatch-based, not DateTime-based, so it stays monotonic even if the wall clock
    /// is adjusted mid-recording.
    /// </summary>
    private TimeSpan SinceStart => Stopwatch.GetElapsedTime(_startedAt);

    /// <summary>
    /// GetBuffer's <c>pdwFlags</c> AUDCLNT_BUFFERFLAGS_SILENT bit (0x2) - see
    /// <see cref="PollLoop"/> for why this is checked rather than trusting the buffer
    /// pointer unconditionally.
    /// </summary>
    private const uint AudclntBufferflagsSilent = 2;
}
