using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Rendering;

namespace Zenrenor.Core.Documents.Effects;

/// <summary>A drop shadow cast by the image.</summary>
public sealed class ShadowEffect : ImageEffect
{
    public float OffsetX { get; set; } = 6f;
    public float OffsetY { get; set; } = 6f;
    public float Blur { get; set; } = 16f;
    public SKColor Colour { get; set; } = new(0, 0, 0, 0x66);

    [JsonIgnore]
    public override string DisplayName => "Shadow";

    public override SKRectI Padding()
    {
        float reach = Math.Max(0f, Blur);
        return new SKRectI(
            (int)MathF.Ceiling(Math.Max(0f, reach - OffsetX)),
            (int)MathF.Ceiling(Math.Max(0f, reach - OffsetY)),
            (int)MathF.Ceiling(Math.Max(0f, reach + OffsetX)),
            (int)MathF.Ceiling(Math.Max(0f, reach + OffsetY)));
    }

    public override SKBitmap Apply(SKBitmap source) => Halo(source, Padding(), OffsetX, OffsetY, Blur, Colour);
}

/// <summary>A soft coloured glow all round the image.</summary>
public sealed class GlowEffect : ImageEffect
{
    public float Radius { get; set; } = 14f;
    public SKColor Colour { get; set; } = new(0xFF, 0xE0, 0x3D, 0xB0);

    [JsonIgnore]
    public override string DisplayName => "Glow";

    public override SKRectI Padding()
    {
        int reach = (int)MathF.Ceiling(Math.Max(0f, Radius));
        return new SKRectI(reach, reach, reach, reach);
    }

    public override SKBitmap Apply(SKBitmap source) => Halo(source, Padding(), 0f, 0f, Radius, Colour);
}

/// <summary>Blurs the whole image.</summary>
public sealed class BlurEffect : ImageEffect
{
    public float Radius { get; set; } = 6f;

    [JsonIgnore]
    public override string DisplayName => "Blur";

    public override SKBitmap Apply(SKBitmap source) => ImageEffects.Blur(source, Radius);
}

/// <summary>Finishes the image's edges: cut (wave, sawtooth) or painted over (fade, bevel, curled page).</summary>
public sealed class EdgeEffect : ImageEffect
{
    public EdgeStyle Style { get; set; } = EdgeStyle.Wave;
    public EdgeSides Sides { get; set; } = EdgeSides.All;
    public float Depth { get; set; } = 10f;

    [JsonIgnore]
    public override string DisplayName => "Edge";

    public override SKBitmap Apply(SKBitmap source)
    {
        var result = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var bounds = SKRect.Create(source.Width, source.Height);
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        using (var outline = EdgeShapes.BuildOutline(bounds, Style, Sides, Depth))
        {
            canvas.Save();
            canvas.ClipPath(outline, antialias: true);
            canvas.DrawBitmap(source, 0, 0);
            canvas.Restore();
        }
        EdgeShapes.DrawOverlay(canvas, bounds, Style, Sides, Depth, SKColors.Transparent);
        canvas.Flush();
        return result;
    }
}
