// Vector icons for editor and capture tools, drawn from path data on a 24-unit grid.

using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.Design;

/// <summary>
/// Vector tool-icon builder. Drawing tools can inherit the active default
/// <c>AnnotationStyle</c> so the icon previews the next mark without changing
/// document state.
/// </summary>
public static class ToolIcons
{
    /// <summary>Design grid every icon path is authored on.</summary>
    public const double Grid = 24.0;

    /// <summary>Stroke width in grid units; rendered as StrokeWidth × size / 24 device px.</summary>
    public const double StrokeWidth = 1.9;

    /// <summary>
    /// A plain membership test over eleven ToolKind values: the shape, line and freehand tools plus
    /// AreaHighlight and Highlighter. Any other kind, such as Pointer, Text, Crop or Blur, returns
    /// false, so For ignores the supplied style for it. Adding a kind here makes its stroked paths
    /// and its FollowsStroke fills take the style's stroke colour and dash in Build, so its path
    /// data should read well when tinted.
    /// </summary>
    internal static bool ReflectsActiveStyle(ToolKind tool) => tool is
        ToolKind.AreaHighlight or ToolKind.Pen or ToolKind.Rectangle or ToolKind.RoundedRectangle or
        ToolKind.Ellipse or ToolKind.Polygon or ToolKind.Star or ToolKind.Shape or
        ToolKind.Line or ToolKind.Brush or ToolKind.Highlighter;

    // The active style may tint ordinary drawing tools; all other tools keep
    // their canonical icon.
    /// <summary>Builds a vector icon; optional style overrides apply only to style-reflecting drawing tools.</summary>
    public static Control For(ToolKind tool, double size, IBrush brush,
                              AnnotationStyle? activeStyle = null, IBrush? legibleAgainst = null)
    {
        // A null outline tells Build to fall back to the caller's brush for both strokes and
        // FollowsStroke fills.
        IBrush? outline = null;
        // A null dash tells Build to leave StrokeDashArray unset, which gives solid strokes.
        double[]? dash = null;
        // Both tests must pass before any override is computed. The property pattern binds the
        // non-null style, so a tool in the list with no style, or a style with a tool outside the
        // list, both leave outline and dash null.
        if (activeStyle is { } style && ReflectsActiveStyle(tool))
            (outline, dash) = StrokeOverride(style, legibleAgainst);
        // PathsFor returns an empty list for any ToolKind it has no case for. Build then draws its
        // dashed placeholder square instead of throwing, so a new tool kind still gets a visible
        // icon before its path data is written.
        return Build(PathsFor(tool), size, brush, outline, dash);
    }

    /// <summary>Builds a non-annotation UI icon that should not inherit tool style overrides.</summary>
    public static Control For(UiIcon icon, double size, IBrush brush) =>
        Build(PathsFor(icon), size, brush);

    /// <summary>
    /// The outline/stroke signature pair for a drawing tool, given the live
    /// default style. No override is returned when the style has no stroke or
    /// its colour cannot be told apart from the backdrop.
    /// </summary>
    private static (IBrush? Outline, double[]? Dash) StrokeOverride(
        AnnotationStyle style, IBrush? legibleAgainst)
    {
        // Without a stroke, both the colour and the dash are dropped together. A dash is never
        // applied to an icon that is still drawn in the caller's brush.
        if (!style.HasStroke)
            return (null, null);
        // The legibility check runs only when the backdrop is a SolidColorBrush. A null backdrop
        // or any other brush type, such as a gradient, skips the check, and the style's stroke is
        // applied regardless.
        if (legibleAgainst is SolidColorBrush backdrop)
        {
            // The backdrop's Avalonia colour is rebuilt channel by channel as a SkiaSharp SKColor,
            // so that Distinguishable receives it alongside style.Stroke. The SKColor constructor
            // takes red, green, blue, then alpha.
            var backdropColor = new SkiaSharp.SKColor(backdrop.Color.R, backdrop.Color.G, backdrop.Color.B, backdrop.Color.A);
            // When Distinguishable reports false, the whole override is abandoned, not just the
            // colour. The icon then keeps the caller's brush and a solid stroke, rather than
            // drawing in a colour that could merge into the backdrop.
            if (!Zenrenor.App.Editor.QuickStyleTray.Distinguishable(style.Stroke, backdropColor))
                return (null, null);
        }
        // The style's stroke colour is converted back into an Avalonia brush. Color.FromArgb takes
        // alpha first, unlike the SKColor constructor above, so the argument order here differs on
        // purpose. For example, stroke (R 255, G 0, B 0, A 128) becomes FromArgb(128, 255, 0, 0).
        var outline = new SolidColorBrush(Color.FromArgb(
            style.Stroke.Alpha, style.Stroke.Red, style.Stroke.Green, style.Stroke.Blue));
        // Whatever pattern DashPattern yields is passed through unchanged. Build copies it into a
        // fresh AvaloniaList for each stroked path, and treats null as a solid line.
        var dash = Zenrenor.App.Editor.StylePreview.DashPattern(style.Dash);
        // Colour and dash travel together as one tuple, so For can assign both in a single
        // deconstruction, and an early return can clear both at once.
        return (outline, dash);
    }

    /// <summary>
    /// Turns a list of 24-unit path records into one scalable control. Every glyph becomes a Path
    /// on a Canvas fixed at the design grid, and the Canvas is wrapped in a Viewbox sized to the
    /// request. The optional outline and dash come only from the tool overload of For; the UiIcon
    /// overload never passes them, so UI glyphs always render in the caller's brush.
    /// </summary>
    private static Control Build(IReadOnlyList<IconPath> paths, double size, IBrush brush,
                                 IBrush? outline = null, double[]? dash = null)
    {
        // The canvas is pinned to Grid × Grid so that path coordinates map one to one onto it, and
        // the Viewbox scales that square as a whole. At size 32, for instance, the factor is 32/24
        // ≈ 1.33, so StrokeWidth 1.9 shows as about 2.53 px; at size 16 it shows as about 1.27 px.
        var canvas = new Canvas { Width = Grid, Height = Grid };
        // An empty path list still yields a visible icon: a dashed square. Its 20-unit sides plus
        // a 2-unit margin on each side fill the 24-unit canvas exactly (2 + 20 + 2 = 24), so it
        // sits centred. The placeholder always uses the caller's brush, and since an empty list
        // comes only from a ToolKind or UiIcon with no case, it never reflects the style.
        if (paths.Count == 0)
        {
            canvas.Children.Add(new Rectangle
            {
                Width = 20, Height = 20, Margin = new Thickness(2),
                Stroke = brush, StrokeThickness = StrokeWidth,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 2, 2 }
            });
        }
        // Children are added in list order, so later entries paint over earlier ones. A filled
        // head listed after its shaft therefore sits on top of the shaft where the two overlap.
        foreach (var glyph in paths)
        {
            // Each glyph is either filled or stroked, never both. A filled glyph gets no stroke
            // and zero thickness. It takes the outline colour only when FollowsStroke is set and
            // an outline exists; otherwise it uses the caller's brush. A stroked glyph uses
            // outline ?? brush, and is dashed only when a dash exists. So with a red dashed style,
            // the Pen curve is drawn red and dashed and its head is filled solid red, while the
            // Brush tool's base bar, filled but without FollowsStroke, stays in the caller's
            // brush. Geometry.Parse runs on every call.
            canvas.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(glyph.Data),
                Fill = glyph.Filled ? (glyph.FollowsStroke ? outline ?? brush : brush) : null,
                Stroke = glyph.Filled ? null : (outline ?? brush),
                StrokeThickness = glyph.Filled ? 0 : StrokeWidth,
                StrokeDashArray = glyph.Filled || dash is null
                    ? null : new Avalonia.Collections.AvaloniaList<double>(dash),
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            });
        }

        // The 24-unit design space is author-only: scale the whole glyph to the
        // requested square rather than letting each icon reinterpret local px.
        var icon = new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = canvas };
        // The Viewbox is not returned directly; it goes through EditorAccessibility.Decorative,
        // and that call's result is what both overloads of For hand back to callers.
        return Editor.EditorAccessibility.Decorative(icon);
    }

    /// <summary>Path data per tool, each on the 24-unit grid.</summary>
    public static IReadOnlyList<IconPath> PathsFor(ToolKind tool) => tool switch
    {
        // Cursor — filled pointer.
        ToolKind.Pointer => [new("M 6.5 3 L 6.5 19.5 L 10.4 15.6 L 13 21 L 15.6 19.8 L 13 14.6 L 18.5 14.6 Z", true)],
        // Area highlight — straight stroke with a filled head.
        ToolKind.AreaHighlight => [
            new("M 5 19 L 16.5 7.5", false),
            new("M 20.5 3.5 L 12.8 5.8 L 18.2 11.2 Z", true, FollowsStroke: true)
        ],
        // Marker pen.
        ToolKind.Pen => [new("M 3.5 20 C 5.5 10 11.5 5.5 18 5.5", false),
                new("M 21 5.5 L 15 2.5 L 15 8.5 Z", true, FollowsStroke: true)],
        // Measurement.
        ToolKind.Measurement => [
            new("M 5 5 H 19 M 12 5 V 17", false),
            new("M 7 20 H 17", false)
        ],
        // Count stamp.
        ToolKind.CountStamp => [new("M 15 4 V 20 M 19 4 V 20 M 20 4 H 10 C 3 4 3 12 10 12 H 15", false)],
        // Callout — speech bubble with a tail.
        ToolKind.Callout => [new("M 5.5 3.5 H 18.5 A 3 3 0 0 1 21.5 6.5 V 13 A 3 3 0 0 1 18.5 16 H 10.5 L 5.5 21.5 V 16 A 3 3 0 0 1 2.5 13 V 6.5 A 3 3 0 0 1 5.5 3.5 Z", false)],
        // Rectangle.
        ToolKind.Rectangle => [new("M 3 6 H 21 V 18 H 3 Z", false)],
        // Rounded rectangle.
        ToolKind.RoundedRectangle => [new("M 7 6 H 17 A 4 4 0 0 1 21 10 V 14 A 4 4 0 0 1 17 18 H 7 A 4 4 0 0 1 3 14 V 10 A 4 4 0 0 1 7 6 Z", false)],
        // Ellipse / circle.
        ToolKind.Ellipse => [new("M 3.5 12 A 8.5 8.5 0 0 1 20.5 12 A 8.5 8.5 0 0 1 3.5 12 Z", false)],
        // Polygon.
        ToolKind.Polygon => [new("M 12 3.5 L 21 19.5 H 3 Z", false)],
        // Star.
        ToolKind.Star => [new("M 12 3.5 L 20.56 9.72 L 17.29 19.78 H 6.71 L 3.44 9.72 Z", false)],
        // Geometric star.
        ToolKind.Shape => [new("M 12 3.5 L 14.35 9.26 L 20.56 9.72 L 15.8 13.74 L 17.29 19.78 L 12 16.5 L 6.71 19.78 L 8.2 13.74 L 3.44 9.72 L 9.65 9.26 Z", false)],
        // Line.
        ToolKind.Line => [new("M 5.5 18.5 L 18.5 5.5", false),
                new("M 2.9 20 A 1.7 1.7 0 0 1 6.3 20 A 1.7 1.7 0 0 1 2.9 20 Z", true, FollowsStroke: true),
                new("M 17.7 4 A 1.7 1.7 0 0 1 21.1 4 A 1.7 1.7 0 0 1 17.7 4 Z", true, FollowsStroke: true)],
        // Brush.
        ToolKind.Brush => [new("M 6.5 14.5 L 15.5 3.5 L 20 7 L 11 18 H 6.5 Z", false),
                new("M 3 20 H 21 V 22.5 H 3 Z", true)],
        // Balloon.
        ToolKind.Balloon => [new("M 12 2.5 C 12 2.5 4.5 11 4.5 15.5 A 7.5 7.5 0 0 0 19.5 15.5 C 19.5 11 12 2.5 12 2.5 Z", false)],
        // Pixelate.
        ToolKind.Pixelate => [new("M 4 4 H 8.8 V 8.8 H 4 Z M 14.7 4 H 19.5 V 8.8 H 14.7 Z M 9.35 9.35 H 14.15 V 14.15 H 9.35 Z M 4 14.7 H 8.8 V 19.5 H 4 Z M 14.7 14.7 H 19.5 V 19.5 H 14.7 Z", true),
                new("M 9.35 4 H 14.15 V 8.8 H 9.35 Z M 4 9.35 H 8.8 V 14.15 H 4 Z M 14.7 9.35 H 19.5 V 14.15 H 14.7 Z M 9.35 14.7 H 14.15 V 19.5 H 9.35 Z", false)],
        // Text.
        ToolKind.Text => [new("M 3 6.5 H 12 M 3 10.5 H 9", false),
                new("M 3 14.5 H 21 V 19.5 H 3 Z", true)],
        // Magnify / zoom lens.
        ToolKind.Magnify => [
            new("M 4 10.5 A 6.5 6.5 0 0 1 17 10.5 A 6.5 6.5 0 0 1 4 10.5 Z", false),
            new("M 15.3 15.3 L 21 21", false),
            new("M 10.5 7.5 V 13.5 M 7.5 10.5 H 13.5", false)
        ],
        // Spotlight.
        ToolKind.Spotlight => [
            new("M 3.5 12 A 8.5 8.5 0 0 1 20.5 12 A 8.5 8.5 0 0 1 3.5 12 Z", false),
            new("M 10 9.4 L 12.3 7.8 V 16.4", false),
            new("M 9.8 16.4 H 14.6", false)
        ],
        // Sticker.
        ToolKind.Sticker => [
            new("M 9 3.5 H 15 V 8 L 17.5 12.5 H 6.5 L 9 8 Z", false),
            new("M 4 14 H 20 V 17 H 4 Z", false),
            new("M 5.5 20.5 H 18.5", false)
        ],
        // Highlighter — marker tip above a mark line.
        ToolKind.Highlighter => [
            new("M 5 19 L 7 12.8 L 16 3.8 L 20.2 8 L 11.2 17 Z", false),
            new("M 7 12.8 L 11.2 17", false),
            new("M 2.5 21.5 C 5 22 6.5 20.5 9 21", false)
        ],
        // Cutout — framed region with a circle.
        ToolKind.Cutout => [
            new("M 3 4 H 21 V 20 H 3 Z", false),
            new("M 7 12 A 5 5 0 0 1 17 12 A 5 5 0 0 1 7 12 Z", false)
        ],
        // Object remove.
        ToolKind.ObjectRemove => [
            new("M 2 12 H 5 M 8 12 H 11", false),
            new("M 12 4.5 L 19 15.5 M 19 4.5 L 12 15.5", false),
            new("M 8.8 19.2 A 2.2 2.2 0 0 1 13.2 19.2 A 2.2 2.2 0 0 1 8.8 19.2 Z", false),
            new("M 17.8 19.2 A 2.2 2.2 0 0 1 22.2 19.2 A 2.2 2.2 0 0 1 17.8 19.2 Z", false)
        ],
        // Inpaint.
        ToolKind.Inpaint => [
            new("M 3 5 H 21 V 19 H 3 Z", false),
            new("M 6 19 L 18 5", false),
            new("M 11.5 19 L 21 8", false)
        ],
        // Preview.
        ToolKind.Preview => [
            new("M 6 9 A 6 6 0 0 1 18 9 A 6 6 0 0 1 6 9 Z", false),
            new("M 12 8.6 V 12.4", false),
            new("M 12 5.7 V 6.1", false),
            new("M 4 19 H 20", false)
        ],
        // Crop.
        ToolKind.Crop => [new("M 7 2 V 17 H 22", false), new("M 2 7 H 17 V 22", false)],
        // Level.
        ToolKind.Level => [
            new("M 4.5 11.5 L 11 5 L 19 13 L 12.5 19.5 A 2.2 2.2 0 0 1 9.4 19.5 L 4.5 14.6 A 2.2 2.2 0 0 1 4.5 11.5 Z", false),
            new("M 8.6 7.4 L 7 3.4", false),
            new("M 21.4 15 C 22.9 17.1 22.6 19.4 21 19.9 C 19.4 19.4 19.1 17.1 20.6 15 Z", true)
        ],
        // Blur brush.
        ToolKind.Blur => [
            new("M 14.8 4.2 A 2.6 2.6 0 0 1 19.8 9.2 L 11.6 17.4 L 8 18.6 L 6.6 15 Z", false),
            new("M 13.2 7.4 L 16.6 10.8", false),
            new("M 4.2 21.2 A 1.5 1.5 0 0 1 7.2 21.2 A 1.5 1.5 0 0 1 4.2 21.2 Z", true)
        ],
        // Move — four-way arrows.
        ToolKind.Move => [
            new("M 12 3 V 21 M 3 12 H 21", false),
            new("M 9 6 L 12 3 L 15 6 M 9 18 L 12 21 L 15 18", false),
            new("M 6 9 L 3 12 L 6 15 M 18 9 L 21 12 L 18 15", false)
        ],
        // Text list — lines with a marker dot.
        ToolKind.TextList => [
            new("M 4 6 H 13", false),
            new("M 4 12 H 20", false),
            new("M 4 18 H 11", false),
            new("M 16.2 6 A 1.8 1.8 0 0 1 19.8 6 A 1.8 1.8 0 0 1 16.2 6 Z", true)
        ],
        // Click — pointer with ripple arcs.
        ToolKind.Click => [
            new("M 5 2.5 L 5 16.5 L 8.4 13.2 L 10.6 17.8 L 12.8 16.8 L 10.6 12.3 L 15.3 12.3 Z", false),
            new("M 17 5 A 4 4 0 0 1 20 8", false),
            new("M 18.5 1.8 A 7.5 7.5 0 0 1 22.2 5.5", false)
        ],
        // Select — region corners.
        ToolKind.Select => [
            new("M 4 9 V 4 H 9", false),
            new("M 15 4 H 20 V 9", false),
            new("M 20 15 V 20 H 15", false),
            new("M 9 20 H 4 V 15", false)
        ],
        // Heal — broken ring.
        ToolKind.Heal => [
            new("M 12 4 A 8 8 0 0 1 19.88 10.61", false),
            new("M 20 12 A 8 8 0 0 1 13.39 19.88", false),
            new("M 12 20 A 8 8 0 0 1 4.12 13.39", false),
            new("M 4 12 A 8 8 0 0 1 10.61 4.12", false)
        ],
        // Comment — padded rounded speech bubble.
        ToolKind.Comment => [new("M 12 3.5 C 17.5 3.5 21 6.5 21 10 C 21 13.5 17.5 16.5 12 16.5 C 6.5 16.5 3 13.5 3 10 C 3 6.5 6.5 3.5 12 3.5 Z", false),
                new("M 8 16 C 7 17.6 7.5 19.8 9 20.5", false)],
        // Redact — magic wand with sparkles.
        ToolKind.Redact => [new("M 5 20 L 16.5 8.5", false), new("M 14.5 6.5 L 18.5 10.5", false),
                new("M 4 3 V 7 M 2 5 H 6", false),
                new("M 18.5 16 V 19.5 M 16.75 17.75 H 20.25", false)],
        // Buffer — two overlapping frames.
        ToolKind.Buffer => [new("M 4 4 H 14 V 14 H 4 Z", false), new("M 10 10 H 20 V 20 H 10 Z", false)],
        _ => System.Array.Empty<IconPath>()
    };

    /// <summary>Path data per non-annotation UI glyph, on the 24-unit grid.</summary>
    public static IReadOnlyList<IconPath> PathsFor(UiIcon icon) => icon switch
    {
        // Capture / target reticle.
        UiIcon.Capture => [new("M 3 8 V 3 H 8", false), new("M 16 3 H 21 V 8", false),
                new("M 21 16 V 21 H 16", false), new("M 8 21 H 3 V 16", false),
                new("M 12 8 V 16 M 8 12 H 16", false)],
        // Record (ring + dot).
        UiIcon.Record => [new("M 3.5 12 A 8.5 8.5 0 0 1 20.5 12 A 8.5 8.5 0 0 1 3.5 12 Z", false),
                new("M 8 12 A 4 4 0 0 1 16 12 A 4 4 0 0 1 8 12 Z", true)],
        // Clipboard.
        UiIcon.Clipboard => [new("M 6 5 H 18 V 21 H 6 Z", false), new("M 9 3 H 15 V 6.5 H 9 Z", false)],
        // Folder.
        UiIcon.Folder => [new("M 3 6 H 9.5 L 11.5 9 H 21 V 19 H 3 Z", false)],
        // Two stacked modules.
        UiIcon.Both => [new("M 3 4 H 11 V 14 H 3 Z", false), new("M 11 11 H 15 L 16.5 13 H 21 V 20 H 11 Z", false),
                new("M 5.5 17.5 H 8.5", false)],
        // Window capture.
        UiIcon.Window => [new("M 3 5 H 21 V 19 H 3 Z", false), new("M 3 9 H 21", false), new("M 5.5 7 H 6.5 M 8.5 7 H 9.5", false)],
        // Screen capture.
        UiIcon.Screen => [new("M 3 5 H 21 V 16 H 3 Z", false), new("M 12 16 V 20 M 8.5 20 H 15.5", false)],
        // Anything drag — crosshair with a plus badge.
        UiIcon.Anything => [
            new("M 12 2.5 V 21.5 M 2.5 12 H 21.5", false),
            new("M 7 12 A 5 5 0 0 1 17 12 A 5 5 0 0 1 7 12 Z", false),
            new("M 18.5 3 V 6.5 M 16.75 4.75 H 20.25", false)],
        // Scrolling region — a page with a downward arrow.
        UiIcon.Scrolling => [new("M 6 3 H 18 V 21 H 6 Z", false), new("M 12 7 V 17 M 9 14 L 12 17 L 15 14", false)],
        // Settings — gear.
        UiIcon.Settings => [new("M 5.5 12 A 6.5 6.5 0 0 1 18.5 12 A 6.5 6.5 0 0 1 5.5 12 Z", false),
                new("M 9.6 12 A 2.4 2.4 0 0 1 14.4 12 A 2.4 2.4 0 0 1 9.6 12 Z", false),
                new("M 12 5.5 V 2.5 M 16.6 7.4 L 18.7 5.3 M 18.5 12 H 21.5 M 16.6 16.6 L 18.7 18.7 M 12 18.5 V 21.5 M 7.4 16.6 L 5.3 18.7 M 5.5 12 H 2.5 M 7.4 7.4 L 5.3 5.3", false)],
        // Library — stacked layers.
        UiIcon.Library => [new("M 8 3 H 21 V 14", false), new("M 5.5 6 H 18.5 V 17", false),
                new("M 3 9 H 16 V 21 H 3 Z", false)],
        // Editor — document with an edit pencil.
        UiIcon.Editor => [new("M 3 4 H 12 M 3 4 V 20 H 19 V 15", false),
                new("M 11.5 15.5 L 19.5 7.5 L 22 10 L 14 18 L 10.5 19 Z", false)],
        // Tag with a punched hole.
        UiIcon.Tag => [
            new("M 3 11 L 11 3 H 20 V 12 L 12 20 Z", false),
            new("M 14.9 7 A 1.6 1.6 0 0 1 18.1 7 A 1.6 1.6 0 0 1 14.9 7 Z", false)
        ],
        // Effects — a lit sphere against its soft shadow.
        UiIcon.Effects => [
            new("M 9 12 A 6.5 6.5 0 0 1 22 12 A 6.5 6.5 0 0 1 9 12 Z", true),
            new("M 2 12 A 6.5 6.5 0 0 1 15 12 A 6.5 6.5 0 0 1 2 12 Z", false)
        ],
        // Properties — a row of sliders with thumb knobs.
        UiIcon.Properties => [
            new("M 3 6 H 21 M 3 12 H 21 M 3 18 H 21", false),
            new("M 5.6 6 A 2.4 2.4 0 0 1 10.4 6 A 2.4 2.4 0 0 1 5.6 6 Z", true),
            new("M 12.6 12 A 2.4 2.4 0 0 1 17.4 12 A 2.4 2.4 0 0 1 12.6 12 Z", true),
            new("M 8.6 18 A 2.4 2.4 0 0 1 13.4 18 A 2.4 2.4 0 0 1 8.6 18 Z", true)
        ],
        UiIcon.ZoomIn => [
            new("M 4 10.5 A 6.5 6.5 0 0 1 17 10.5 A 6.5 6.5 0 0 1 4 10.5 Z", false),
            new("M 15.3 15.3 L 21 21", false),
            new("M 10.5 7.5 V 13.5 M 7.5 10.5 H 13.5", false)
        ],
        UiIcon.ZoomOut => [
            new("M 4 10.5 A 6.5 6.5 0 0 1 17 10.5 A 6.5 6.5 0 0 1 4 10.5 Z", false),
            new("M 15.3 15.3 L 21 21", false),
            new("M 7.5 10.5 H 13.5", false)
        ],
        // Undo arrow.
        UiIcon.Undo => [new("M 8 7 H 15 A 6 6 0 0 1 15 19 H 9", false),
                new("M 11.5 3.5 L 7 7 L 11.5 10.5", false)],
        // Redo arrow.
        UiIcon.Redo => [new("M 16 7 H 9 A 6 6 0 0 0 9 19 H 15", false),
                new("M 12.5 3.5 L 17 7 L 12.5 10.5", false)],
        UiIcon.Copy => [new("M 8 3 H 21 V 16", false), new("M 3 8 H 16 V 21 H 3 Z", false)],
        // Save — arrow down into a tray.
        UiIcon.Save => [new("M 12 3 V 14 M 8 10 L 12 14 L 16 10", false),
                new("M 4 17 V 20.5 H 20 V 17", false)],
        UiIcon.Project => [new("M 7 3 H 15 L 20 8 V 21 H 7 Z", false),
                new("M 15 3 V 8 H 20", false), new("M 4 6 V 19", false)],
        UiIcon.More => [new("M 3.1 12 A 1.9 1.9 0 0 1 6.9 12 A 1.9 1.9 0 0 1 3.1 12 Z M 10.1 12 A 1.9 1.9 0 0 1 13.9 12 A 1.9 1.9 0 0 1 10.1 12 Z M 17.1 12 A 1.9 1.9 0 0 1 20.9 12 A 1.9 1.9 0 0 1 17.1 12 Z", true)],
        UiIcon.Star => [new("M 12 3.5 L 14.35 9.26 L 20.56 9.72 L 15.8 13.74 L 17.29 19.78 L 12 16.5 L 6.71 19.78 L 8.2 13.74 L 3.44 9.72 L 9.65 9.26 Z", false)],
        UiIcon.ChevronDown => [new("M 5 9 L 12 16 L 19 9", false)],
        UiIcon.ChevronUp => [new("M 5 15 L 12 8 L 19 15", false)],
        UiIcon.Search => [new("M 4 10.5 A 6.5 6.5 0 0 1 17 10.5 A 6.5 6.5 0 0 1 4 10.5 Z", false),
                new("M 15.3 15.3 L 21 21", false)],
        UiIcon.GridView => [new("M 3 3 H 10.5 V 10.5 H 3 Z M 13.5 3 H 21 V 10.5 H 13.5 Z M 3 13.5 H 10.5 V 21 H 3 Z M 13.5 13.5 H 21 V 21 H 13.5 Z", false)],
        UiIcon.ListView => [new("M 8 6 H 21 M 8 12 H 21 M 8 18 H 21", false),
                new("M 2.4 6 A 1.6 1.6 0 0 1 5.6 6 A 1.6 1.6 0 0 1 2.4 6 Z M 2.4 12 A 1.6 1.6 0 0 1 5.6 12 A 1.6 1.6 0 0 1 2.4 12 Z M 2.4 18 A 1.6 1.6 0 0 1 5.6 18 A 1.6 1.6 0 0 1 2.4 18 Z", true)],
        UiIcon.Trash => [new("M 3 6 H 21", false), new("M 9 6 V 3.5 H 15 V 6", false),
                new("M 5.5 6 L 6.5 21 H 17.5 L 18.5 6", false),
                new("M 10 10 V 17 M 14 10 V 17", false)],
        UiIcon.Share => [new("M 8.4 10.9 L 15.6 6.6 M 8.4 13.1 L 15.6 17.4", false),
                new("M 3.4 12 A 2.6 2.6 0 0 1 8.6 12 A 2.6 2.6 0 0 1 3.4 12 Z M 15.4 5.5 A 2.6 2.6 0 0 1 20.6 5.5 A 2.6 2.6 0 0 1 15.4 5.5 Z M 15.4 18.5 A 2.6 2.6 0 0 1 20.6 18.5 A 2.6 2.6 0 0 1 15.4 18.5 Z", true)],
        UiIcon.Image => [new("M 3 5 H 21 V 19 H 3 Z", false),
                new("M 5 17 L 10 10 L 14 15 L 16.5 12.5 L 20 17", false),
                new("M 14.7 8.5 A 1.8 1.8 0 0 1 18.3 8.5 A 1.8 1.8 0 0 1 14.7 8.5 Z", true)],
        UiIcon.Favourite => [new("M 12 3.5 L 14.35 9.26 L 20.56 9.72 L 15.8 13.74 L 17.29 19.78 L 12 16.5 L 6.71 19.78 L 8.2 13.74 L 3.44 9.72 L 9.65 9.26 Z", true)],
        // Timelapse — a stopwatch with its hand.
        UiIcon.Timelapse => [
            new("M 12 8.4 A 7.1 7.1 0 0 1 12 22.6 A 7.1 7.1 0 0 1 12 8.4 Z", false),
            new("M 9.6 3.2 H 14.4", false),
            new("M 12 3.2 V 6.4", false),
            new("M 18.4 7.2 L 20.2 5.4", false),
            new("M 12 12 V 15.5 L 14.6 17.1", false)
        ],
        // Email — envelope with its folding flap.
        UiIcon.Email => [
            new("M 3 5.5 H 21 V 18.5 H 3 Z", false),
            new("M 3.5 6 L 12 13 L 20.5 6", false)
        ],
        UiIcon.GetText => [new("M 5 3 H 15 L 19 7 V 21 H 5 Z", false),
                new("M 15 3 V 7 H 19", false),
                new("M 8 11 H 16 M 8 14.5 H 16 M 8 18 H 13", false)],
        UiIcon.QuickAnnotate => [new("M 3 4 H 8 M 12 4 H 16 M 20 4 V 8 M 20 12 V 15 M 3 8 V 12 M 3 16 V 20 H 7 M 11 20 H 14", false),
                new("M 10.5 16.5 L 18.5 8.5 L 21 11 L 13 19 L 9.5 20 Z", false)],
        _ => System.Array.Empty<IconPath>()
    };
}
