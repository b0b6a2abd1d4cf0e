namespace Zenrenor.Core.Stitching;

/// <summary>
/// Limits and tolerances for joining frames of a scrolling page into one
/// tall image.
/// </summary>
public sealed record StitchOptions
{
    /// <summary>
    /// The shortest overlap worth committing to.
    ///
    /// A band this many rows tall, with at least <see cref="MinimumDistinctRowsInBand"/>
    /// of them different, is what stops a page of identical rows from being
    /// joined head over tail.
    /// </summary>
    public int MinimumOverlapRows { get; init; } = 16;

    /// <summary>
    /// How far apart a component may be and still count as the same colour.
    ///
    /// Zero demands byte-for-byte agreement. A hash match is only a candidate,
    /// so the rows it selects are then compared directly at stepped columns,
    /// never whole rows.
    /// </summary>
    public int PixelTolerance { get; init; } = 8;

    /// <summary>
    /// What fraction of sampled pixels may differ beyond
    /// <see cref="PixelTolerance"/> before a candidate is rejected.
    /// </summary>
    public double MaxMismatchFraction { get; init; } = 0.02;

    /// <summary>Stride in pixels while comparing candidate rows; see <see cref="MaxMismatchFraction"/>.</summary>
    public int CorrelationPixelStride { get; init; } = 4;

    /// <summary>Distinct rows a band must contain to be trusted as an overlap.</summary>
    public int MinimumDistinctRowsInBand { get; init; } = 2;

    /// <summary>
    /// The share of either frame's height that may be fixed chrome at each
    /// edge — a page that never moves has no scrolling evidence, and calling
    /// that a header would clip every normal page.
    /// </summary>
    public double MaxStaticBandFraction { get; init; } = 0.4;

    /// <summary>
    /// Total pixels the output may contain.
    ///
    /// 200,000 by 20,000 would pass the per-dimension limits and still be
    /// 4 billion pixels — sixteen gigabytes as Bgra.
    /// </summary>
    public long MaxOutputPixels { get; init; } = 600000000;

    /// <summary>Largest width or height the output may have, in pixels.</summary>
    public int MaxOutputDimension { get; init; } = 200000;

    /// <summary>Working memory the stitched copies may need at once, in bytes.</summary>
    public long MaxWorkingBytes { get; init; } = 1500000000;

    /// <summary>How many copies of the output a stitch may hold at once.</summary>
    public int SimultaneousOutputCopies { get; init; } = 1;

    /// <summary>The options a caller uses when it has none of its own.</summary>
    public static readonly StitchOptions Default = new();
}
