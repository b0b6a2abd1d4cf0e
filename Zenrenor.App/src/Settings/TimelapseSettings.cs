namespace Zenrenor.App.Settings;

using Zenrenor.Core.Captures;

/// <summary>
/// The options an interval capture runs with, as the user chose them last time.
///
/// <para>By default a frame every five seconds, at most 500 frames or an
/// hour.</para>
/// </summary>
public sealed record TimelapseSettings
{
    public double IntervalSeconds { get; init; } = 5;

    public int MaxFrames { get; init; } = 500;

    public int MaxMinutes { get; init; } = 60;

    public bool CaptureImmediately { get; init; } = true;

    /// <summary>
    /// A human-readable reason the options cannot be used, or null when they can.
    /// Checking here lets the Start button say so before a run is started.
    /// </summary>
    public string? Validate()
    {
        // The ranges checked here are inclusive: 1 and 3600 seconds both pass, and 0.5 seconds
        // does not.
        if (IntervalSeconds is < 1 or > 3600)
        {
            return "The interval must be between 1 second and 1 hour.";
        }

        if (MaxFrames is < 1 or > 20000)
        {
            return "The frame limit must be between 1 and 20,000.";
        }

        if (MaxMinutes is < 1 or > 720)
        {
            return "The time limit must be between 1 minute and 12 hours.";
        }

        return null;
    }

    /// <summary>
    /// This does not call Validate, so the caller has to check first; MaxMinutes 60 becomes a
    /// MaxDuration of one hour.
    /// </summary>
    public TimelapseOptions ToOptions() => new()
    {
        IntervalSeconds = IntervalSeconds,
        MaxFrames = MaxFrames,
        MaxDuration = TimeSpan.FromMinutes(MaxMinutes),
        CaptureImmediately = CaptureImmediately,
        WritesToDisk = true
    };
}
