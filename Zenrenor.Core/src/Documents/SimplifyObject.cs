using System.Text.Json.Serialization;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Tools;
using SkiaSharp;

namespace Zenrenor.Core.Documents;

/// <summary>
/// One rounded block in a simplified drawing, stored as data so it round-trips with the annotation.
/// </summary>
public sealed record SimplifiedBlock
{
    public required SKRect Rect { get; init; }

    public required SKColor Colour { get; init; }

    public float CornerRadius { get; init; } = 3f;
}

/// <summary>
/// A reduced drawing: the enclosed picture as a handful of rounded rectangles on a flat panel.
/// </summary>
public sealed class SimplifyObject : RectAnnotationObject
{
    /// <summary>The blocks, in document coordinates.</summary>
    public List<SimplifiedBlock> Blocks { get; set; } = new();

    /// <summary>Whether the panel behind the blocks is filled in.</summary>
    public bool FillBackground { get; set; } = true;

    /// <summary>How the blocks are coloured and drawn.</summary>
    public SimplifyPalette Palette { get; set; }

    /// <summary>Whether this object was created automatically.</summary>
    public bool Automatic { get; set; }

    /// <summary>The colour tolerance the blocks were detected with, kept so they can be redetected.</summary>
    public int Tolerance { get; set; } = 40;

    /// <summary>
    /// The panel colour is sampled from the backdrop when no fill is chosen.
    /// </summary>
    [JsonIgnore]
    public override bool ReadsBackdrop => true;

    public override bool ExpandsCanvas => false;

    [JsonIgnore]
    public override bool HidesOriginalContent => false;

    public override ToolKind Tool => ToolKind.Simplify;

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        if (Rect.Width <= 0 || Rect.Height <= 0)
        {
            return;
        }

        if (FillBackground)
        {
            // A fill with zero alpha means none was chosen, so the panel takes the backdrop's
            // commonest colour.
            var fill = Style.Fill.Alpha > 0
                ? Style.Fill
                : SampleBackground(context);

            using var panel = new SKPaint { Style = SKPaintStyle.Fill, Color = fill, IsAntialias = false };
            canvas.DrawRect(Rect, panel);
        }

        foreach (var block in Blocks)
        {
            DrawBlock(canvas, block);
        }

        if (Style.HasStroke)
        {
            using var stroke = CreateStrokePaint();
            canvas.DrawRect(Rect, stroke);
        }
    }

    private void DrawBlock(SKCanvas canvas, SimplifiedBlock block)
    {
        var rect = new SKRoundRect(block.Rect, block.CornerRadius, block.CornerRadius);
        var colour = Style.WithOpacity(BlockColour(block));

        // Outline mode draws block edges only, falling back to a 2-pixel stroke when the style's
        // width is zero.
        if (Palette == SimplifyPalette.Outline)
        {
            using var outline = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = Style.StrokeWidth > 0 ? Style.StrokeWidth : 2f,
                Color = colour,
                IsAntialias = true
            };
            canvas.DrawRoundRect(rect, outline);
            return;
        }

        using var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = colour, IsAntialias = true };
        canvas.DrawRoundRect(rect, paint);
    }

    private SKColor BlockColour(SimplifiedBlock block)
    {
        if (Palette == SimplifyPalette.Sampled)
        {
            return block.Colour;
        }

        // One colour across every block, taken from the style rather than the enclosed image.
        return Style.Stroke.Alpha > 0 ? Style.Stroke : new SKColor(100, 108, 123);
    }

    /// <summary>
    /// The colour to fill the panel with when none was chosen: the most common colour in the
    /// enclosed region, which is the field the blocks sit on.
    /// </summary>
    private SKColor SampleBackground(RenderContext context)
    {
        if (context.Backdrop == null)
        {
            return SKColors.White;
        }

        // The rect is clamped to the backdrop in device pixels, so a region lying entirely off the
        // image falls back to white.
        var region = context.ClampedDevice(Rect);
        if (region.Width <= 0 || region.Height <= 0)
        {
            return SKColors.White;
        }

        var counts = new Dictionary<uint, int>();
        for (int y = region.Top; y < region.Bottom; y++)
        {
            for (int x = region.Left; x < region.Right; x++)
            {
                var colour = (uint)context.Backdrop.GetPixel(x, y);
                counts[colour] = counts.GetValueOrDefault(colour) + 1;
            }
        }

        if (counts.Count == 0)
        {
            return SKColors.White;
        }

        // When two colours tie, whichever the ordering returns first wins, so the choice is not
        // defined among equal counts.
        return new SKColor(counts.OrderByDescending(p => p.Value).First().Key);
    }

    /// <summary>
    /// Finds the content blocks in a region of an image.
    /// </summary>
    /// <remarks>
    /// Scans each row for runs of colour that differ from the region's dominant colour, then merges
    /// runs that touch vertically and overlap horizontally into one block.
    /// </remarks>
    public static IReadOnlyList<SimplifiedBlock> Detect(
        SKBitmap image, SKRectI region, int tolerance = 40, int minimumRun = 6)
    {
        ArgumentNullException.ThrowIfNull(image);

        var clamped = SKRectI.Intersect(region, new SKRectI(0, 0, image.Width, image.Height));
        if (clamped.Width <= 0 || clamped.Height <= 0)
        {
            return Array.Empty<SimplifiedBlock>();
        }

        var background = DominantColour(image, clamped);
        var runs = new List<SimplifiedBlock>();

        for (int y = clamped.Top; y < clamped.Bottom; y++)
        {
            int runStart = -1;

            // The loop runs one past the right edge, where isContent is forced false, so a run
            // reaching the edge is still closed and kept.
            for (int x = clamped.Left; x <= clamped.Right; x++)
            {
                bool isContent = x < clamped.Right
                    && !ImageOperations.Similar(image.GetPixel(x, y), background, tolerance);

                if (isContent && runStart < 0)
                {
                    runStart = x;
                }

                if (!isContent && runStart >= 0)
                {
                    // Runs shorter than minimumRun are dropped; with the default of 6, a run from
                    // x=10 to x=15 is kept and one from 10 to 14 is not.
                    if (x - runStart >= minimumRun)
                    {
                        runs.Add(new SimplifiedBlock
                        {
                            Rect = new SKRect(runStart, y, x, y + 1),
                            Colour = image.GetPixel(runStart, y)
                        });
                    }
                    runStart = -1;
                }
            }
        }

        return MergeRows(runs);
    }

    /// <summary>
    /// Joins runs that touch vertically and overlap horizontally into one rect, keeping the colour
    /// of the block that was found first.
    /// </summary>
    private static List<SimplifiedBlock> MergeRows(List<SimplifiedBlock> rows)
    {
        var merged = new List<SimplifiedBlock>();

        // Sorting top to bottom lets each row only join a block that lies above it or in the same
        // row.
        foreach (var row in rows.OrderBy(r => r.Rect.Top).ThenBy(r => r.Rect.Left))
        {
            bool absorbed = false;

            for (int i = 0; i < merged.Count; i++)
            {
                var other = merged[i];
                // A row whose top is at most one past a block's bottom counts as touching, so a
                // single blank row does not split a block.
                bool adjacentVertically = row.Rect.Top <= other.Rect.Bottom + 1;
                bool overlapsHorizontally = row.Rect.Left < other.Rect.Right && row.Rect.Right > other.Rect.Left;

                if (adjacentVertically && overlapsHorizontally)
                {
                    // A row merges into the first block it touches only, so two blocks that a
                    // later row bridges stay separate.
                    merged[i] = other with { Rect = SKRect.Union(other.Rect, row.Rect) };
                    absorbed = true;
                    break;
                }
            }

            if (!absorbed)
            {
                merged.Add(row);
            }
        }

        // Very thin slivers are noise around a real shape, not blocks worth keeping.
        return merged.Where(b => b.Rect.Height >= 2f && b.Rect.Width >= 2f).ToList();
    }

    private static SKColor DominantColour(SKBitmap image, SKRectI region)
    {
        var counts = new Dictionary<uint, int>();

        for (int y = region.Top; y < region.Bottom; y++)
        {
            for (int x = region.Left; x < region.Right; x++)
            {
                var colour = (uint)image.GetPixel(x, y);
                counts[colour] = counts.GetValueOrDefault(colour) + 1;
            }
        }

        return counts.Count == 0 ? SKColors.White : new SKColor(counts.OrderByDescending(p => p.Value).First().Key);
    }

    /// <summary>
    /// Finds the blocks by rendering the document with its annotations and reading the part under
    /// this annotation's rect.
    /// </summary>
    public IReadOnlyList<SimplifiedBlock> DetectFor(CaptureDocument document, int? tolerance = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        var options = new RenderOptions
        {
            Scale = 1f,
            IncludeAnnotations = true
        };

        using var image = RenderWithoutOwnContent(document, options);

        // The rendered image may be padded for annotations that extend the canvas, so the rect is
        // shifted into that padded space before detection.
        var padding = ExportRasteriser.CanvasPadding(document, options);

        // Rounding outwards keeps every partly covered pixel; Rect (10.4, 5.6, 20.2, 9.1) with no
        // padding becomes (10, 5, 21, 10).
        var region = new SKRectI(
            (int)MathF.Floor(Rect.Left) + padding.Left,
            (int)MathF.Floor(Rect.Top) + padding.Top,
            (int)MathF.Ceiling(Rect.Right) + padding.Left,
            (int)MathF.Ceiling(Rect.Bottom) + padding.Top);

        return Detect(image, region, tolerance ?? Tolerance)
            .Select(b =>
            {
                // Back from the padded image's coordinates to the document's.
                var r = b.Rect;
                r.Offset(-padding.Left, -padding.Top);
                return b with { Rect = r };
            })
            .ToList();
    }

    /// <summary>
    /// Renders the document with this annotation's panel and blocks left out, so the enclosed
    /// picture is what gets read.
    /// </summary>
    private SKBitmap RenderWithoutOwnContent(CaptureDocument document, RenderOptions options)
    {
        var blocks = Blocks;
        var fill = FillBackground;
        Blocks = new();
        FillBackground = false;
        try
        {
            return ExportRasteriser.Render(document, options);
        }
        finally
        {
            Blocks = blocks;
            FillBackground = fill;
        }
    }

    public void AddBlock(SKRect rect, SKColor colour) => Blocks.Add(new SimplifiedBlock
    {
        Rect = rect.Standardized,
        Colour = colour
    });

    /// <summary>Blocks are data, not child objects, so moving the annotation has to move them too.</summary>
    public override void Translate(float dx, float dy)
    {
        base.Translate(dx, dy);

        for (int i = 0; i < Blocks.Count; i++)
        {
            var r = Blocks[i].Rect;
            r.Offset(dx, dy);
            // Each block is a record, so the list entry is replaced with an offset copy instead of
            // being edited in place.
            Blocks[i] = Blocks[i] with { Rect = r };
        }
    }

    /// <summary>
    /// Blocks are data, not child objects, so a transform has to map them here too.
    /// </summary>
    internal override void MapGeometry(Func<SKPoint, SKPoint> map)
    {
        base.MapGeometry(map);

        for (int i = 0; i < Blocks.Count; i++)
        {
            var a = map(new SKPoint(Blocks[i].Rect.Left, Blocks[i].Rect.Top));
            var b = map(new SKPoint(Blocks[i].Rect.Right, Blocks[i].Rect.Bottom));
            // Mapping only two corners assumes the transform keeps rectangles axis-aligned;
            // Standardized reorders the edges when the map mirrors an axis.
            Blocks[i] = Blocks[i] with { Rect = new SKRect(a.X, a.Y, b.X, b.Y).Standardized };
        }
    }

    protected override bool OnHitTest(SKPoint localPoint) => Rect.Contains(localPoint);

    protected override AnnotationObject CloneCore() => new SimplifyObject
    {
        Rect = Rect,
        Blocks = [.. Blocks],
        Automatic = Automatic,
        FillBackground = FillBackground,
        Palette = Palette,
        Tolerance = Tolerance
    };
}
