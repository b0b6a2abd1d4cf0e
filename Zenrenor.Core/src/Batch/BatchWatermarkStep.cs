using SkiaSharp;
using Zenrenor.Core.Captures;

namespace Zenrenor.Core.Batch;

/// <summary>Stamps a saved watermark template onto each image.</summary>
public sealed class BatchWatermarkStep : BatchStep
{
    public required WatermarkTemplate Template { get; init; }

    public override string DisplayName => "Watermark \"" + Template.Name + "\"";

    /// <summary>A template with nothing to draw leaves the image as it is.</summary>
    public override SKBitmap Apply(SKBitmap source) => Watermarking.Apply(source, Template.Watermark) ?? source;
}
