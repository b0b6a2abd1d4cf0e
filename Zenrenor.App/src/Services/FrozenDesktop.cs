using Zenrenor.Capture;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using SkiaSharp;

namespace Zenrenor.App.Services;

/// <summary>
/// One whole monitor, grabbed before the overlay appeared.
/// </summary>
/// <remarks>
/// A grab taken after the selection overlay has shown would include the
/// overlay itself. Capturing once, before it is up, makes that impossible by
/// construction, and a selection is then cut out of this picture.
/// </remarks>
public sealed class FrozenDesktop : IDisposable
{
    private readonly CaptureResult _shot;

    public FrozenDesktop(CaptureResult shot, PhysicalRect bounds)
    {
        ArgumentNullException.ThrowIfNull(shot);
        // A failed grab may have no bitmap, and Bounds below reads its size.
        if (!shot.Success)
        {
            throw new ArgumentException("A frozen desktop needs a successful grab.", nameof(shot));
        }

        _shot = shot;
        // The grab is placed exactly where asked, at the size of the picture
        // itself.
        Bounds = new PhysicalRect(bounds.X, bounds.Y, shot.Bitmap.Width, shot.Bitmap.Height);
    }

    /// <summary>The desktop rectangle this picture shows.</summary>
    public PhysicalRect Bounds { get; }

    public string? MonitorId { get; init; }

    public string? Backend => _shot.Metadata?.CaptureBackend;

    /// <summary>Cuts a region out of the picture. The region is clipped to this monitor first.</summary>
    public CaptureResult Crop(PhysicalRect region, CaptureOptions options, MonitorInfo? monitor)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (region.IsEmpty)
        {
            return CaptureResult.Fail(CaptureFailure.OutOfBounds, "Nothing was selected.");
        }

        // Only the part of the region that lies on this monitor is kept; a
        // region entirely off it is refused.
        PhysicalRect onMonitor = region.ClampTo(Bounds);
        if (onMonitor.IsEmpty)
        {
            return CaptureResult.Fail(CaptureFailure.OutOfBounds, "The selected area is outside every connected display.");
        }

        if (onMonitor.Area > options.MaxPixels)
        {
            return CaptureResult.Fail(
                CaptureFailure.ExceedsSizeLimit,
                $"That area is {onMonitor.Area:N0} pixels, above the {options.MaxPixels:N0} limit.");
        }

        SKBitmap src = _shot.Bitmap;
        // This converts desktop coordinates to bitmap coordinates. With Bounds at (1920,0), a
        // region at (2000,100) reads from (80,100) in the picture.
        SKRectI source = SKRectI.Create(
            onMonitor.X - Bounds.X,
            onMonitor.Y - Bounds.Y,
            onMonitor.Width,
            onMonitor.Height);

        SKBitmap output = new(new SKImageInfo(onMonitor.Width, onMonitor.Height, src.ColorType, src.AlphaType));
        using (SKCanvas canvas = new(output))
        {
            // The new bitmap's contents are not defined until cleared, so anything the draw does
            // not cover stays transparent.
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(src, source, SKRect.Create(onMonitor.Width, onMonitor.Height));
        }

        return CaptureResult.Ok(output, new CaptureMetadata
        {
            CreatedUtc = DateTimeOffset.UtcNow,
            Mode = options.Mode,
            Width = output.Width,
            Height = output.Height,
            Dpi = monitor?.Dpi ?? 96,
            MonitorId = monitor?.Id,
            CaptureBackend = Backend
        });
    }

    /// <summary>
    /// Disposing this also disposes the grab it was built from.
    /// </summary>
    public void Dispose() => _shot.Dispose();
}
