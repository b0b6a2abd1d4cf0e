/*
 * Runs a screen recording in a separate worker process and presents it locally as an ordinary
 * recording session. Start launches the worker and sends the request as the first JSON line over a
 * private named pipe. It then waits for the worker's ready status and starts a one-second timer
 * that forwards heartbeats while the caller keeps beating. A background reader applies each status
 * line to the frame count, elapsed time, audio levels, webcam frames and warnings. A result line,
 * the end of the stream, or a failed write completes the finish task, which Stop waits on.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using SkiaSharp;
using Zenrenor.App.Recording;
using Zenrenor.App.Settings;
using Zenrenor.Capture.Windows.Recording;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Recording.Transcription;

namespace Zenrenor.Desktop;

/// <summary>
/// A recording session whose frames are captured and encoded by a separate worker
/// process, driven over a named pipe with line-delimited commands and JSON status.
/// </summary>
internal sealed class RemoteRecordingSession : RecordingSession
{
    /// <summary>
    /// The base class is given this frame rate. Interrupted results also report it.
    /// </summary>
    const int FramesPerSecond = 15;

    /// <summary>
    /// Built once in the constructor. It is serialized as the first line the worker receives.
    /// </summary>
    private readonly RecordingWorkerRequest _request;
    private readonly NamedPipeServerStream _pipe;
    private readonly RemoteAudio[] _audio;
    private readonly RemoteWebcam? _webcam;
    private ITranscriberProcess? _worker;
    private StreamWriter? _commands;
    private System.Threading.Timer? _heartbeat;
    /// <summary>
    /// Stopwatch timestamp of the last ControlHeartbeat call. Zero means the caller has not beaten
    /// yet.
    /// </summary>
    private long _lastControlHeartbeat;
    private VideoSinkFormat _format = null!;
    /// <summary>
    /// Used as a flag with Interlocked.Exchange, so Dispose runs its body once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Set to 1 by the first Stop call. After that, worker status lines no longer report state, so
    /// Stopping is not overwritten by Recording or Paused.
    /// </summary>
    private int _stopRequested;
    /// <summary>
    /// Completed by the reader thread, so continuations run asynchronously and do not run on that
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<VideoSinkResult> _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Swapped as a whole object by the reader and read with Volatile.Read, so FramesWritten and
    /// Elapsed always come from one status line.
    /// </summary>
    private RecordingWorkerStatus _status = new();
    /// <summary>
    /// Lets only one command write to the pipe at a time, because Send starts writes without
    /// awaiting them.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public RemoteRecordingSession(RecordingTarget target, AppSettings settings, string output, int width, int height)
        : base(new EmptySink(), FramesPerSecond, null)
    {
        // MaxMinutes is clamped to 1..1440. A setting of 0 becomes 1 minute and 5000 becomes 1440,
        // which is a full day.
        _request = new RecordingWorkerRequest
        {
            Kind = target.Kind,
            Region = target.Region,
            Window = target.WindowHandle,
            Monitor = target.MonitorId,
            Output = output,
            SystemAudio = settings.CaptureSystemAudio,
            Microphone = settings.CaptureMicrophone,
            MicrophoneId = settings.MicrophoneDeviceId,
            Webcam = settings.CaptureWebcam,
            WebcamId = settings.WebcamDeviceId,
            MaxMinutes = Math.Clamp(settings.RecordingMaxMinutes, 1, 1440),
        };

        // A fresh GUID in "N" form makes each session's pipe name unique.
        string pipeName = "ScreenSnip-recording-" + Guid.NewGuid().ToString("N");
        // Allows at most one server instance, and CurrentUserOnly limits connections to the same
        // user account.
        _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        PipeName = pipeName;

        // Sources whose setting is off are left as null. OfType then removes them, so the array
        // holds zero, one or two entries.
        _audio = new RemoteAudio?[]
        {
            settings.CaptureSystemAudio ? new RemoteAudio(AudioSourceKind.SystemAudio) : null,
            settings.CaptureMicrophone ? new RemoteAudio(AudioSourceKind.Microphone) : null,
        }.OfType<RemoteAudio>().ToArray();
        // No monitor is created when neither system audio nor microphone is captured.
        AudioMonitor = _audio.Length == 0 ? null : new RecordingAudioMonitor(_audio);

        if (settings.CaptureWebcam)
            _webcam = new RemoteWebcam();
    }

    private string PipeName { get; }

    public RecordingAudioMonitor? AudioMonitor { get; }

    public IWebcamSource? Webcam => _webcam;

    public override string OutputPath => _request.Output;

    public override int FramesWritten => Volatile.Read(ref _status).Frames;

    public override TimeSpan Elapsed => TimeSpan.FromTicks(Volatile.Read(ref _status).ElapsedTicks);

    public override void Start(VideoSinkFormat format)
    {
        // Stored before anything can fail, because Interrupted reads its width and height.
        _format = format;
        try
        {
            // The worker is this same executable, taken from the assembly's folder and started
            // with a worker flag and the pipe name.
            string workerPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location)!, "Zenrenor.Desktop.exe");
            _worker = TranscriberProcess.Start(workerPath, ["--recording-worker", PipeName]);
            _ = _worker.DrainAsync(CancellationToken.None);

            using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Throws OperationCanceledException if the worker has not connected within 15 seconds.
            // The catch below then disposes the session.
            _pipe.WaitForConnectionAsync(connectTimeout.Token).GetAwaiter().GetResult();
            _commands = new StreamWriter(_pipe, null, -1, leaveOpen: true) { AutoFlush = true };
            // The request must be the first line the worker reads. The status reader is started
            // only after it is sent.
            Send(JsonSerializer.Serialize(_request));
            _ = Task.Run(ReadStatusAsync);
            // Throws TimeoutException after 15 seconds. It also rethrows the exception the reader
            // puts on _ready when the worker ends or fails before the ready line.
            _ready.Task.WaitAsync(TimeSpan.FromSeconds(15)).GetAwaiter().GetResult();
            ReportState(RecordingState.Recording);

            // Only keep the worker alive while the controlling side is still beating.
            _heartbeat = new System.Threading.Timer(_ =>
            {
                long last = Volatile.Read(ref _lastControlHeartbeat);
                // A heartbeat is forwarded only if the caller has beaten within the last 10
                // seconds. If the caller stops beating, the worker stops receiving heartbeats.
                if (last != 0 && Stopwatch.GetElapsedTime(last) < TimeSpan.FromSeconds(10))
                    Send("heartbeat");
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
        catch
        {
            // Disposing kills nothing explicitly, but it does dispose the worker handle and the
            // pipe. The original exception is then rethrown.
            Dispose();
            throw;
        }
    }

    public override void ControlHeartbeat()
    {
        // The first call also sends "begin", before the timestamp becomes non-zero.
        if (_lastControlHeartbeat == 0)
            Send("begin");
        Volatile.Write(ref _lastControlHeartbeat, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Fire-and-forget. SendAsync handles its own failures.
    /// </summary>
    private void Send(string command) => _ = SendAsync(command);

    private async Task SendAsync(string command)
    {
        // This single two-second budget covers both waiting for the gate and writing the line.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // Tracks whether the gate was actually acquired. If WaitAsync timed out, the finally block
        // must not release it.
        bool entered = false;
        try
        {
            await _writeGate.WaitAsync(timeout.Token);
            entered = true;
            var writer = _commands;
            if (writer is not null)
                await writer.WriteLineAsync(command.AsMemory(), timeout.Token);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // A failed or timed-out write is treated as a dead worker. The session gets an
            // interrupted result, unless a result was already set, and the worker process is
            // killed.
            _finished.TrySetResult(Interrupted("Recording worker stopped accepting commands."));
            _worker?.Kill();
            RequestAutomaticStop();
        }
        finally
        {
            if (entered)
                _writeGate.Release();
        }
    }

    private async Task ReadStatusAsync()
    {
        try
        {
            // Disposing the reader leaves the pipe open, because _commands still writes to it.
            using var reader = new StreamReader(_pipe, null, true, -1, leaveOpen: true);
            while (await reader.ReadLineAsync() is { } line)
            {
                // Lines longer than 16,000,000 characters end the reader through the catch below.
                if (line.Length > 16_000_000)
                    throw new InvalidDataException("Recording status exceeds its size limit.");

                var status = JsonSerializer.Deserialize<RecordingWorkerStatus>(line)
                    ?? throw new InvalidDataException("Invalid recording status.");

                // A ready line carries nothing else to apply. It only releases Start.
                if (status.Ready)
                {
                    _ready.TrySetResult(true);
                    continue;
                }

                // Only Recording and Paused lines replace _status. Frame count and elapsed time
                // therefore keep their last values once the worker moves to other states.
                if (status.State is RecordingState.Recording or RecordingState.Paused)
                {
                    Volatile.Write(ref _status, status);
                    if (Volatile.Read(ref _stopRequested) == 0)
                        ReportState(status.State);
                }

                // Each source takes the level that matches its kind. The same AudioLost value goes
                // to both sources.
                foreach (var source in _audio)
                    source.Update(source.Kind == AudioSourceKind.SystemAudio ? status.SystemLevel : status.MicrophoneLevel,
                        status.AudioLost);
                _webcam?.Update(status.WebcamFrame, status.WebcamLost);

                if (status.Warning is { } warning)
                    ReportSafetyWarning(warning);

                if (status.Result is { } result)
                {
                    // The first result wins. A later timeout or write failure cannot replace it.
                    _finished.TrySetResult(result);
                    // A result before the ready line means the worker ended while initialising, so
                    // Start fails with its reason instead of waiting out the timeout.
                    _ready.TrySetException(new IOException(result.Message ?? "Recording worker ended before initialization completed."));
                    RequestAutomaticStop();
                    return;
                }
            }

            // The stream ended without a result line, so the worker closed the pipe without
            // confirming a saved file.
            _finished.TrySetResult(Interrupted("Recording worker exited before confirming a saved file."));
            _ready.TrySetException(new IOException("Recording worker exited before initialization completed."));
        }
        catch (Exception ex)
        {
            _ready.TrySetException(ex);
            _finished.TrySetResult(Interrupted("Recording worker connection failed."));
        }
        finally
        {
            RequestAutomaticStop();
        }
    }

    /// <summary>
    /// Width and height are rounded up to even numbers: 1919 becomes 1920, while 1080 stays 1080.
    /// </summary>
    private VideoSinkResult Interrupted(string reason) =>
        VideoSinkResult.Fail(reason + " Completed segments are retained in the recording's .recovery folder; the unfinished tail may be lost.") with
        {
            OutputPath = _request.Output,
            Width = (_format.Width + 1) & ~1,
            Height = (_format.Height + 1) & ~1,
            FramesPerSecond = FramesPerSecond,
            FramesWritten = FramesWritten,
        };

    public override bool Pause()
    {
        // Returns true even when already paused. The command is sent again and the state is
        // reported again.
        if (State is not (RecordingState.Recording or RecordingState.Paused))
            return false;
        Send("pause");
        // Paused is reported at once, without waiting for the worker. Resume does not do the same,
        // so the Recording state returns only when a worker status line says so.
        ReportState(RecordingState.Paused);
        return true;
    }

    public override bool Resume()
    {
        if (State != RecordingState.Paused)
            return false;
        Send("resume");
        return true;
    }

    public override VideoSinkResult Stop()
    {
        // Only the first Stop call reports Stopping and sends "stop". Later calls just wait for
        // the same result.
        if (Interlocked.Exchange(ref _stopRequested, 1) == 0)
        {
            ReportState(RecordingState.Stopping);
            Send("stop");
        }

        VideoSinkResult result;
        try
        {
            result = _finished.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            _worker?.Kill();
            // TrySetResult can lose a race to a real result that arrives just after the timeout.
            // Reading the task below returns whichever result won.
            _finished.TrySetResult(Interrupted("Recording worker did not finish within 30 seconds and was stopped."));
            result = _finished.Task.GetAwaiter().GetResult();
        }

        // The final state follows the result, so an interrupted result reports Failed.
        ReportState(result.Success ? RecordingState.Completed : RecordingState.Failed);
        return result;
    }

    public override void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _heartbeat?.Dispose();
        (_worker as IDisposable)?.Dispose();
        _pipe.Dispose();
        foreach (var source in _audio)
            source.Dispose();
        _webcam?.Dispose();

        // Reports Failed if the session is disposed before it reaches a terminal state, for
        // example after Start fails.
        if (State is not (RecordingState.Completed or RecordingState.Failed))
            ReportState(RecordingState.Failed);
        base.Dispose();
    }

    /// <summary>
    /// Handed to the base class so that no frames are encoded locally. Finish always reports
    /// failure, because the real file comes from the worker.
    /// </summary>
    private sealed class EmptySink : IVideoSink, IDisposable
    {
        public void Start(VideoSinkFormat format) { }

        public void WriteFrame(SKBitmap frame, TimeSpan timestamp) { }

        public VideoSinkResult Finish() => VideoSinkResult.Fail("Remote worker has no local sink.");

        public void Dispose() { }
    }

    private sealed class RemoteAudio : IAudioSource, IDisposable
    {
        public RemoteAudio(AudioSourceKind kind)
        {
            Kind = kind;
            IsRunning = true;
        }

        public AudioSourceKind Kind { get; }

        public AudioFormat Format => AudioFormat.Default;

        public bool IsRunning { get; private set; }

        public float Level { get; private set; }

        /// <summary>
        /// Add and remove do nothing, so subscribers never receive audio chunks. The audio stays in
        /// the worker.
        /// </summary>
        public event EventHandler<byte[]>? ChunkCaptured
        {
            add { }
            remove { }
        }

        public event EventHandler<string>? DeviceLost;

        public void Update(float level, string? lost)
        {
            // Levels are clamped to 0..1. For example, 1.3 becomes 1 and -0.2 becomes 0.
            Level = Math.Clamp(level, 0f, 1f);
            // DeviceLost is raised for every status line that carries a lost message, not just the
            // first one.
            if (lost is not null)
            {
                IsRunning = false;
                DeviceLost?.Invoke(this, lost);
            }
        }

        public void Start() { }

        public void Stop() => IsRunning = false;

        public void Dispose() => Stop();
    }

    private sealed class RemoteWebcam : IWebcamSource, IDisposable
    {
        /// <summary>
        /// Each read returns a new device object with fixed values.
        /// </summary>
        public WebcamDevice Device => new() { Id = "recording-worker", Name = "Recording webcam" };

        public event EventHandler<WebcamFrame>? FrameCaptured;

        public event EventHandler<string>? DeviceLost;

        public bool IsRunning { get; private set; } = true;

        public void Update(WebcamFrame? frame, string? lost)
        {
            // Only frames of at most 1920x1080 with exactly four bytes per pixel are passed on. A
            // 640x480 frame must hold 1,228,800 bytes; any other length is dropped silently.
            if (frame is { Width: > 0 and <= 1920, Height: > 0 and <= 1080 }
                && frame.Pixels.Length == frame.Width * frame.Height * 4)
            {
                FrameCaptured?.Invoke(this, frame);
            }

            if (lost is not null)
            {
                IsRunning = false;
                DeviceLost?.Invoke(this, lost);
            }
        }

        public void Start() { }

        public void Stop() => IsRunning = false;

        public void Dispose() => Stop();
    }
}
