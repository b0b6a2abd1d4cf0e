/*
 * Groups the editing operations as delegates, so callers can read frames, trim, burn in, export
 * GIFs and open playback through one record without a fixed implementation behind it.
 */
using Zenrenor.Core.Library;
using Zenrenor.Core.Recording;

namespace Zenrenor.App.Recording;

public sealed record RecordingEditing
{
    public required Func<FinishedRecording, IReadOnlyList<TimeSpan>, IReadOnlyList<RecordingFrame>> ReadFrames { get; init; }

    public required Func<TrimRequest, VideoSinkResult> ApplyEdit { get; init; }

    public required Func<BurnInRequest, VideoSinkResult> BurnIn { get; init; }

    public required Func<GifExportRequest, GifEncodeResult> ExportGif { get; init; }

    public required Func<FinishedRecording, IRecordingPlaybackEngine> OpenPlayback { get; init; }

    /// <summary>
    /// Unlike the required delegates above, this and both transcript members below may be null, so
    /// callers must check before use.
    /// </summary>
    public VideoFrameDecoder? FirstFrame { get; init; }

    public Func<FinishedRecording, IReadOnlyList<TranscriptCue>>? ReadTranscript { get; init; }

    public Func<FinishedRecording, CancellationToken, Task<TranscriptionRun>>? Transcribe { get; init; }
}
