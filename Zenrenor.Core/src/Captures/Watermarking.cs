using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Rendering;

namespace Zenrenor.Core.Captures;

/// <summary>
/// Stamps a watermark preset onto a finished capture.
/// </summary>
public static class Watermarking
{
    /// <summary>
    /// Returns a new bitmap with the watermark drawn on it, or null when there
    /// is nothing to draw or the render could not be made; the caller then
    /// keeps the original capture.
    /// </summary>
    public static SKBitmap? Apply(SKBitmap capture, WatermarkPreset preset)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(preset);

        // A disabled preset, or one with neither text nor image, returns null before any copy of
        // the capture is made.
        if (!preset.WouldDraw)
        {
            return null;
        }

        // A zero-sized capture has no canvas to place the watermark on, so the original is kept.
        if (capture.Width <= 0 || capture.Height <= 0)
        {
            return null;
        }

        try
        {
            var watermark = preset.ToAnnotation(new SKSize(capture.Width, capture.Height));
            if (!watermark.WouldDrawSomething)
            {
                return null;
            }

            var copy = capture.Copy();
            if (copy is null)
            {
                return null;
            }

            // The document wraps the copy, so the caller's bitmap is never drawn on.
            using var document = new CaptureDocument(copy, null);
            document.Add(watermark);
            // Scale 1 with no expansion keeps the result exactly the size of the capture.
            return ExportRasteriser.Render(document, new RenderOptions { Scale = 1f, ExpandForAnnotations = false });
        }
        catch (Exception)
        {
            // Any failure in building or rendering yields null, and the caller keeps the unmarked
            // capture.
            return null;
        }
    }
}
