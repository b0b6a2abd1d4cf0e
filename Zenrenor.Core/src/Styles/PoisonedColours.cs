/*
 * Finds an annotation style whose colours are all left at their default value and gives it back
 * the colours of its tool's defaults. The dictionary overload runs the single-style Heal over each
 * entry and copies the dictionary only when some entry actually changes, so a clean one comes back
 * as the same instance.
 */
using SkiaSharp;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Styles;

public static class PoisonedColours
{
    public static bool IsPoisoned(AnnotationStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        // A missing shadow counts as colourless, and one set colour anywhere is enough to leave
        // the style alone.
        return style.Stroke == default && style.Fill == default
            && style.FillGradientTo == default && style.TextColour == default
            && style.TextBackground == default && style.TextOutline == default
            && (style.Shadow is null || style.Shadow.Colour == default);
    }

    public static AnnotationStyle Heal(ToolKind tool, AnnotationStyle style)
    {
        if (!IsPoisoned(style))
        {
            return style;
        }

        var defaults = ToolDefaults.For(tool);
        // Only the colours are swapped for the tool's defaults, and every other setting is kept. A
        // missing shadow becomes ShadowStyle.None carrying the default shadow colour.
        return style with
        {
            Stroke = defaults.Stroke,
            Fill = defaults.Fill,
            FillGradientTo = defaults.FillGradientTo,
            TextColour = defaults.TextColour,
            TextBackground = defaults.TextBackground,
            TextOutline = defaults.TextOutline,
            Shadow = (style.Shadow ?? ShadowStyle.None) with
            {
                Colour = defaults.Shadow.Colour
            },
        };
    }

    // A document's, which keeps its own style for each tool it's drawn with.
    // The originals are untouched, so a clean one costs nothing to ask about.
    public static IReadOnlyDictionary<string, AnnotationStyle> Heal(
        IReadOnlyDictionary<string, AnnotationStyle>? styles)
    {
        if (styles is null || styles.Count is 0)
        {
            return styles ?? new Dictionary<string, AnnotationStyle>();
        }

        Dictionary<string, AnnotationStyle>? healed = null;
        foreach (var (name, style) in styles)
        {
            // Null styles and names that don't parse as a ToolKind are passed through as they are.
            if (style is not null && Enum.TryParse<ToolKind>(name, ignoreCase: true, out var tool) &&
                Heal(tool, style) is var cured &&
                !ReferenceEquals(cured, style))
            {
                healed ??= new Dictionary<string, AnnotationStyle>(styles);
                healed[name] = cured;
            }
        }

        // This works because the single-style Heal hands back the very same instance when nothing
        // needs healing.
        return healed ?? styles;
    }

    // An ink without a colour is put back to white.
    public static SKColor HealWatermarkInk(SKColor colour) =>
        colour == default ? SKColors.White : colour;
}
