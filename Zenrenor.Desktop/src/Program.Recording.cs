/*
 * Sets up local screen recordings, transcribes finished recordings, reads frames at chosen times,
 * and sends trim, burn-in and GIF export jobs to RunVideoOperation, with a Local twin for each
 * that calls the in-process encoder directly. A recording session joins three parts: a frame loop
 * that drives video, audio sources mixed into the session, and an optional webcam. The caller's
 * callbacks receive these parts before any of them start. Transcription extracts audio to scratch
 * files, runs a separate transcriber process, and stores the result in the library held in
 * _library. Frame sizes come from the monitor and window lists in _platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Zenrenor.App.Recording;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.App.Tray;
using Zenrenor.Capture;
using Zenrenor.Capture.Windows;
using Zenrenor.Capture.Windows.Recording;
using Zenrenor.Core;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Recording.Transcription;
using Zenrenor.Core.Tools;
using Zenrenor.Core.Styles;

namespace Zenrenor.Desktop;

internal static partial class Program
{
    /// <summary>
    /// Returns the session, a stop action, the audio monitor (null when no audio is captured) and
    /// the webcam (null when none is chosen). The ready callback gets these same values first. If
    /// any step throws, everything built so far is stopped and disposed, and the exception is
    /// rethrown.
    /// </summary>
    private static (RecordingSession Session, Action RequestStop, RecordingAudioMonitor? Monitor, Zenrenor.Core.Recording.IWebcamSource? Webcam) BuildLocalRecordingSession(
            RecordingTarget target, AppSettings settings, string path, Action<string> stopped, Action<RecordingFrameLoop> created,
            Action<RecordingSession, Action, RecordingAudioMonitor?, Zenrenor.Core.Recording.IWebcamSource?> ready)
    {
        // This runs before the try block, so an unknown target or a missing monitor or window
        // throws before anything needs disposing.
        var (width, height) = ResolveRecordingSize(target);
        var format = Zenrenor.Core.Recording.AudioFormat.Default;
        var sources = new List<WasapiAudioSource>();
        // Loopback takes no device id. The microphone uses the id from settings.
        if (settings.CaptureSystemAudio) sources.Add(new WasapiAudioSource(AudioSourceKind.Loopback, format, null));
        if (settings.CaptureMicrophone) sources.Add(new WasapiAudioSource(AudioSourceKind.Microphone, format, settings.MicrophoneDeviceId));

        // The sink is given an audio format only when at least one source exists; null means the
        // recording has video only.
        var recovered = new RecoverableRecordingSink(sources.Count > 0 ? format : null);
        // The 15 here, the 15 in the sink format and the 15 in the frame loop options must stay
        // equal, or video timing and encoding will disagree.
        var recordingSession = new Zenrenor.Core.Recording.RecordingSession(recovered, 15, null);
        RecordingFrameLoop? frameLoop = null;
        AudioMixer? mixer = null;
        Zenrenor.Core.Recording.IWebcamSource? webcam = null;

        // The closure reads frameLoop when it is called. A stop requested before the loop is
        // assigned does nothing, which also covers rollback from an early failure.
        void RequestStop() => frameLoop?.Stop();

        try
        {
            recordingSession.Start(new VideoSinkFormat { OutputPath = path, Width = width, Height = height, FramesPerSecond = 15 });
            frameLoop = new RecordingFrameLoop(
                _platform!.Backend, recordingSession, target,
                new RecordingFrameLoopOptions { FramesPerSecond = 15 }, _platform.Windows);
            created(frameLoop);
            // The created callback runs before this subscription, so the caller can hold the loop
            // before any Stopped event can reach it.
            frameLoop.Stopped += (_, reason) => stopped(reason);

            RecordingAudioMonitor? monitor = null;
            if (sources.Count > 0)
            {
                mixer = new AudioMixer(format, sources);
                // Each mixed chunk is passed straight into the session alongside the video frames.
                mixer.MixedChunkReady += (_, audio) => recordingSession.OfferAudioChunk(audio);
                monitor = new RecordingAudioMonitor(sources);
            }

            if (settings.CaptureWebcam)
            {
                var webcams = new WebcamDeviceEnumerator().Enumerate();
                if (webcams.Count > 0)
                {
                    // A saved id that matches no current device gives null, so no webcam is used;
                    // there is no fallback to the first device. With no id saved, the first device
                    // listed is used.
                    var chosen = settings.WebcamDeviceId is { Length: > 0 } id ? webcams.FirstOrDefault(d => d.Id == id) : webcams[0];
                    if (chosen is not null) webcam = new WebcamCaptureSource(chosen);
                }
            }

            // The callback runs before anything starts. Start order is then mixer, audio sources,
            // webcam, and the frame loop last.
            ready(recordingSession, RequestStop, monitor, webcam);
            mixer?.Start();
            foreach (var source in sources) source.Start();
            webcam?.Start();
            frameLoop.Start();
            return (recordingSession, RequestStop, monitor, webcam);
        }
        catch
        {
            // Roll back so no recorder is left holding the output file: stop what has started, release the audio and webcam, then free the session.
            try { RequestStop(); }
            finally
            {
                try
                {
                    // Disposal happens in nested finally blocks, so the session is disposed even
                    // if releasing the mixer, a source or the webcam throws.
                    DisposeIfDisposable(mixer);
                    foreach (var source in sources) DisposeIfDisposable(source);
                    DisposeIfDisposable(webcam);
                }
                finally { recordingSession.Dispose(); }
            }
            // A bare throw keeps the original exception and its stack trace after the rollback.
            throw;
        }
    }

    private static void DisposeIfDisposable(object? value)
    {
        if (value is IDisposable disposable) disposable.Dispose();
    }

    private static IReadOnlyList<TranscriptCue>? ReadRecordingTranscript(FinishedRecording recording) =>
        _library?.Transcripts.TryRead(recording.Path);

    /// <summary>
    /// The checks run in order: model trust, transcriber executable, open library. The first one
    /// that fails returns a failed run without throwing. Cancellation returns a Cancelled outcome.
    /// Any other exception is logged and reported as a retryable failure.
    /// </summary>
    private static async Task<TranscriptionRun> TranscribeRecordingAsync(FinishedRecording recording, CancellationToken cancellationToken)
    {
        var root = ModelTrustRoot.Whisper;
        var modelPath = Path.Combine(AppContext.BaseDirectory, "transcriber", "models", root.FileName);
        var modelCheck = root.Check(modelPath);
        if (!modelCheck.Trustworthy) return Failed(modelCheck.Reason);
        var sidecarExe = Path.Combine(AppContext.BaseDirectory, "transcriber", "Zenrenor.Transcriber.exe");
        if (!File.Exists(sidecarExe)) return Failed("The part of ScreenSnip that transcribes is missing from this install.");
        if (_library is null) return Failed("The recording library is not open, so a transcript could not be stored.");

        var scratch = TranscriptionScratch.Shared;
        var audioPath = scratch.NextPath();
        // The result path is the scratch audio path with ".transcript.json" appended, so both
        // files share one scratch name and are deleted together.
        var resultPath = audioPath + ".transcript.json";
        try
        {
            var hasAudio = await Task.Run(() => RecordingAudioExtractor.TryExtract(recording.Path, recording.Width, recording.Height, audioPath), cancellationToken).ConfigureAwait(false);
            if (!hasAudio) return Failed("This recording has no sound in it, so there is nothing to transcribe.");

            // The timeout is 1.5 times the recording length, with a floor of 60 seconds. A
            // 2-minute recording gets 180 seconds; a 30-second one gets 45, which is raised to 60.
            var timeout = TimeSpan.FromSeconds(Math.Max(60, recording.Duration.TotalSeconds * 1.5));
            var result = await new TranscriptionSidecar(request => TranscriberProcess.Start(sidecarExe, modelPath, request))
                .RunAsync(new TranscriptionRequest
                {
                    RecordingPath = recording.Path,
                    AudioScratchPath = audioPath,
                    TranscriptResultPath = resultPath,
                    Timeout = timeout,
                }, cancellationToken).ConfigureAwait(false);

            // A failed sidecar result is passed through as it is, with no cues.
            if (!result.Succeeded) return new TranscriptionRun { Result = result };
            // The transcript counts as kept only if adopting it succeeds and reading it back gives
            // cues; otherwise the run reports a failure.
            if (_library.Transcripts.AdoptResultFile(recording.Path, resultPath) is null) return Failed("The transcript could not be stored, so it has not been kept.");
            var cues = _library.Transcripts.TryRead(recording.Path);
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
            // The note names the recording, so the file's location is its own detail: the whole path, if at all.
            CrashLog.Write("Transcription failed for \"" + CrashLog.RedactPath(recording.Path) + "\"", ex, recording.Path);
            return Failed("Transcription could not be completed. You can try again.");
        }
        finally
        {
            // Runs on every path, including early returns and cancellation. A delete that throws
            // is ignored so cleanup cannot replace the result being returned.
            foreach (var path in new[] { audioPath, resultPath })
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Frames come back in time order, not in the order the instants were passed. Instants past the
    /// last decoded frame get no entry, so the list can be shorter than the input. The caller owns
    /// the returned bitmaps.
    /// </summary>
    private static IReadOnlyList<RecordingFrame> ReadRecordingFrames(FinishedRecording recording, IReadOnlyList<TimeSpan> instants)
    {
        if (instants.Count == 0) return Array.Empty<RecordingFrame>();

        // Sorting lets one forward pass answer every instant after a single seek.
        var due = instants.OrderBy(t => t).ToList();
        var frames = new List<RecordingFrame>(due.Count);
        using var decoder = Mp4SourceReaderDecoder.Open(recording.Path, recording.Width, recording.Height, false);

        // Seek once, to the first instant; everything after it comes from reading forward. Where a decoder cannot seek, the first
        // call returns False and the read runs from the start.
        if (due[0] > TimeSpan.Zero) _ = decoder.TrySeekTo(due[0]);

        var next = 0;
        // Stops once every instant is answered or the decoder runs out of frames.
        while (next < due.Count && decoder.TryReadNextFrame(out var bitmap, out var timestamp))
        {
            // The frames labelled before the instant it wants are read past, not returned.
            if (timestamp < due[next]) { bitmap.Dispose(); continue; }

            // Every wanted instant this frame is the answer for is answered by the same bitmap: a duplicate asked for is delivered, not retimed.
            while (next < due.Count && timestamp >= due[next])
            {
                // Duplicate instants share one bitmap. For instants 1.0, 1.0 and 2.0, a frame
                // stamped 1.0 is added twice, and the next frame at or after 2.0 answers the
                // third.
                frames.Add(new RecordingFrame(timestamp, bitmap));
                next++;
            }
        }

        return frames;
    }

    /// <summary>
    /// Trim, burn-in and GIF export all go through RunVideoOperation, each with its own operation
    /// name, its request, its source and destination paths, and its cancellation token.
    /// </summary>
    private static VideoSinkResult ApplyRecordingEdit(TrimRequest request) =>
        RunVideoOperation<TrimRequest, VideoSinkResult>("trim", request, request.Source.Path, request.DestinationPath, request.CancellationToken);

    private static VideoSinkResult ApplyRecordingEditLocal(TrimRequest request) => RecordingTrimmer.ApplyEdit(
        request.Source.Path, request.DestinationPath, request.Range, request.Source.Width, request.Source.Height, request.Source.FramesPerSecond, 8_000_000);

    private static VideoSinkResult BurnInAnnotatedRecording(BurnInRequest request) =>
        RunVideoOperation<BurnInRequest, VideoSinkResult>("burn", request, request.Source.Path, request.DestinationPath, request.CancellationToken);

    private static VideoSinkResult BurnInAnnotatedRecordingLocal(BurnInRequest request) => VideoAnnotationBurner.Burn(
        request.Source.Path, request.DestinationPath, request.Plan,
        request.Source.Width, request.Source.Height, request.Source.FramesPerSecond, 8_000_000, request.Edit);

    private static GifEncodeResult ExportRecordingAsGif(GifExportRequest request) =>
        RunVideoOperation<GifExportRequest, GifEncodeResult>("gif", request, request.Source.Path, request.DestinationPath, request.CancellationToken);

    /// <summary>
    /// LoopCount 0 is the GIF loop extension's value for repeating forever; 1 is passed otherwise.
    /// The output frame rate and size come from the plan, while the input size comes from the
    /// source recording.
    /// </summary>
    private static GifEncodeResult ExportRecordingAsGifLocal(GifExportRequest request) => Mp4GifExporter.Export(
        request.Source.Path, request.DestinationPath,
        width: request.Source.Width, height: request.Source.Height, targetFramesPerSecond: request.Plan.FramesPerSecond,
        editPlan: request.Range, new GifEncodeOptions { LoopCount = request.LoopForever ? 0 : 1 },
        outputWidth: request.Plan.Width, outputHeight: request.Plan.Height);

    // Opens playback on the recording: the core's engine supplies the timing and the frames, and the adapter gives it the surface through
    // which the platform control reads them directly.
    private static IRecordingPlaybackEngine OpenRecordingPlayback(FinishedRecording recording) =>
        new WindowsPlaybackEngineAdapter(new RecordingPlaybackEngine(recording.Path, recording.Width, recording.Height, recording.Duration));

    /// <summary>
    /// Region and monitor targets are assumed to carry their region or monitor id. An unlisted kind
    /// throws InvalidOperationException.
    /// </summary>
    private static (int Width, int Height) ResolveRecordingSize(RecordingTarget target) => target.Kind switch
    {
        RecordingSourceKind.Region => (target.Region!.Value.Width, target.Region!.Value.Height),
        RecordingSourceKind.Monitor => ResolveMonitorSize(target.MonitorId!),
        RecordingSourceKind.Window => ResolveWindowSize(target.WindowHandle),
        _ => throw new InvalidOperationException($"Unknown recording target kind: {target.Kind}."),
    };

    private static (int Width, int Height) ResolveMonitorSize(string monitorId)
    {
        // Throws when the id is not among the monitors currently listed in the topology.
        var monitor = _platform!.Topology.Monitors.FirstOrDefault(m => m.Id == monitorId)
            ?? throw new InvalidOperationException($"Monitor '{monitorId}' was not found.");
        return (monitor.Bounds.Width, monitor.Bounds.Height);
    }

    private static (int Width, int Height) ResolveWindowSize(nint handle)
    {
        // Matches the handle against the current top-level windows and throws if none has it, so a
        // window closed before recording starts fails here.
        var window = _platform!.Windows.GetTopLevelWindows().FirstOrDefault(w => w.Handle == handle)
            ?? throw new InvalidOperationException("The recorded window could not be found.");
        return (window.Bounds.Width, window.Bounds.Height);
    }
}
