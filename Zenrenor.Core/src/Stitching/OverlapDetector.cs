namespace Zenrenor.Core.Stitching;

/// <summary>
/// Finds the longest band of vertical overlap between two spans of pixel
/// rows.
///
/// It proceeds from the longest overlap down and stops at the first one that
/// verifies, which also returns the overlap inside a band that repeats
/// itself.
/// </summary>
public static class OverlapDetector
{
    /// <summary>
    /// Returns the deepest overlap that verifies, or null when the spans do not join.
    ///
    /// When the caller measured how many new rows the incoming span carries
    /// (<paramref name="measuredNewRows"/>), the candidate nearest that depth
    /// is tried first, the others following by nearness and then by depth.
    /// Several hash matches without such a measurement are reported as
    /// <see cref="SeamConfidence.Ambiguous"/>.
    /// </summary>
    public static OverlapMatch? Find(
        IRowSource accumulated,
        IRowSource incoming,
        int? measuredNewRows,
        StitchOptions options)
    {
        ArgumentNullException.ThrowIfNull(accumulated);
        ArgumentNullException.ThrowIfNull(incoming);
        ArgumentNullException.ThrowIfNull(options);

        if (accumulated.Width != incoming.Width) return null;

        // The band can be no deeper than the shorter span; with an empty span maximum is 0 and the
        // check below returns null.
        var maximum = Math.Min(accumulated.RowCount, incoming.RowCount);
        // Clamped so a span shorter than MinimumOverlapRows can still be tested at its full depth,
        // and never below one row.
        var minimum = Math.Max(1, Math.Min(options.MinimumOverlapRows, maximum));
        if (maximum <= 0) return null;

        // Collected deepest first, so without a measurement the first that verifies is the
        // deepest.
        var matching = new List<int>();
        for (var overlap = maximum; overlap >= minimum; overlap--)
        {
            // A hash run is only a candidate; the two checks below decide.
            if (HashRunMatches(accumulated, incoming, overlap))
                matching.Add(overlap);
        }

        if (matching.Count > 0)
        {
            foreach (var overlap in Rank(matching, incoming.RowCount, measuredNewRows))
            {
                // Skips bands made of one repeated row, such as blank page, which hash-match at
                // almost any depth.
                if (!IsInformative(incoming, overlap, options)) continue;
                if (!Correlates(accumulated, accumulated.RowCount - overlap, incoming, 0, overlap, options)) continue;

                // Without a measurement, more than one matching depth means a repeating band, so
                // the chosen depth may be wrong.
                var confidence = matching.Count > 1 && measuredNewRows is null
                    ? SeamConfidence.Ambiguous
                    : SeamConfidence.HashMatch;
                return new OverlapMatch(overlap, confidence, matching.Count);
            }
        }

        // The measured number of new rows is good evidence of what moved,
        // so when no verified hash agreement exists, accept an alignment
        // at that depth when it correlates and say plainly that it
        // was not measured equal.
        if (measuredNewRows is { } target and > 0 && target < incoming.RowCount)
        {
            // For example 1000 incoming rows with 120 measured new rows predicts an overlap of
            // 880.
            var predictedOverlap = incoming.RowCount - target;
            if (predictedOverlap >= minimum
                && predictedOverlap <= accumulated.RowCount
                && IsInformative(incoming, predictedOverlap, options)
                && Correlates(
                       accumulated,
                       accumulated.RowCount - predictedOverlap,
                       incoming,
                       0,
                       predictedOverlap,
                       options))
            {
                return new OverlapMatch(
                    predictedOverlap,
                    SeamConfidence.CorrelationMatch,
                    CandidateCount: 0);
            }
        }

        return null;
    }

    /// <summary>
    /// Measures the shift between two frames of the same size; the distance
    /// they were displaced by vertically, in pixel rows, or null when they do
    /// not overlap.
    /// </summary>
    public static ShiftEstimate? EstimateVerticalShift(
        StitchFrame before,
        StitchFrame after,
        StitchOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        if (before.Width != after.Width || before.Height != after.Height)
            return null;

        var match = Find(before, after, measuredNewRows: null, options ?? StitchOptions.Default);
        if (match is null) return null;

        // The shift is the rows not covered by the overlap: 1000-row frames overlapping by 880
        // give a shift of 120.
        return new ShiftEstimate(after.RowCount - match.Value.OverlapRows, match.Value.Confidence == SeamConfidence.Ambiguous);
    }

    // Prefer the candidate that agrees with the caller's measurement of how far
    // the view had moved.
    private static IEnumerable<int> Rank(List<int> candidates, int incomingRows, int? measuredNewRows)
    {
        if (measuredNewRows is not { } target)
            return candidates;

        // Candidates are ordered by distance from this depth, ties going to the deeper one.
        var expected = incomingRows - target;
        return candidates
            .OrderBy(overlap => Math.Abs(overlap - expected))
            .ThenByDescending(overlap => overlap);
    }

    /// <summary>Raw hash agreement over the whole overlap band.</summary>
    private static bool HashRunMatches(IRowSource accumulated, IRowSource incoming, int overlap)
    {
        // The band is the last overlap rows of accumulated, compared against the first overlap
        // rows of incoming.
        var basin = accumulated.RowCount - overlap;

        for (var index = 0; index < overlap; index++)
            if (accumulated.GetRowHash(basin + index) != incoming.GetRowHash(index))
                return false;

        return true;
    }

    private static bool IsInformative(IRowSource incoming, int overlap, StitchOptions options)
    {
        // A requirement of one or fewer distinct rows is met by any non-empty band.
        if (options.MinimumDistinctRowsInBand <= 1)
            return true;

        var distinct = new HashSet<ulong>();
        for (var index = 0; index < overlap; index++)
        {
            distinct.Add(incoming.GetRowHash(index));
            if (distinct.Count >= options.MinimumDistinctRowsInBand)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Compares sampled pixel colours directly, within the tolerance. A hash
    /// match is only a candidate, so this is what confirms it.
    /// </summary>
    private static bool Correlates(IRowSource a, int aStart, IRowSource b, int bStart, int count, StitchOptions options)
    {
        // Stepping in bytes is stride times four because each Bgra pixel is four bytes.
        var stepPixels = Math.Max(1, options.CorrelationPixelStride);
        var tolerance = Math.Max(0, options.PixelTolerance);

        long compared = 0, mismatched = 0;

        for (var row = 0; row < count; row++)
        {
            var rowA = a.GetRow(aStart + row);
            var rowB = b.GetRow(bStart + row);

            for (var x = 0; x < rowA.Length; x += stepPixels * 4)
            {
                compared++;
                // Only bytes 0 to 2 (blue, green, red) are compared; alpha is ignored.
                if (Math.Abs(rowA[x] - rowB[x]) > tolerance ||
                    Math.Abs(rowA[x + 1] - rowB[x + 1]) > tolerance ||
                    Math.Abs(rowA[x + 2] - rowB[x + 2]) > tolerance)
                {
                    mismatched++;
                }
            }
        }

        // With nothing sampled there is no evidence against the match, so it passes.
        return compared == 0 || mismatched <= compared * options.MaxMismatchFraction;
    }
}
