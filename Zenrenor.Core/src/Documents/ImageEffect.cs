using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Documents.Effects;
using Zenrenor.Core.Rendering;

namespace Zenrenor.Core.Documents;

/// <summary>
/// One non-destructive whole-image effect. Stored by kind in effects.json inside a project.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ShadowEffect), "shadow")]
[JsonDerivedType(typeof(GlowEffect), "glow")]
[JsonDerivedType(typeof(BlurEffect), "blur")]
[JsonDerivedType(typeof(EdgeEffect), "edge")]
public abstract class ImageEffect
{
    [JsonIgnore]
    public abstract string DisplayName { get; }

    /// <summary>How much room the effect adds around the image on each side, in pixels.</summary>
    public virtual SKRectI Padding() => SKRectI.Empty;

    /// <summary>
    /// The image with the effect applied, grown by <see cref="Padding"/> on each side. The source is
    /// left unchanged and owned by the caller.
    /// </summary>
    public abstract SKBitmap Apply(SKBitmap source);

    public ImageEffect Clone() => (ImageEffect)MemberwiseClone();

    /// <summary>The source drawn over a blurred, offset silhouette of itself in <paramref name="colour"/>.</summary>
    protected static SKBitmap Halo(SKBitmap source, SKRectI padding, float dx, float dy, float radius, SKColor colour)
    {
        var result = new SKBitmap(new SKImageInfo(
            source.Width + padding.Left + padding.Right,
            source.Height + padding.Top + padding.Bottom,
            SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        float sigma = ImageEffects.SigmaFor(radius);
        using var filter = SKImageFilter.CreateDropShadow(dx, dy, sigma, sigma, colour);
        using var paint = new SKPaint { ImageFilter = filter, FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(source, padding.Left, padding.Top, paint);
        canvas.Flush();
        return result;
    }
}
