using System.Linq;
using SkiaSharp;
using Zenrenor.Core.Stitching;

namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>
/// Position is null when the session cannot report where it is scrolled to.
/// </summary>
public sealed record ScrollCaptureProgress(int FrameCount, int ExtentCaptured, double? Position);

public sealed record ScrollCaptureResult(
    SKBitmap Image,
    ScrollCaptureStatus Status,
    string Message,
    string DriverName,
    int FrameCount,
    EndOfContentReason Reason,
    IReadOnlyList<StitchSeam> Seams)
{
    /// <summary>
    /// False when no session was found or the backend gave no first frame; such results still carry
    /// a status and message.
    /// </summary>
    public bool HasImage => Image != null;

    /// <summary>
    /// The joins whose score did not clear the stitcher's own bar. Exposed so a host can
    /// flag the result for review, or retake it, without reimplementing the threshold.
    /// </summary>
    public IReadOnlyList<StitchSeam> SuspectSeams => Seams.Where(seam => seam.IsSuspect).ToList();
}
