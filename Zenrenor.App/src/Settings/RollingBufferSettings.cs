namespace Zenrenor.App.Settings;

/// <summary>Whether the rolling buffer was on when the program last closed — SPEC §8.1. The buffer
/// keeps what it sees "until the program exits"; the doubt is whether to start where it stopped.
/// So it is remembered, not the frames, which are small but not something to file away: they show
/// what was on screen, and the user cannot see that they exist.</summary>
public sealed record RollingBufferSettings
{
    /// <summary>Whether the next start brings the buffer up by itself.</summary>
    public bool WasOnAtExit { get; init; }

    /// <summary>When a frame was taken, as UTC — used only to guess whether enough wall-clock time
    /// has passed for the first frames to be as different as the buffer is meant to keep. UTC, so
    /// the clock changing between start and next start does not change the answer.</summary>
    public DateTimeOffset? LastAcceptedUtc { get; init; }
}
