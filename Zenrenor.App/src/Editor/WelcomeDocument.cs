/*
 * Paints a fixed 900 by 560 placeholder bitmap, with a light background, a dashed rounded drop
 * zone and centred guidance text, and wraps it in a CaptureDocument.
 */
using SkiaSharp;
using Zenrenor.Core.Documents;

namespace Zenrenor.App.Editor;

/// <summary>
/// The document shown before anything has been captured: a neutral surface with a
/// dashed drop zone and a few lines of guidance.
/// </summary>
internal static class WelcomeDocument
{
    /// <summary>
    /// The drop zone and text positions below are hard-coded for this size, so changing it means
    /// moving them too.
    /// </summary>
    private const int Width = 900;
    private const int Height = 560;

    public static CaptureDocument Create()
    {
        var bitmap = new SKBitmap(Width, Height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(new SKColor(244, 246, 249));

        using var drop = new SKPaint
        {
            Color = new SKColor(211, 216, 224),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2,
            IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash(new float[] { 12, 10 }, 0),
        };
        // The rectangle leaves a 60 px margin on every side (900 − 840 and 560 − 500), with 16 px
        // corners; the dash draws 12 px, then skips 10.
        canvas.DrawRoundRect(new SKRoundRect(new SKRect(60, 60, 840, 500), 16), drop);

        using var title = new SKPaint
        {
            Color = new SKColor(31, 36, 46), IsAntialias = true, TextSize = 34,
            TextAlign = SKTextAlign.Center, Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold),
        };
        using var body = new SKPaint
        {
            Color = new SKColor(90, 98, 112), IsAntialias = true, TextSize = 18,
            TextAlign = SKTextAlign.Center, Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal),
        };

        // Both paints use centre alignment, so each line centres on x = 450, and its baseline (236
        // to 342) falls inside the drop zone.
        const float cx = Width / 2f;
        canvas.DrawText("Nothing captured yet", cx, 236, title);
        canvas.DrawText("Press Capture above, or use your capture shortcut.", cx, 282, body);
        canvas.DrawText("Whatever you grab opens right here, ready to mark up.", cx, 312, body);
        canvas.DrawText("Everything you capture is kept in Library, along the bottom.", cx, 342, body);

        // The bitmap has no using, so it is not disposed here and stays alive for the returned
        // document.
        return new CaptureDocument(bitmap);
    }
}
