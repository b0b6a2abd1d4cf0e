using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Export;
using Zenrenor.Core.Rendering;

namespace Zenrenor.Core.Batch;

/// <summary>What became of one input file.</summary>
public sealed record BatchItemResult
{
    /// <summary>The file the item was read from.</summary>
    public required string SourcePath { get; init; }

    /// <summary>Where the result was written, or null when it was skipped.</summary>
    public string? OutputPath { get; init; }

    /// <summary>False when the file could not be read, processed or written.</summary>
    public required bool Succeeded { get; init; }

    /// <summary>Why the item failed; null on success.</summary>
    public string? Error { get; init; }

    /// <summary>Pixel width of the written result.</summary>
    public int Width { get; init; }

    /// <summary>Pixel height of the written result.</summary>
    public int Height { get; init; }

    /// <summary>Encoded size of the written result.</summary>
    public long Bytes { get; init; }
}
