// Stand-in host's recording wiring: the platform-neutral session, frame loop, trimmer, burn-in, GIF exporter and
// playback engine over the ffmpeg stand-ins, as the macOS program's BuildRecordingSession and MacRecordingEditing do.
using SkiaSharp;
using Zenrenor.App;
using Zenrenor.App.Recording;
using Zenrenor.Capture;
using Zenrenor.Capture.Recording;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Recording.Transcription;

namespace Zenrenor.StandInHost;

internal static class Recording
{
    const int FramesPerSecond = 15;
    const string Unreadable = "This recording could not be opened.";

    public static (RecordingSession Session, Action StopFrameLoop, RecordingAudioMonitor? AudioMonitor, IWebcamSource? Webcam) Start(
        RecordingTarget target, Seams seams, string captureFolder)
    {
        var size = target.Kind switch
        {
            RecordingSourceKind.Region => target.Region!.Value,
            RecordingSourceKind.Display => (seams.Topology.Monitors.FirstOrDefault(m => m.Id == target.MonitorId)
                ?? throw new InvalidOperationException($"Display '{target.MonitorId}' was not found.")).Bounds,
            RecordingSourceKind.Window => (seams.Windows.GetTopLevelWindows().FirstOrDefault(w => w.Handle == target.WindowHandle)
                ?? throw new InvalidOperationException("The window being recorded could not be found.")).Bounds,
            _ => throw new InvalidOperationException($"Unknown recording target kind: {target.Kind}."),
        };
        var session = new RecordingSession(new FfmpegVideoSink(), FramesPerSecond);
        session.Start(new VideoSinkFormat
        {
            OutputPath = Path.Combine(captureFolder, $"Recording {DateTime.Now:yyyy-MM-dd HHmmss}.mp4"),
            Width = size.Width,
            Height = size.Height,
            FramesPerSecond = FramesPerSecond
        });
        var frameLoop = new RecordingFrameLoop(seams.Backend, session, target,
            new RecordingFrameLoopOptions { FramesPerSecond = FramesPerSecond }, seams.Windows as IWindowLifetime);
        frameLoop.Stopped += (_, reason) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            CrashLog.Write("The recording stopped on its own: " + reason);
            SnapApplication.Bar?.Announce("Recording stopped: " + reason);
            SnapApplication.StopRecordingBecauseItFailed();
        });
        try
        {
            frameLoop.Start();
        }
        catch
        {
            session.Stop();
            throw;
        }
        return (session, frameLoop.Stop, null, null);
    }

    public static VideoSinkResult Recover(RecordingRecoveryRequest request) =>
        FfmpegVideoSink.Join(request.SourcePath + ".recovery", request.DestinationPath);

    public static RecordingEditing Editing() => new()
    {
        ReadFrames = ReadFrames,
        ApplyEdit = request =>
        {
            using var source = FfmpegFrameSource.Open(request.Source.Path);
            if (source is null) return VideoSinkResult.Fail(Unreadable);
            using var sink = new FfmpegVideoSink();
            return VideoTrimmer.ApplyEdit(source, sink, request.DestinationPath, request.Range,
                request.Source.Width, request.Source.Height, request.Source.FramesPerSecond, 8_000_000);
        },
        BurnIn = request =>
        {
            using var source = FfmpegFrameSource.Open(request.Source.Path);
            if (source is null) return VideoSinkResult.Fail(Unreadable);
            using var sink = new FfmpegVideoSink();
            return VideoBurnIn.Burn(source, sink, request.DestinationPath, request.Plan,
                request.Source.Width, request.Source.Height, request.Source.FramesPerSecond, 8_000_000, request.Edit);
        },
        ExportGif = request =>
        {
            using var source = FfmpegFrameSource.Open(request.Source.Path);
            if (source is null) return GifEncodeResult.Fail(Unreadable);
            return VideoGifExporter.Export(source, request.DestinationPath, request.Source.Width, request.Source.Height,
                request.Plan.FramesPerSecond, request.Range, new GifEncodeOptions { LoopCount = request.LoopForever ? 0 : 1 },
                request.Plan.Width, request.Plan.Height);
        },
        OpenPlayback = recording => new FrameSourcePlayback(
            new FrameSourcePlaybackEngine(at => FfmpegFrameSource.Open(recording.Path, at), recording.Duration)),
        FirstFrame = FirstFrame,
        ReadTranscript = recording => Program.Transcripts?.TryRead(recording.Path)!,
        Transcribe = TranscribeAsync,
    };

    // As the Windows program's TranscribeRecordingAsync: the model is checked first, the recording's sound goes to a
    // 16 kHz WAV (ffmpeg here), the transcriber beside the host turns it into a result file, and the library keeps
    // that and reads it back.
    static async Task<TranscriptionRun> TranscribeAsync(FinishedRecording recording, CancellationToken cancellationToken)
    {
        var root = ModelTrustRoot.Whisper;
        var modelPath = Path.Combine(AppContext.BaseDirectory, "transcriber", "models", root.FileName);
        var modelCheck = root.Check(modelPath);
        if (!modelCheck.Trustworthy) return Failed(modelCheck.Reason);
        var transcriber = Path.Combine(AppContext.BaseDirectory, "transcriber", "Zenrenor.Transcriber");
        if (!File.Exists(transcriber)) return Failed("The part of ScreenSnip that transcribes is missing from this install.");
        if (Program.Transcripts is not { } transcripts) return Failed("The recording library is not open, so a transcript could not be stored.");

        var audioPath = TranscriptionScratch.Shared.NextPath();
        var resultPath = audioPath + ".transcript.json";
        try
        {
            if (!await FfmpegAudio.TryExtract(recording.Path, audioPath, cancellationToken).ConfigureAwait(false))
                return Failed("This recording has no sound in it, so there is nothing to transcribe.");

            var result = await new TranscriptionSidecar(request => TranscriberProcess.Start(transcriber, modelPath, request))
                .RunAsync(new TranscriptionRequest
                {
                    RecordingPath = recording.Path,
                    AudioScratchPath = audioPath,
                    TranscriptResultPath = resultPath,
                    Timeout = TimeSpan.FromSeconds(Math.Max(60, recording.Duration.TotalSeconds * 1.5)),
                }, cancellationToken).ConfigureAwait(false);

            if (!result.Succeeded) return new TranscriptionRun { Result = result };
            if (transcripts.AdoptResultFile(recording.Path, resultPath) is null) return Failed("The transcript could not be stored, so it has not been kept.");
            var cues = transcripts.TryRead(recording.Path);
            return cues is null
                ? Failed("The transcript was stored but could not be read back, so it has not been kept.")
                : new TranscriptionRun { Result = result, Cues = cues };
        }
        catch (OperationCanceledException)
        {
            return new TranscriptionRun { Result = new TranscriptionResult { Outcome = TranscriptionOutcome.Cancelled, Message = "Transcription was stopped." } };
        }
        catch (Exception ex)
        {
            CrashLog.Write("Transcription failed for \"" + CrashLog.RedactPath(recording.Path) + "\"", ex, recording.Path);
            return Failed("Transcription could not be completed. You can try again.");
        }
        finally
        {
            foreach (var path in new[] { audioPath, resultPath })
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception) { }
            }
        }
    }

    static TranscriptionRun Failed(string message) => new()
    {
        Result = new TranscriptionResult { Outcome = TranscriptionOutcome.Failed, Message = message },
    };

    internal static SKBitmap? FirstFrame(string path)
    {
        using var source = FfmpegFrameSource.Open(path);
        return source is not null && source.TryReadNextFrame(out var frame, out _) ? frame : null;
    }

    internal static bool Dimensions(string path, out int width, out int height)
    {
        var facts = VideoFacts.Read(path);
        (width, height) = facts is null ? (0, 0) : (facts.Width, facts.Height);
        return width > 0 && height > 0;
    }

    static IReadOnlyList<RecordingFrame> ReadFrames(FinishedRecording recording, IReadOnlyList<TimeSpan> at)
    {
        if (at.Count == 0) return [];
        var positions = at.Order().ToList();
        var results = new List<RecordingFrame>(positions.Count);
        int next = 0;
        using var source = FfmpegFrameSource.Open(recording.Path, positions[0]);
        while (source is not null && next < positions.Count && source.TryReadNextFrame(out var bitmap, out var timestamp))
        {
            if (timestamp < positions[next])
            {
                bitmap.Dispose();
                continue;
            }
            while (next < positions.Count && timestamp >= positions[next]) next++;
            results.Add(new RecordingFrame(timestamp, bitmap));
        }
        return results;
    }
}
