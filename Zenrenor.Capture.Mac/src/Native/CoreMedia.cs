/*
 * Mirrors CoreMedia's time and time-range structs so they can be passed to native calls, with
 * helpers to build valid times, read seconds and convert a TimeSpan to a microsecond-based time.
 */
using System;
using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

// CoreMedia value types in their native C layout.
internal struct CMTime
{
    public long Value;
    public int Timescale;
    public uint Flags;
    public long Epoch;

    private const uint Valid = 1;

    internal static CMTime Make(long value, int timescale) => new CMTime { Value = value, Timescale = timescale, Flags = Valid, Epoch = 0 };
    internal static CMTime Zero => Make(0, 1);
    /// <summary>
    /// Null when the time is invalid or has a zero timescale. Otherwise, for example, 1500 at
    /// timescale 1000 gives 1.5.
    /// </summary>
    internal double? Seconds => (Flags & Valid) != 0 && Timescale != 0 ? (double)Value / Timescale : null;
    /// <summary>
    /// Flags 0b101 set the valid bit together with the positive-infinity bit.
    /// </summary>
    internal static CMTime PositiveInfinity => new CMTime { Value = 0, Timescale = 0, Flags = 0b101, Epoch = 0 };

    /// <summary>
    /// 1.5 ms becomes 1500 at timescale 1000000, and negative spans clamp to zero.
    /// </summary>
    internal static CMTime FromTimeSpan(TimeSpan at) => Make(Math.Max(0, (long)Math.Round(at.TotalMilliseconds * 1000)), 1000000);
}

internal struct CMTimeRange
{
    public CMTime Start;
    public CMTime Duration;

    /// <summary>
    /// The infinite duration leaves the range open-ended from start onward.
    /// </summary>
    internal static CMTimeRange From(TimeSpan start) => new CMTimeRange { Start = CMTime.FromTimeSpan(start), Duration = CMTime.PositiveInfinity };
}
