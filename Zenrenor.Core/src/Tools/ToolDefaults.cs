using SkiaSharp;
using Zenrenor.Core.Styles;

namespace Zenrenor.Core.Tools;

/// <summary>
/// The style a tool starts with before any theme or user choice, at a scale of one.
/// </summary>
public static class ToolDefaults
{
    /// <summary>
    /// One accent is shared by text, callouts, steps, stamps and fills.
    /// </summary>
    static readonly SKColor Accent = new(0xE5, 0x48, 0x4A);

    /// <summary>
    /// Each entry starts from AnnotationStyle.Default, so properties not named keep their defaults.
    /// Tools not listed get Default unchanged. Sizes here are at scale one; the overload below
    /// scales them.
    /// </summary>
    public static AnnotationStyle For(ToolKind kind) => kind switch
    {
        ToolKind.Arrow or ToolKind.CurvedArrow or ToolKind.DoubleArrow
            => AnnotationStyle.Default with { StrokeWidth = 5f, Shadow = ShadowStyle.Soft },
        ToolKind.Line => AnnotationStyle.Default with { Head = ArrowEnd.None },
        ToolKind.Pen or ToolKind.Brush => AnnotationStyle.Default with { Head = ArrowEnd.None },
        ToolKind.Highlight or ToolKind.AreaHighlight
            => AnnotationStyle.Default with { Stroke = SKColors.Transparent, Fill = new SKColor(0xFF, 0xE0, 0x3D, 102), CornerRadius = 0 },
        ToolKind.Blur => AnnotationStyle.Default with { Stroke = SKColors.Transparent, StrokeWidth = 12f },
        ToolKind.Pixelate => AnnotationStyle.Default with { Stroke = SKColors.Transparent, StrokeWidth = 10f },
        ToolKind.Redact or ToolKind.Redaction
            => AnnotationStyle.Default with { Stroke = SKColors.Transparent, Fill = SKColors.Black, CornerRadius = 0 },
        ToolKind.Spotlight
            => AnnotationStyle.Default with { Stroke = SKColors.Transparent, Fill = new SKColor(0, 0, 0, 0x99) },
        ToolKind.Text or ToolKind.Paragraph or ToolKind.Label or ToolKind.Caption or ToolKind.Note
            => AnnotationStyle.Default with { Stroke = SKColors.Transparent, TextColour = Accent, Bold = true },
        ToolKind.Callout or ToolKind.Balloon or ToolKind.SpeechBubble or ToolKind.Comment
            => AnnotationStyle.Default with { Fill = Accent, TextColour = SKColors.White, Shadow = ShadowStyle.Soft },
        ToolKind.Step
            => AnnotationStyle.Default with { Fill = Accent, Stroke = SKColors.White, StrokeWidth = 2f, TextColour = SKColors.White, Bold = true, Shadow = ShadowStyle.Soft },
        ToolKind.Stamp => AnnotationStyle.Default with { Fill = Accent, StrokeWidth = 2f },
        ToolKind.Magnify => AnnotationStyle.Default with { StrokeWidth = 3f, Shadow = ShadowStyle.Soft },
        ToolKind.Cursor
            => AnnotationStyle.Default with { Fill = SKColors.White, Stroke = SKColors.Black, StrokeWidth = 1.5f, Shadow = ShadowStyle.Soft },
        ToolKind.CutOut => AnnotationStyle.Default with { Stroke = new SKColor(0x9A, 0x9A, 0x9A), StrokeWidth = 2f, Fill = SKColors.White },
        ToolKind.Simplify => AnnotationStyle.Default with { Stroke = SKColors.Transparent, Fill = SKColors.White },
        ToolKind.Fill => AnnotationStyle.Default with { Fill = Accent },
        ToolKind.FilledRectangle => AnnotationStyle.Default with { Fill = Accent },
        ToolKind.Watermark
            => AnnotationStyle.Default with { Stroke = SKColors.Transparent, TextColour = SKColors.White, FontSize = 48f, Bold = true, Opacity = 0.35f },
        ToolKind.CaptureInfo
            => AnnotationStyle.Default with { Stroke = SKColors.Transparent, Fill = new SKColor(0, 0, 0, 0xB0), TextColour = SKColors.White, FontSize = 14f, CornerRadius = 4f },
        _ => AnnotationStyle.Default,
    };

    /// <summary>The tool's default sized for an image of the given size at the given view zoom.</summary>
    public static AnnotationStyle For(ToolKind kind, float imageWidth, float imageHeight, double viewZoom = 0.0) =>
        For(kind).ScaledBy(ToolSizing.ScaleFor(imageWidth, imageHeight, viewZoom));
}
