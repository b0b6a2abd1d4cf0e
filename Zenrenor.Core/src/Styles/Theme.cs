namespace Zenrenor.Core.Styles;

using Zenrenor.Core.Documents;
using Zenrenor.Core.Tools;
using SkiaSharp;

/// <summary>
/// A palette plus a style pre-loaded for every tool.
/// </summary>
public sealed record Theme
{
    /// <summary>
    /// Used as the theme's key. The built-in themes use fixed ids such as "high-contrast", so
    /// changing one breaks any stored reference to it.
    /// </summary>
    public required string Id { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Defaults to empty, so a theme built without FromAccent has no swatches rather than a null
    /// list.
    /// </summary>
    public IReadOnlyList<SKColor> Palette { get; init; } = [];

    /// <summary>
    /// Defaults to an empty map. FromAccent always fills an entry for every ToolKind, but a
    /// hand-built theme may lack some.
    /// </summary>
    public IReadOnlyDictionary<ToolKind, AnnotationStyle> ToolStyles { get; init; }
        = new Dictionary<ToolKind, AnnotationStyle>();

    public bool IsBuiltIn { get; init; }

    /// <summary>
    /// A theme built around <paramref name="accent"/>. Every colour-bearing tool takes it; the
    /// filter tools keep their own defaults.
    /// </summary>
    public static Theme FromAccent(
        string id, string name, SKColor accent, SKColor textOn,
        IReadOnlyList<SKColor> palette,
        bool builtIn = false,
        StepShape markerShape = StepShape.Circle,
        StepNumbering markerNumbering = StepNumbering.Numeric)
    {
        var styles = new Dictionary<ToolKind, AnnotationStyle>();
        // Walks every enum member, so a newly added ToolKind gets the stroke-only accent from the
        // default arm unless it is listed here.
        foreach (ToolKind kind in Enum.GetValues<ToolKind>())
        {
            AnnotationStyle defaults = ToolDefaults.For(kind);
            styles[kind] = kind switch
            {
                // the filter tools' "colour" is a slider, the theme doesn't own it
                ToolKind.Pixelate or ToolKind.Blur or ToolKind.Redact or ToolKind.Spotlight
                    => defaults,

                // highlighter stays translucent; the theme only picks the hue
                ToolKind.Highlight
                    => defaults with { Fill = accent.WithAlpha(102), Stroke = SKColors.Transparent },

                // the theme owns the marker shape and numbering too
                ToolKind.Step
                    => defaults with
                    {
                        Fill = accent,
                        Stroke = textOn,
                        TextColour = textOn,
                        StepShape = markerShape,
                        StepNumbering = markerNumbering
                    },

                // text tools: the text sits on the page not in a shape, so it has to take the accent
                ToolKind.Text or ToolKind.Watermark or ToolKind.CaptureInfo or ToolKind.Paragraph
                    => defaults with { TextColour = accent },

                ToolKind.Callout
                    => defaults with { Fill = accent, Stroke = accent, TextColour = textOn },

                _ => defaults with { Stroke = accent }
            };
        }

        return new Theme
        {
            Id = id,
            Name = name,
            Palette = palette,
            ToolStyles = styles,
            IsBuiltIn = builtIn
        };
    }

    /// <summary>
    /// Order matters: Default returns the first entry.
    /// </summary>
    public static readonly IReadOnlyList<Theme> BuiltIn =
    [
        FromAccent("180d", "Default Theme",
            new SKColor(0xE5, 0x48, 0x4A), SKColors.White,
            [new SKColor(0xE5, 0x48, 0x4A), new SKColor(0x1B, 0x1D, 0x22), new SKColor(0x2E, 0x32, 0x3B),
             new SKColor(0x9A, 0xA2, 0xB1), new SKColor(0xF5, 0xC2, 0x42), new SKColor(0x3F, 0xA9, 0x6B),
             SKColors.White, SKColors.Black],
            builtIn: true),

        FromAccent("high-contrast", "High contrast",
            SKColors.Black, SKColors.White,
            [SKColors.Black, SKColors.White, new SKColor(0xFF, 0xD8, 0x00), new SKColor(0x00, 0x66, 0xCC),
             new SKColor(0xCC, 0x00, 0x00), new SKColor(0x00, 0x88, 0x00)],
            builtIn: true),

        FromAccent("documentation", "Documentation blue",
            new SKColor(0x1F, 0x6F, 0xEB), SKColors.White,
            [new SKColor(0x1F, 0x6F, 0xEB), new SKColor(0x0D, 0x1B, 0x2A), new SKColor(0x41, 0x5A, 0x77),
             new SKColor(0x77, 0x8D, 0xA9), new SKColor(0xE0, 0xE1, 0xDD), SKColors.White],
            builtIn: true,
            markerShape: StepShape.RoundedSquare,
            markerNumbering: StepNumbering.UpperAlpha),

        FromAccent("support-ticket", "Support ticket",
            new SKColor(0xF5, 0x9E, 0x0B), SKColors.Black,
            [new SKColor(0xF5, 0x9E, 0x0B), new SKColor(0xDC, 0x26, 0x26), new SKColor(0x16, 0xA3, 0x4A),
             new SKColor(0x1E, 0x29, 0x3B), SKColors.White, SKColors.Black],
            builtIn: true,
            markerShape: StepShape.Teardrop),
    ];

    public static Theme Default => BuiltIn[0];
}
