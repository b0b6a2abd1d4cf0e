/*
 * Reads decoded, timestamped video frames one at a time; disposable.
 */
using SkiaSharp;

namespace Zenrenor.Capture;

public interface IVideoFrameSource : IDisposable
{
    /// <summary>
    /// Callers skip a true result whose frame is null.
    /// </summary>
    bool TryReadNextFrame(out SKBitmap frame, out TimeSpan timestamp);

    SKSizeI FrameSize { get; }
}
