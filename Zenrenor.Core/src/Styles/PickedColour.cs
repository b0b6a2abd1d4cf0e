using System.Globalization;
using SkiaSharp;

namespace Zenrenor.Core.Styles;

/// <summary>One colour swatch - used for the recent strip and the saved presets.</summary>
public sealed record PickedColour(string Hex, string? Name = null)
{
    /// <summary>Only the saved presets carry names; the recent strip just shows swatches.</summary>
    public bool IsSaved => !string.IsNullOrWhiteSpace(Name);

    public SKColor ToColour() => Parse(Hex);
    /// <summary>
    /// Drops alpha, so a round trip through hex loses transparency.
    /// </summary>
    public static string ToHex(SKColor colour) => $"#{colour.Red:X2}{colour.Green:X2}{colour.Blue:X2}";
    public static string ToRgb(SKColor colour) => $"rgb({colour.Red}, {colour.Green}, {colour.Blue})";
    public static SKColor Parse(string hex)
    {
        // Strips any number of leading hash signs; anything but exactly six hex digits falls back
        // to opaque black rather than throwing.
        var t = hex.TrimStart('#');
        if (t.Length != 6) return SKColors.Black;
        // Always opaque, since alpha is neither read nor written; three-digit shorthand is not
        // accepted.
        return !int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? SKColors.Black
            : new SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}
