using SkiaSharp;

namespace Zenrenor.Core.Diff;

/// <summary>How two captures are compared.</summary>
public sealed record DiffOptions
{
    /// <summary>
    /// A channel must differ by more than this before a pixel counts as changed. Screenshots of the same
    /// page compared with content-aware scaling still land a few values apart, so a small tolerance keeps the
    /// report quiet; comparing across rendering methods needs a larger one.
    /// </summary>
    public int Tolerance { get; init; } = 10;

    /// <summary>
    /// Pixels are bucketed into blocks of this size before regions are grouped. Grouping still scans every
    /// pixel, so this only trims noise between adjacent changed pixels, not work.
    /// </summary>
    public int BlockSize { get; init; } = 16;

    /// <summary>A grouped region must cover at least this many changed pixels to be reported.</summary>
    public int MinimumChangedPixels { get; init; } = 24;

    /// <summary>The settings most callers want.</summary>
    public static readonly DiffOptions Default = new();
}

/// <summary>What changed between two captures.</summary>
/// <remarks>
/// Regions are in the coordinate space of the <em>after</em> capture: a change only exists on the way up,
/// and that is where the document has to look for it. When the sizes differ the two share an origin, so the
/// comparison covers their intersection and <see cref="SizesDiffer"/> records that the rest changed too.
/// </remarks>
public sealed record DiffResult
{
    /// <summary>Areas that changed, merged so a block of rows is one shape rather than thousands of pixels.</summary>
    public required IReadOnlyList<SKRectI> ChangedRegions { get; init; }

    /// <summary>Pixels that changed, counted before merging - the honest measure of how much moved.</summary>
    public required int ChangedPixelCount { get; init; }

    /// <summary>Pixels that were actually compared, ie the overlap when sizes differ.</summary>
    public required int ComparedPixelCount { get; init; }

    /// <summary>The earlier capture's size.</summary>
    public required SKSizeI BeforeSize { get; init; }

    /// <summary>The later capture's size.</summary>
    public required SKSizeI AfterSize { get; init; }

    /// <summary>True when the two were taken at different ratios or scroll positions.</summary>
    public bool SizesDiffer => BeforeSize != AfterSize;

    /// <summary>
    /// True only when a region survived the size filter, not merely when some pixel changed.
    /// </summary>
    public bool HasChanges => ChangedRegions.Count > 0;

    /// <summary>ChangedPixelCount as a share of what was compared, so a change on a large capture still reads as small.</summary>
    public double PercentChanged => ComparedPixelCount == 0 ? 0 : ChangedPixelCount * 100.0 / ComparedPixelCount;

    /// <summary>Plain text for a chat message, log line or a document caption.</summary>
    public string Summary
    {
        get
        {
            var size = SizesDiffer
                ? $" The two captures are different sizes ({BeforeSize.Width}x{BeforeSize.Height} " +
                  $"then {AfterSize.Width}x{AfterSize.Height}), so only the overlapping area was compared."
                : string.Empty;

            // A change too small to form a region still reads as nothing changed here, whatever
            // ChangedPixelCount holds.
            if (!HasChanges)
                return $"Nothing changed.{size}";

            var areas = ChangedRegions.Count == 1 ? "1 area" : $"{ChangedRegions.Count} areas";
            // One decimal place, so a region of a few pixels on a large capture can show as 0.0%.
            return $"{areas} changed, {PercentChanged:F1}% of the pixels.{size}";
        }
    }
}

/// <summary>
/// Compares two captures and says where they differ.
///
/// Deliberately naive: one pass, no image processing library - SkiaSharp is all Core ships, and a region
/// report does not need more. <see cref="DiffOptions.Tolerance"/>, not exactness, is what keeps screenshots
/// of the same page from shouting about anti-aliasing.
/// </summary>
public static class RegionDiff
{
    public static DiffResult Compare(SKBitmap before, SKBitmap after,
        DiffOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var opts = options ?? DiffOptions.Default;
        // BlockSize below one is raised to one, so a zero or negative setting cannot divide by
        // zero or size an empty grid.
        var block = Math.Max(1, opts.BlockSize);

        // Only the shared top-left area is compared; pixels outside either capture's bounds are
        // never read, and SizesDiffer carries that the rest differs.
        var width = Math.Min(before.Width, after.Width);
        var height = Math.Min(before.Height, after.Height);

        var beforeSize = new SKSizeI(before.Width, before.Height);
        var afterSize = new SKSizeI(after.Width, after.Height);

        // A zero-width or zero-height capture has no overlap, so the result reports nothing
        // compared rather than dividing or allocating on an empty area.
        if (width <= 0 || height <= 0)
            return new DiffResult
            {
                ChangedRegions = [],
                ChangedPixelCount = 0,
                ComparedPixelCount = 0,
                BeforeSize = beforeSize,
                AfterSize = afterSize,
            };

        // Ceiling division so a partial block at the edge still gets a cell: a 100-pixel width
        // with 16-pixel blocks gives 7 columns, the last covering 4 pixels.
        var columns = (width + block - 1) / block;
        var rows = (height + block - 1) / block;
        var changed = new int[rows, columns];
        var total = 0;

        for (var y = 0; y < height; y++)
        {
            // Computed once per row, since every pixel in a row falls in the same block row.
            var blockY = y / block;

            for (var x = 0; x < width; x++)
            {
                // GetPixel per pixel is the whole cost of a compare; it is not reduced by
                // BlockSize.
                if (!Differs(before.GetPixel(x, y), after.GetPixel(x, y), opts.Tolerance))
                    continue;

                // The total counts every changed pixel, including those in blocks later dropped as
                // too small, so PercentChanged can be non-zero while HasChanges is false.
                total++;
                // Each cell holds a pixel count, not a flag, so MergeBlocks can weigh a region by
                // how many pixels actually changed.
                changed[blockY, x / block]++;
            }
        }

        // MinimumChangedPixels is passed through unclamped; zero or less keeps every connected
        // group.
        var regions = MergeBlocks(changed, rows, columns, block, width, height,
            opts.MinimumChangedPixels);

        return new DiffResult
        {
            ChangedRegions = regions,
            ChangedPixelCount = total,
            ComparedPixelCount = width * height,
            BeforeSize = beforeSize,
            AfterSize = afterSize,
        };
    }

    /// <summary>A per-channel test, so a pixel that changed only in alpha is not missed</summary>
    private static bool Differs(SKColor a, SKColor b, int tolerance) =>
        Math.Abs(a.Red - b.Red) > tolerance ||
        Math.Abs(a.Green - b.Green) > tolerance ||
        Math.Abs(a.Blue - b.Blue) > tolerance ||
        Math.Abs(a.Alpha - b.Alpha) > tolerance;

    /// <summary>
    /// Joins touching blocks into regions and drops the small ones. 8-connectivity rather than 4: a line of
    /// text that moved diagonally is still one change, and splitting it into slivers helps nobody.
    /// </summary>
    private static List<SKRectI> MergeBlocks(int[,] changed, int rows, int columns, int block,
        int width, int height, int minimumChangedPixels)
    {
        // Cells are marked when queued, not when dequeued, so a cell reached from two neighbours
        // is added once and counted once.
        var seen = new bool[rows, columns];
        var regions = new List<SKRectI>();
        var queue = new Queue<(int Row, int Column)>();

        for (var startRow = 0; startRow < rows; startRow++)
        for (var startColumn = 0; startColumn < columns; startColumn++)
        {
            // Empty cells never start or join a region, so a gap of one unchanged block breaks
            // connectivity unless a diagonal neighbour bridges it.
            if (changed[startRow, startColumn] == 0 || seen[startRow, startColumn])
                continue;

            var minRow = startRow;
            var maxRow = startRow;
            var minColumn = startColumn;
            var maxColumn = startColumn;
            var pixels = 0;

            seen[startRow, startColumn] = true;
            queue.Enqueue((startRow, startColumn));

            while (queue.Count > 0)
            {
                var (row, column) = queue.Dequeue();

                // Pixel counts are summed across the group, so several sparse blocks can pass the
                // threshold together where none would alone.
                pixels += changed[row, column];
                minRow = Math.Min(minRow, row);
                maxRow = Math.Max(maxRow, row);
                minColumn = Math.Min(minColumn, column);
                maxColumn = Math.Max(maxColumn, column);

                for (var dr = -1; dr <= 1; dr++)
                for (var dc = -1; dc <= 1; dc++)
                {
                    var r = row + dr;
                    var c = column + dc;

                    if (r < 0 || r >= rows || c < 0 || c >= columns)
                        continue;
                    if (changed[r, c] == 0 || seen[r, c])
                        continue;

                    seen[r, c] = true;
                    queue.Enqueue((r, c));
                }
            }

            // Edges are block-aligned and clamped to the compared area, so a region can include
            // unchanged pixels inside its blocks but never extend past the overlap.
            var region = new SKRectI(
                minColumn * block,
                minRow * block,
                Math.Min(width, (maxColumn + 1) * block),
                Math.Min(height, (maxRow + 1) * block));

            // The filter runs after the bounds are found, so a dropped group's cells stay marked
            // seen and are not revisited.
            if (pixels >= minimumChangedPixels)
                regions.Add(region);
        }

        // Top to bottom, then left to right, so the report reads down the page as the user would look for
        // a change.
        regions.Sort((a, b) => a.Top != b.Top ? a.Top.CompareTo(b.Top) : a.Left.CompareTo(b.Left));
        return regions;
    }
}

/// <summary>
/// Renders a <see cref="DiffResult"/> back onto a capture, for a report that should look at the changes
/// rather than be described in words.
/// </summary>
public static class DiffRenderer
{
    /// <summary>
    /// The after capture with each changed region drawn in <paramref name="colour"/>: a translucent wash
    /// inside it and a solid outline, which is what stops a colour close to the page's own from
    /// disappearing. Everything outside is left exactly as it was.
    /// </summary>
    public static SKBitmap Highlight(SKBitmap after, DiffResult diff,
        SKColor? colour = null, byte tintAlpha = 48)
    {
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(diff);

        // A red that reads against the usual page colours.
        var chosen = colour ?? new SKColor(0xE5, 0x48, 0x4A);

        // Drawing goes onto a copy, so the caller's capture is left untouched and the caller owns
        // the returned bitmap.
        var output = after.Copy();

        using var canvas = new SKCanvas(output);
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = chosen.WithAlpha(tintAlpha), IsAntialias = false };
        using var outline = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            Color = chosen,
            IsAntialias = true,
        };

        foreach (var region in diff.ChangedRegions)
        {
            // Fill before outline, so the translucent wash does not tint the solid edge.
            canvas.DrawRect(region, fill);
            canvas.DrawRect(region, outline);
        }

        canvas.Flush();
        return output;
    }

    /// <summary>
    /// The before and after captures joined side by side with the changes marked on the right-hand one, on a
    /// dark gutter between them so neither page's own colour is taken for a diff marker.
    /// </summary>
    /// <remarks>
    /// Side by side rather than stacked, so a row that moved can be followed straight across. When the
    /// heights differ the shorter is left on the dark ground at its top, which is what a scroll looks like.
    /// </remarks>
    public static SKBitmap SideBySide(SKBitmap before, SKBitmap after, DiffResult diff, int gap = 12)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(diff);

        // The highlighted copy is disposed here because its pixels are drawn into the new output
        // before this method returns.
        using var highlighted = Highlight(after, diff);

        var width = before.Width + gap + highlighted.Width;
        var height = Math.Max(before.Height, highlighted.Height);

        // Premultiplied BGRA is set explicitly instead of following either input, so the two
        // halves land on one known format.
        var output = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(output);

        // The gutter. Dark, so pale page colours do not read as changes.
        canvas.Clear(new SKColor(0x1B, 0x1D, 0x22));
        // Both captures share the top edge; the gap offset keeps the after capture clear of the
        // before one's right edge.
        canvas.DrawBitmap(before, 0, 0);
        canvas.DrawBitmap(highlighted, before.Width + gap, 0);
        canvas.Flush();

        return output;
    }
}
