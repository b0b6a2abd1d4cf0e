using SkiaSharp;

namespace Zenrenor.Core.Rendering;

/// <summary>Options for <see cref="ExportRasteriser"/>.</summary>
public sealed record RenderOptions
{
    public static readonly RenderOptions Default = new();

    /// <summary>Output pixels per document pixel.</summary>
    public float Scale { get; init; } = 1f;

    /// <summary>Whether the canvas grows to take in annotations that pass the image's edge.</summary>
    public bool ExpandForAnnotations { get; init; } = true;

    public bool IncludeAnnotations { get; init; } = true;

    /// <summary>What shows where the image does not cover the canvas (effect halos, expanded edges).</summary>
    public SKColor Background { get; init; } = SKColors.Transparent;
}
