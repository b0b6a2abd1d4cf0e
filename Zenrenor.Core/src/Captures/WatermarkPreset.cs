using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Styles;

namespace Zenrenor.Core.Captures;

/// <summary>
/// The settings that describe a watermark: what it says or shows, where it
/// sits, how it is turned and scaled, and how strongly it is drawn.
/// </summary>
public sealed record WatermarkPreset
{
    public bool Enabled { get; init; }

    public string Text { get; init; } = string.Empty;

    public string? ImagePath { get; init; }

    public CanvasAnchor Anchor { get; init; } = CanvasAnchor.BottomRight;

    /// <summary>
    /// Default distance, in canvas units, between the watermark and the anchored edge.
    /// </summary>
    public float Margin { get; init; } = 24f;

    public float OffsetX { get; init; }

    public float OffsetY { get; init; }

    public float Scale { get; init; } = 1f;

    public float Angle { get; init; }

    /// <summary>
    /// Stored unclamped; ToAnnotation clamps it to 0..1, so 1.4 renders as 1 and -0.2 as 0.
    /// </summary>
    public float Opacity { get; init; } = 0.35f;

    public SKColor Colour { get; init; } = SKColors.White;

    public float FontSize { get; init; } = 48f;

    public bool Bold { get; init; }

    public bool Tiled { get; init; }

    /// <summary>True when the preset is switched on and has text or an image to put down.</summary>
    public bool WouldDraw => Enabled && (!string.IsNullOrWhiteSpace(Text) || !string.IsNullOrWhiteSpace(ImagePath));

    /// <summary>Build the watermark annotation this preset describes for a canvas of the given size.</summary>
    public WatermarkObject ToAnnotation(SKSize canvas) => new()
    {
        Text = Text,
        ImagePath = string.IsNullOrWhiteSpace(ImagePath) ? null : ImagePath,
        Anchor = Anchor,
        Margin = Margin,
        OffsetX = OffsetX,
        OffsetY = OffsetY,
        Scale = Scale,
        Angle = Angle,
        Tiled = Tiled,
        CanvasSize = canvas,
        Style = new AnnotationStyle
        {
            Opacity = Math.Clamp(Opacity, 0f, 1f),
            TextColour = Colour,
            Stroke = Colour,
            FontSize = FontSize,
            Bold = Bold,
        },
    };
}
