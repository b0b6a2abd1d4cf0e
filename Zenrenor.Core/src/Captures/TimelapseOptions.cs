namespace Zenrenor.Core.Captures;

/// <summary>
/// Controls a timelapse: how often to shoot and when to stop. Every limit exists for the same
/// reason — a timelapse left on by accident must not be able to fill the disk.
/// </summary>
public sealed record TimelapseOptions
{
    /// <summary>
    /// Every limit has a default, so new TimelapseOptions() is already bounded: 500 frames, one
    /// hour, 500 MiB free.
    /// </summary>
    public TimelapseOptions() { }

    /// <summary>Seconds between shutters. Clamped to at least one second.</summary>
    public double IntervalSeconds { get; init; } = 5;

    /// <summary>Stop after this many frames.</summary>
    public int? MaxFrames { get; init; } = 500;

    /// <summary>Stop after this long regardless of the frame count.</summary>
    public TimeSpan? MaxDuration { get; init; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Stop once the frames folder's volume has less than this free. The guard that actually
    /// matters: frame count alone says nothing about how much room that many frames need.
    /// </summary>
    public long MinimumFreeBytes { get; init; } = 500L * 1024 * 1024;

    /// <summary>True: a run ends at the first failed capture. False: it is skipped and the run carries on.</summary>
    public bool StopOnFailure { get; init; }

    /// <summary>True: shoot as soon as the timelapse starts. False: wait for the first interval to pass.</summary>
    public bool CaptureImmediately { get; init; } = true;

    /// <summary>
    /// True: frames are encoded and written to disk, so a full disk really does stop them being
    /// kept. False: they accumulate in memory instead.
    /// </summary>
    /// <remarks>
    /// When true, a session requires a free-space callback, so the free-space guard is always armed
    /// for frames that reach disk.
    /// </remarks>
    public bool WritesToDisk { get; init; } = true;

    /// <summary>
    /// The most shutters a single tick takes to catch up after a pause such as sleep. Any further
    /// debt is dropped. See <see cref="TimelapseSession.Tick"/>.
    /// </summary>
    public int MaxCatchUpFrames { get; init; } = 10;
}
