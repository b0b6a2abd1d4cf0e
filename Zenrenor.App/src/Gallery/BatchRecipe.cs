using Zenrenor.Core.Batch;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Export;

namespace Zenrenor.App.Gallery;

/// <summary>
/// The batch tool's inputs, described without an interface: every option a
/// toolbox section offers, in one immutable value that <see cref="BuildSteps"/>
/// turns into the pipeline. Either body (window or panel) builds one and each
/// host maps it onto its own editor.
/// </summary>
public sealed record BatchRecipe
{
    /// <summary>
    /// One shared instance. The record is init-only, so variations come from with-expressions and
    /// leave this value as it is.
    /// </summary>
    public static readonly BatchRecipe Default = new();

    /// <summary>Empty means each shot's own folder.</summary>
    public string OutputFolder { get; init; } = string.Empty;

    /// <summary>0 leaves sizing untouched; otherwise the longest edge.</summary>
    public int MaximumEdge { get; init; }

    /// <summary>Used when <see cref="MaximumEdge"/> is 0; 100 means untouched.</summary>
    public double ScalePercent { get; init; } = 100;

    /// <summary>Null keeps each file's own format.</summary>
    public ImageFormat? ConvertTo { get; init; }

    public int Quality { get; init; } = 90;

    /// <summary>Empty leaves names untouched.</summary>
    public string RenameTemplate { get; init; } = string.Empty;

    /// <summary>Null stamps nothing.</summary>
    public WatermarkTemplate? Watermark { get; init; }

    /// <summary>
    /// The steps this recipe describes, each of them optional on its own.
    /// Dimensions first, then the stamp, then how the result is written, so
    /// the name counter only ticks for files that actually come out.
    /// </summary>
    public IEnumerable<BatchStep> BuildSteps()
    {
        // A positive MaximumEdge wins over ScalePercent. The percent is only read when the edge is
        // 0 or negative.
        if (MaximumEdge > 0)
        {
            // This step only shrinks, so a shot already within the edge keeps its size rather than
            // being enlarged.
            yield return new BatchResizeStep { LongestEdge = MaximumEdge, ShrinkOnly = true };
        }
        else if (Math.Abs(ScalePercent - 100) > 0.01)
        {
            // The 0.01 tolerance treats a value like 100.004 as untouched. A percent step may
            // enlarge, since ShrinkOnly is false here.
            yield return new BatchResizeStep { Percent = ScalePercent, ShrinkOnly = false };
        }

        if (Watermark is { } watermark)
        {
            yield return new BatchWatermarkStep { Template = watermark };
        }

        if (ConvertTo is { } format)
        {
            // Quality travels only with a conversion. When ConvertTo is null it is never read.
            yield return new BatchConvertStep { Format = format, Quality = Quality };
        }

        // A template of only whitespace counts as empty and adds no rename step.
        if (!string.IsNullOrWhiteSpace(RenameTemplate))
        {
            yield return new BatchRenameStep { Template = RenameTemplate };
        }
    }
}
