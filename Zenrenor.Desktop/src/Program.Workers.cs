using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Zenrenor.Core.Documents;
using static Zenrenor.Desktop.CaptureActions;

namespace Zenrenor.Desktop;

internal static partial class Program
{
    /// <summary>
    /// Sends the foreground a preview at most 320 pixels wide that keeps the aspect ratio. For
    /// example, 1280x720 becomes 320x180.
    /// </summary>
    private static Zenrenor.Core.Recording.WebcamFrame ResizeWebcamPreview(Zenrenor.Core.Recording.WebcamFrame frame)
    {
        // The buffer must be exactly width × height × 4 bytes of BGRA. The product is computed as
        // a long, so 8192 × 8192 × 4 does not overflow int.
        if (frame.Width is < 1 or > 8192 || frame.Height is < 1 or > 8192
            || frame.Pixels.Length != (long)frame.Width * frame.Height * 4)
        {
            throw new InvalidDataException("Webcam returned an invalid pixel buffer.");
        }

        // Frames 320 pixels wide or narrower are passed on unchanged.
        if (frame.Width <= 320)
        {
            return frame;
        }

        using var source = new SkiaSharp.SKBitmap(frame.Width, frame.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque);
        System.Runtime.InteropServices.Marshal.Copy(frame.Pixels, 0, source.GetPixels(), frame.Pixels.Length);
        // Very wide, very short frames would round down to zero rows; for example, 8192x1 gives
        // 320 × 1 / 8192 = 0, so at least one row is kept.
        int height = Math.Max(1, frame.Height * 320 / frame.Width);
        using var resized = source.Resize(new SkiaSharp.SKImageInfo(320, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque), SkiaSharp.SKFilterQuality.Low);
        return new Zenrenor.Core.Recording.WebcamFrame { Width = 320, Height = height, Pixels = resized.Bytes };
    }

    /// <summary>
    /// Runs in the worker process. The foreground sends one JSON request line, then single-word
    /// commands, each on its own line. The worker replies with one JSON status per line. Exit code
    /// 2 means the pipe name or the request was rejected before any recording began.
    /// </summary>
    private static int RunRecordingWorker(string pipeName)
    {
        // Only pipe names with the app's own prefix and a bounded length are accepted, so the
        // worker never connects to an arbitrary pipe named on its command line.
        if (!pipeName.StartsWith("ScreenSnip-recording-", StringComparison.Ordinal) || pipeName.Length > 100)
        {
            return 2;
        }

        // The context holds what the timers, the capture callbacks and the command loop share.
        var worker = new RecordingWorkerContext { OutputGate = new object() };
        RecordingWorkerRequest? request;
        int beginStarted = 0;

        // The foreground owns the pipe server. If no server is found within 15 seconds, Connect
        // throws and the worker ends.
        using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            pipe.Connect(15000);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            worker.Writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };

            try
            {
                // A request line over 64 KiB, or a closed pipe, is refused before any JSON
                // parsing.
                string? initial = reader.ReadLine();
                if (initial is null || initial.Length > 65_536)
                {
                    return 2;
                }
                request = JsonSerializer.Deserialize<RecordingWorkerRequest>(initial);
                // The limit is 1 to 1440 minutes. The output must be a fully qualified .mp4 path
                // that does not exist yet, so an existing file is never overwritten.
                if (request is null || request.MaxMinutes is < 1 or > 1440
                    || !Path.IsPathFullyQualified(request.Output)
                    || !request.Output.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                    || File.Exists(request.Output))
                {
                    return 2;
                }

                // Each kind must carry its own target. An unknown kind is refused.
                bool validSource = request.Kind switch
                {
                    Zenrenor.Core.Recording.RecordingSourceKind.Region => request.Region is { Width: > 0 and <= 32768, Height: > 0 and <= 32768 },
                    Zenrenor.Core.Recording.RecordingSourceKind.Window => request.Window != 0,
                    Zenrenor.Core.Recording.RecordingSourceKind.Monitor => !string.IsNullOrWhiteSpace(request.Monitor),
                    _ => false,
                };
                if (!validSource)
                {
                    return 2;
                }

                worker.Request = request;
                worker.Target = new Zenrenor.Core.Recording.RecordingTarget
                {
                    Kind = request.Kind,
                    Region = request.Region,
                    WindowHandle = (nint)request.Window,
                    MonitorId = request.Monitor,
                };
                worker.Settings = new Zenrenor.App.Settings.AppSettings
                {
                    CaptureSystemAudio = request.SystemAudio,
                    CaptureMicrophone = request.Microphone,
                    MicrophoneDeviceId = request.MicrophoneId,
                    CaptureWebcam = request.Webcam,
                    WebcamDeviceId = request.WebcamId,
                };
                long now = Stopwatch.GetTimestamp();
                worker.Deadline = new Zenrenor.Core.Recording.RecordingDeadline(TimeSpan.FromMinutes(request.MaxMinutes), null);
                // The heartbeat clock starts now, so the 15-second quiet window begins before the
                // first "heartbeat" line arrives.
                worker.Heartbeat = now;

                using var limitTimer = new Timer(worker.Supervise, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                using var statusTimer = new Timer(worker.PublishProgress, null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));

                // "Ready" tells the foreground that validation passed and the timers are running.
                // Capture waits for "begin".
                worker.PublishStatus(new RecordingWorkerStatus { Ready = true });

                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    if (line == "heartbeat")
                    {
                        Volatile.Write(ref worker.Heartbeat, Stopwatch.GetTimestamp());
                    }
                    else if (line == "begin")
                    {
                        // A repeated "begin" is ignored, so the pipeline is built at most once.
                        if (Interlocked.Exchange(ref beginStarted, 1) != 0)
                        {
                            continue;
                        }
                        // Building the pipeline can take a while, so the quiet window restarts at
                        // "begin".
                        Volatile.Write(ref worker.Heartbeat, Stopwatch.GetTimestamp());
                        Task.Run(worker.StartRecording);
                    }
                    else if (line == "pause")
                    {
                        Volatile.Write(ref worker.ManualPause, 1);
                        worker.Session?.Pause();
                    }
                    else if (line == "resume")
                    {
                        Volatile.Write(ref worker.ManualPause, 0);
                        worker.Session?.Resume();
                    }
                    else if (line == "stop")
                    {
                        worker.InitiateStop();
                    }
                    else
                    {
                        // Any unknown command ends the recording rather than being skipped.
                        worker.InitiateStop("Recording stopped: invalid worker command.");
                    }
                }

                // End of stream means the foreground closed the pipe.
                worker.InitiateStop("Recording stopped: application connection closed.");
                // Stop normally exits the process. If another thread is already stopping, this
                // thread parks so that thread's Exit, not this return, decides the exit code.
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            finally
            {
                worker.Writer?.Dispose();
            }
        }
    }

    /// <summary>
    /// Sits next to the running assembly, so the worker is always taken from the same build folder.
    /// </summary>
    private static string RecordingWorkerExecutable =>
        Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location)!, "Zenrenor.Desktop.exe");

    /// <summary>
    /// A copy of the compact document options, so adding the converter does not change the shared
    /// instance.
    /// </summary>
    private static JsonSerializerOptions CreateVideoWorkerJson()
    {
        var json = new JsonSerializerOptions(DocumentJson.Compact);
        json.Converters.Add(new EditPlanConverter());
        return json;
    }
}
