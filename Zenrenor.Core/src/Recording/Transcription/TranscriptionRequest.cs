namespace Zenrenor.Core.Recording.Transcription;

/// <summary>
/// One transcription: where the audio to read is, where the sidecar must write its
/// answer, and how long it is allowed to take.
///
/// Separate from <see cref="TranscriptionResult"/> so a caller states its intent in
/// one object and reads its outcome from another.
/// </summary>
public sealed record TranscriptionRequest
{
    /// <summary>The kept recording. Never handed to the sidecar.</summary>
    public required string RecordingPath { get; init; }

    /// <summary>
    /// Where the WAV to transcribe is written, and the only file the sidecar is
    /// permitted to read.
    ///
    /// Invariant: <see cref="RecordingPath"/> and this path are different files.
    /// </summary>
    public required string AudioScratchPath { get; init; }

    /// <summary>Where the transcript is written. A partial answer is discarded
    /// rather than shown, because the partial answers are the ones easiest to take
    /// for the real thing.</summary>
    public required string TranscriptResultPath { get; init; }

    /// <summary>How long the sidecar is allowed to run before it is stopped, so one
    /// wedged extraction cannot hold a recording in "transcribing…" forever.</summary>
    public required TimeSpan Timeout { get; init; }
}
