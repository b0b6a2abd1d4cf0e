using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture;

/// <summary>
/// A backend that can get ready ahead of a capture, so the capture itself answers sooner. Every call is best effort.
/// </summary>
public interface ICapturePreparer
{
    void PrepareRegion(PhysicalRect region, CaptureOptions options);

    void PrepareWhereTheNextCaptureIsLikelyToLand(CaptureOptions options);

    /// <summary>Releases whatever was prepared.</summary>
    void DiscardPrepared();
}
