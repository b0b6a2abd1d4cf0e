using SkiaSharp;

namespace Zenrenor.Core.Batch;

/// <summary>
/// What a batch would do, before it does it: the first file run through every step, every output
/// name, and the names that would overwrite each other or files outside the batch.
/// </summary>
public sealed record BatchPreview
{
    /// <summary>The first input, the one <see cref="Sample"/> was made from.</summary>
    public required string SourcePath { get; init; }

    /// <summary>The file name the first input would be written under.</summary>
    public required string OutputName { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>The first input after every step; null when it could not be read. The caller disposes it.</summary>
    public SKBitmap? Sample { get; init; }

    /// <summary>Every output file name, in input order.</summary>
    public required IReadOnlyList<string> AllOutputNames { get; init; }

    /// <summary>Output names two or more inputs would be written under.</summary>
    public required IReadOnlyList<string> Collisions { get; init; }

    /// <summary>Outputs that would overwrite an existing file not in the batch.</summary>
    public required IReadOnlyList<string> PreExistingOutputs { get; init; }

    public bool IsSafeToRun => Collisions.Count == 0 && PreExistingOutputs.Count == 0;
}

/// <summary>What a batch run did to each of its inputs.</summary>
public sealed record BatchResult
{
    public required IReadOnlyList<BatchItemResult> Items { get; init; }

    public int Succeeded => Items.Count(i => i.Succeeded);

    public int Failed => Items.Count(i => !i.Succeeded);

    public string Summary() =>
        Failed == 0
            ? $"{Succeeded} file{(Succeeded == 1 ? "" : "s")} processed."
            : $"{Succeeded} of {Items.Count} processed; {Failed} failed.";
}
