using SkiaSharp;

namespace Zenrenor.Core.Stitching;

/// <summary>The common face of the vertical and horizontal stitchers.</summary>
public interface IFrameStitcher : IDisposable
{
    int FrameCount { get; }

    /// <summary>Length of the output along the scroll axis so far.</summary>
    int OutputExtent { get; }

    IReadOnlyList<StitchSeam> Seams { get; }

    /// <summary>Why further frames are refused, or null while stitching goes on.</summary>
    string? Refusal { get; }

    StitchAppendResult Append(SKBitmap bitmap, int? measuredScrollDelta = null);
    StitchAppendResult Append(StitchFrame frame, int? measuredScrollDelta = null);
    SKBitmap? Build(out string? message);
}
