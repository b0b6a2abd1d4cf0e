namespace Zenrenor.Core.Recording.Transcription;

/// <summary>
/// How a transcription attempt ended.
///
/// Invariant: <see cref="Succeeded"/> is true only when the transcript exists and
/// has finished being written. Exit status and file presence are read together for
/// that reason: a model that exits cleanly having produced nothing, or a file still
/// being written, must not be taken as a finished transcript.
/// </summary>
public sealed record TranscriptionResult
{
    /// <summary>What happened, in the closed set a caller is allowed to branch on.</summary>
    public required TranscriptionOutcome Outcome { get; init; }

    /// <summary>
    /// Plain language, safe to put in a toast as-is.
    ///
    /// Never a model stack trace or exit code.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>True only for <see cref="TranscriptionOutcome.Completed"/>.</summary>
    public bool Succeeded => Outcome == TranscriptionOutcome.Completed;

    /// <summary>
    /// True where the failure is about time or contention rather than about the
    /// recording, so a caller that wants to queue and retry can tell the two apart.
    /// </summary>
    public bool Retryable => Outcome is TranscriptionOutcome.AlreadyRunning or TranscriptionOutcome.TimedOut;
}
