/*
 * Pairs a transcription result with its cues; Cues is an empty array rather than null when not
 * set.
 */
using Zenrenor.Core.Recording;
using Zenrenor.Core.Recording.Transcription;

namespace Zenrenor.App.Recording;

public sealed record TranscriptionRun
{
    public required TranscriptionResult Result { get; init; }

    public IReadOnlyList<TranscriptCue> Cues { get; init; } = Array.Empty<TranscriptCue>();
}
