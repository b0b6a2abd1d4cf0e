using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Stitching;
using SkiaSharp;

namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>
/// Panoramic capture for applications with no scrolling route of their own.
/// </summary>
/// <remarks>
/// The host drags the view and waits between polls; each poll captures the fixed region and offers the frame to the
/// stitcher, which leaves the stitch untouched when a join does not fit.
/// </remarks>
public sealed class PanoramicSession : IDisposable
{
    private readonly ICaptureBackend _backend;
    private readonly PhysicalRect _region;
    private readonly CaptureOptions _options;
    private readonly PanoramicStitcher _stitcher;

    /// <param name="backend">The backend every panel is captured with.</param>
    /// <param name="region">The fixed drag area, as the backend's own virtual-screen space.</param>
    /// <param name="stitchOptions">Optional stitching options.</param>
    /// <param name="captureOptions">Capture settings; when omitted, the defaults with the mode forced.</param>
    public PanoramicSession(
        ICaptureBackend backend,
        PhysicalRect region,
        StitchOptions? stitchOptions = null,
        CaptureOptions? captureOptions = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        _backend = backend;
        _region = region;
        // Default capture options have their mode forced to Portable; supplied options are used as
        // given.
        _options = captureOptions ?? CaptureOptions.Default with { Mode = CaptureMode.Portable };
        _stitcher = new PanoramicStitcher(stitchOptions);
    }

    /// <summary>How many panels are in the picture.</summary>
    public int FrameCount => _stitcher.FrameCount;

    /// <summary>The composed height so far, for progress readout.</summary>
    public int RowsCaptured => _stitcher.OutputHeight;

    /// <summary>Where each panel joined the picture.</summary>
    public IReadOnlyList<StitchSeam> Seams => _stitcher.Seams;

    /// <summary>Why composition stopped, or null while capturing normally.</summary>
    public string? Refusal => _stitcher.Refusal;

    /// <summary>
    /// Grabs the current frame and offers it to the stitch.
    /// </summary>
    public PanoramicOffer Poll()
    {
        using var result = _backend.CaptureRegion(_region, _options);
        // A missing or failed capture is reported as a mismatched step with zero travel, leaving
        // the stitch unchanged.
        if (result is null || !result.Success || result.Bitmap is null)
        {
            return new PanoramicOffer(PanoramicStep.Mismatched, 0, result?.Message ?? "The capture backend returned no frame.");
        }

        using var frame = StitchFrame.FromBitmap(result.Bitmap);
        return _stitcher.Offer(frame);
    }

    /// <summary>Composes the stitch.</summary>
    public SKBitmap? Build(out string? message) => _stitcher.Build(out message);

    public void Dispose() => _stitcher.Dispose();
}
