using SkiaSharp;
using Zenrenor.Core.Documents;

namespace Zenrenor.Core.Rendering;

/// <summary>
/// Flattens a document — base image, effect stack, then annotations in paint order — into one
/// bitmap. Export, thumbnails, batch steps and the quick editors all draw through here, so what
/// is saved is what was seen.
/// </summary>
public static class ExportRasteriser
{
    public static SKBitmap Render(CaptureDocument document, RenderOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        options ??= RenderOptions.Default;

        var layout = LayoutFor(document, options);
        float scale = options.Scale;
        float originX = layout.OriginX * scale;
        float originY = layout.OriginY * scale;
        var bitmap = new SKBitmap(new SKImageInfo(
            Math.Max(1, (int)MathF.Round(layout.Width * scale)),
            Math.Max(1, (int)MathF.Round(layout.Height * scale)),
            SKColorType.Rgba8888, SKAlphaType.Premul));

        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(options.Background);
        canvas.Translate(originX, originY);
        canvas.Scale(scale);

        // The effects draw the image with their halo around it, so the result is placed back by
        // the padding they added.
        var halo = document.Effects.TotalPadding();
        using (var composed = document.Effects.Count > 0 ? document.Effects.Apply(document.BaseImage) : null)
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
        {
            canvas.DrawBitmap(composed ?? document.BaseImage, -halo.Left, -halo.Top, paint);
        }

        if (options.IncludeAnnotations)
        {
            var context = new RenderContext
            {
                Backdrop = bitmap,
                DocumentSize = document.Size,
                Metadata = document.Metadata!,
                IsExport = true,
                Scale = scale,
                OriginX = originX,
                OriginY = originY,
            };
            foreach (var annotation in document.Annotations)
            {
                // An annotation that samples the backdrop must see everything drawn before it.
                if (annotation.ReadsBackdrop) canvas.Flush();
                annotation.Render(canvas, context);
            }
        }

        canvas.Flush();
        return bitmap;
    }

    /// <summary>The document at its own size, with its annotations, ready to copy or save.</summary>
    public static SKBitmap Flatten(CaptureDocument document) => Render(document);

    /// <summary>
    /// How far the rendered bitmap reaches past the image on each side, in output pixels: where
    /// the image's (0,0) lands is (Left, Top).
    /// </summary>
    public static SKRectI CanvasPadding(CaptureDocument document, RenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        var bounds = LayoutFor(document, options).Bounds;
        int Scaled(float value) => (int)MathF.Round(value * options.Scale);
        return new SKRectI(
            Scaled(-bounds.Left),
            Scaled(-bounds.Top),
            Scaled(bounds.Right - document.Width),
            Scaled(bounds.Bottom - document.Height));
    }

    /// <summary>The flattened document scaled down so its longer edge is at most <paramref name="maxEdge"/>.</summary>
    public static SKBitmap RenderThumbnail(CaptureDocument document, int maxEdge)
    {
        ArgumentNullException.ThrowIfNull(document);
        var layout = LayoutFor(document, RenderOptions.Default);
        float scale = Math.Min(1f, maxEdge / (float)Math.Max(layout.Width, layout.Height));
        return Render(document, RenderOptions.Default with { Scale = scale });
    }

    /// <summary>Flattens the document and writes it to <paramref name="path"/> in the given format.</summary>
    public static void SaveTo(CaptureDocument document, string path, SKEncodedImageFormat format, int quality)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        using var bitmap = Render(document);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, quality)
            ?? throw new InvalidOperationException($"The image could not be encoded as {format}.");
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }

    private static CanvasLayout LayoutFor(CaptureDocument document, RenderOptions options) =>
        CanvasLayout.For(document, includeEffects: true,
            expandForAnnotations: options.ExpandForAnnotations && options.IncludeAnnotations);
}
