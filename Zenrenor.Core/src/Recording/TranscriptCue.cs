namespace Zenrenor.Core.Recording;

/// <summary>
/// One cue of a transcript, on the <i>source</i> timeline of a recording (FEATURE-P4-009).
/// </summary>
public readonly record struct TranscriptCue(TimeSpan Start, TimeSpan End, string Text)
{
    /// <summary>How long the cue is on screen.</summary>
    public TimeSpan Duration => End - Start;
}
