using SkiaSharp;

namespace Zenrenor.Core.Styles;

/// <summary>
/// A drop shadow style.
/// </summary>
public sealed record ShadowStyle
{
    /// <summary>Off by default.</summary>
    public static readonly ShadowStyle None = new();

    /// <summary>The default shadow when it is switched on.</summary>
    public static readonly ShadowStyle Soft = new() { Enabled = true };

    /// <summary>Whether a shadow is drawn at all.</summary>
    public bool Enabled { get; init; }

    /// <summary>Horizontal distance the shadow casts, in pixels. Positive is to the right.</summary>
    public float OffsetX { get; init; } = 2;

    /// <summary>Vertical distance the shadow casts, in pixels. Positive is below.</summary>
    public float OffsetY { get; init; } = 2;

    /// <summary>The blur radius, in pixels. Zero is a hard-edged drop shadow.</summary>
    public float Blur { get; init; } = 4;

    /// <summary>The shadow's colour, including its opacity in the alpha channel.</summary>
    public SKColor Colour { get; init; } = new(0, 0, 0, 0x80);
}
