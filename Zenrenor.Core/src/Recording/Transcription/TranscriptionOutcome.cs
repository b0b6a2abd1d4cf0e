namespace Zenrenor.Core.Recording.Transcription;

/// <summary>How a transcription attempt ended.</summary>
public enum TranscriptionOutcome
{
    Completed,
    Cancelled,
    AlreadyRunning,
    TimedOut,
    Failed,
}
