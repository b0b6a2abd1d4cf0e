using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Zenrenor.App.Design;
using Zenrenor.App.QuickAnnotate;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;
using SkiaSharp;
using Tk = Zenrenor.App.Design.Tokens;
using CoreShape = Zenrenor.Core.Documents.ShapeKind;
using Path = Avalonia.Controls.Shapes.Path;

namespace Zenrenor.App.Editor;

/// <summary>The chiefly graphical stand-in for a <see cref="ToolButton"/>'s glyph, drawn with the
/// bar's own current <see cref="AnnotationStyle"/>, so the swatch reads as a fragment of what the
/// tool makes rather than a generic icon.</summary>
/// <remarks>
/// Arrows, steps and cursors are the real objects rendered through
/// <see cref="AnnotationObject.Render(SKCanvas)"/>; the other tools get small dedicated drawings
/// in the style's colours. Tools without a preview fall back to their plain icon.
/// </remarks>
internal static class StylePreview
{
    /// <summary>The base box the rendered previews draw in (and that <see cref="ToolButton"/> then
    /// scales).</summary>
    public const double BaseWidth = 52;
    public const double BaseHeight = 42;

    /// <summary>The floor any translucent part of a swatch is lifted to, so it stays visible
    /// against the panel it sits on.</summary>
    private const double MinimumVisible = 0.15;

    /// <summary>Builds the preview control for <paramref name="tool"/>, drawn with <paramref name="s"/>'s
    /// own colours and sizes. Every call builds a fresh subtree.</summary>
    /// <remarks>Takes <paramref name="palette"/> for the pieces drawn in chrome colours (the
    /// highlighter's text rows, chip borders, the plain icons).</remarks>
    public static Control Build(
        ToolKind tool, AnnotationStyle s,
        EditorAccessibility.Palette palette, double scale = 1)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(palette);

        // Order matters: drag lines are tested before any tool-family check, and the textual and
        // shape-like sets are tried last.
        if (tool.IsDragLine())
            return BuildLine(tool, s, scale);
        if (tool == ToolKind.Pen)
            return BuildPen(s, scale);
        if (tool == ToolKind.Step)
            return BuildStep(s, scale);
        if (tool == ToolKind.Magnify)
            return BuildMagnify(s, scale);
        if (tool == ToolKind.Cursor)
            return BuildCursor(s, scale);
        if (QuickStyleTray.IsObscuring(tool))
            return BuildObscuring(tool, s, palette, scale);
        if (tool == ToolKind.Highlight)
            return BuildHighlight(s, palette, scale);
        if (tool == ToolKind.Simplify)
            return BuildSimplify(s, scale);
        if (tool == ToolKind.FillRegion)
            return BuildFill(s, scale);
        if (IsTextual(tool))
            return BuildTextual(tool, s, palette, scale);
        if (QuickStyleTray.IsShapeLike(tool))
            return BuildShape(tool, s, scale);

        // Tools with no dedicated drawing fall back to their plain icon at 22 px, scaled, in the
        // field text colour.
        return ToolIcons.For(tool, 22 * scale, palette.FieldText);
    }

    /// <summary>True for the tools whose swatch is Avalonia <see cref="TextBlock"/> letters rather
    /// than shapes.</summary>
    internal static bool IsTextual(ToolKind tool) => tool is
        ToolKind.Text or ToolKind.Callout or ToolKind.Counter or ToolKind.Placeholder or ToolKind.Token or ToolKind.Emoji;

    // -- the drag lines --

    /// <summary>The two-point lines as a hand-drawn diagonal in the style's stroke; the arrows go
    /// through <see cref="BuildArrow"/>.</summary>
    private static Control BuildLine(ToolKind tool, AnnotationStyle s, double k)
    {
        if (tool is ToolKind.Arrow or ToolKind.CurvedArrow)
            return BuildArrow(tool, s, k);

        IBrush brush = ToBrush(s.Stroke);

        double thick = Math.Clamp(s.StrokeWidth / 2, 2, 6) * k;
        Line glyph = new()
        {
            StartPoint = new Avalonia.Point(8 * k, 30 * k),  // bottom-left
            EndPoint = new Avalonia.Point(BaseHeight * k, 11 * k),
            Stroke = brush, StrokeThickness = thick, StrokeLineCap = PenLineCap.Round
        };
        Line line = EditorAccessibility.Decorative(glyph);
        double[]? dash = DashPattern(s.Dash);
        if (dash is not null) line.StrokeDashArray = [.. dash];

        return WithStyleOpacity(line, s);
    }

    /// <summary>An arrow: the real <see cref="ArrowObject"/> rendered at twice the swatch's size
    /// and shown in the 52×42 box; the curved arrow gets its default control point. The stroke width
    /// is kept within a glyph's range and the opacity is lifted to the visible floor.</summary>
    private static Control BuildArrow(ToolKind tool, AnnotationStyle style, double scale)
    {
        ArrowObject arrow = new()
        {
            Start = new SKPoint(16, 60), End = new SKPoint(84, 22),
            Curved = tool == ToolKind.CurvedArrow,
            Style = style with
            {
                StrokeWidth = Math.Clamp(style.StrokeWidth / 2f, 2f, 6f) * 2f,
                Opacity = Math.Max(style.Opacity, 0.15f)
            }
        };
        // Set after the initializer because the control point is derived from Start and End, which
        // must already hold their final values.
        arrow.Control = ArrowObject.DefaultControl(arrow.Start, arrow.End);
        // The arrow is drawn in a 104×84 bitmap, twice the 52×42 box, and Uniform stretch halves
        // it back; that is why the stroke width is doubled after clamping, e.g. StrokeWidth 8
        // gives 4, drawn at 8, shown at 4.
        return Rendered(arrow, 104, 84, BaseWidth * scale, BaseHeight * scale);
    }

    // -- pen, step, magnify, cursor --

    private static Control BuildPen(AnnotationStyle s, double k)
    {
        Path path = new()
        {
            Data = Geometry.Parse(Scaled("M 8,32 C 16,10 26,40 34,18 C 38,8 42,10 46,12", k)),
            Stroke = ToBrush(s.Stroke),
            StrokeThickness = Math.Clamp(s.StrokeWidth / 2, 1.5, 7) * k,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        var sketch = EditorAccessibility.Decorative(path);
        double[]? dash = DashPattern(s.Dash);
        if (dash is not null) sketch.StrokeDashArray = [.. dash];
        return WithStyleOpacity(sketch, s);
    }

    /// <summary>The step's chip, placed through <see cref="StepObject.FitInSquare"/> so chips wider
    /// than they are tall still fit the 64 px square it is rendered into.</summary>
    private static Control BuildStep(AnnotationStyle s, double k)
    {
        (SKPoint centre, float diameter) = StepObject.FitInSquare(s.StepShape, 64f, 6f, s.StrokeWidth);

        return Rendered(new StepObject
        {
            Shape = s.StepShape,
            Label = PropertiesPanel.FirstLabelFor(s.StepNumbering),
            Centre = centre, Diameter = diameter,
            Style = s
        }, 64, 64, 30 * k, 30 * k);
    }

    /// <summary>The magnifier: the background bands, a round lens showing two of them, and the
    /// ring in the style's stroke (see <see cref="MagnifyRing"/>).</summary>
    private static Control BuildMagnify(AnnotationStyle s, double k)
    {
        // The panel carries the bands; its child is the clipped lens.
        Panel panel = new()
        {
            Width = 40 * k,
            Height = 28 * k,
            ClipToBounds = true
        };
        foreach (Control band in Bands(k))
            panel.Children.Add(band);

        double diameter = 22 * k;
        Panel lens = new()
        {
            Width = diameter,
            Height = diameter,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Clip = new EllipseGeometry(new Avalonia.Rect(0, 0, diameter, diameter))
        };
        // The lens shows only the first two band colours, each half the lens tall, as a magnified
        // view of the bands behind it.
        Color[] content = [Tk.PreviewContentBands[0], Tk.PreviewContentBands[1]];
        for (int i = 0; i < content.Length; i++)
        {
            lens.Children.Add(EditorAccessibility.Decorative(new Rectangle
            {
                Width = diameter,
                Height = diameter / 2,
                Fill = new SolidColorBrush(content[i]),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(0, i * diameter / 2, 0, 0)
            }));
        }
        panel.Children.Add(lens);

        Avalonia.Controls.Shapes.Ellipse ring = new()
        {
            Width = diameter,
            Height = diameter,
            Fill = Brushes.Transparent,
            Stroke = s.HasStroke ? ToBrush(s.Stroke) : null,
            StrokeThickness = MagnifyRing(s) * k,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var arc = EditorAccessibility.Decorative(ring);
        double[]? dash = DashPattern(s.Dash);
        if (dash is not null) arc.StrokeDashArray = [.. dash];
        panel.Children.Add(arc);
        return WithStyleOpacity(panel, s);
    }

    /// <summary>The width the swatch draws a Magnify lens's ring at: half the stroke width,
    /// clamped to 1–6.</summary>
    internal static double MagnifyRing(AnnotationStyle s) =>
        Math.Clamp(s.StrokeWidth / 2, 1, 6);

    /// <summary>The cursor's own swatch: the real <see cref="CursorObject"/> in the style's shape,
    /// sized through <see cref="CursorSwatchScale"/>.</summary>
    private static Control BuildCursor(AnnotationStyle s, double k) =>
        Rendered(new CursorObject
        {
            HotSpot = new SKPoint(15.36f, 5.12f),
            Shape = s.CursorShape,
            Size = (float)(58.88 * CursorSwatchScale(s)),
            Style = s
        }, 64, 64, 30 * k, 30 * k);

    /// <summary>The cursor size relative to 22 px, clamped to a glyph's 0.6–1.4 band.</summary>
    internal static double CursorSwatchScale(AnnotationStyle s) =>
        Math.Clamp(s.CursorSize / 22d, 0.6, 1.4);

    /// <summary>The cursor's outline width: 0.4 of the stroke width, at least 1.</summary>
    internal static double CursorOutline(AnnotationStyle s) => Math.Max(1, s.StrokeWidth * 0.4);

    // -- the obscuring tools --

    private static Control BuildObscuring(
        ToolKind tool, AnnotationStyle s, EditorAccessibility.Palette palette, double k)
    {
        Panel panel = new()
        {
            Width = 40 * k,
            Height = 28 * k,
            ClipToBounds = true
        };
        foreach (Control band in Bands(k))
            panel.Children.Add(band);

        Color[] bands = BandColours;
        double corner = Math.Clamp(s.CornerRadius / 3, 0, 8) * k;
        double opacity = Math.Clamp(s.Opacity, MinimumVisible, 1);
        // The fill is used if present, else the stroke, else a band colour, so the patch is never
        // without a brush.
        IBrush fill = s.HasFill ? ToBrush(s.Fill)
            : s.HasStroke ? ToBrush(s.Stroke) : new SolidColorBrush(bands[1]);

        switch (tool)
        {
            case ToolKind.Redact:
                // A solid box, fully opaque.
                panel.Children.Add(Patch(fill, 1, corner));
                break;

            case ToolKind.Pixelate:
            {
                // Block size follows the stroke width, within 2.5–8 px; columns and rows are at
                // least 1, and each cell is 1 px smaller than its step so a gap shows. At k = 1
                // and StrokeWidth 24 the block is 4: 7 columns by 4 rows.
                double block = Math.Clamp(s.StrokeWidth / 6, 2.5, 8) * k;
                int columns = Math.Max(1, (int)(30 * k / block));
                int rows = Math.Max(1, (int)(16 * k / block));
                for (int x = 0; x < columns; x++)
                    for (int y = 0; y < rows; y++)
                    {
                        panel.Children.Add(EditorAccessibility.Decorative(new Rectangle
                        {
                            Width = block - 1 * k, Height = block - 1 * k,
                            Fill = new SolidColorBrush(bands[(x + y) % bands.Length]),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Avalonia.Thickness(5 * k + x * block, 6 * k + y * block, 0, 0)
                        }));
                    }
                panel.Children.Add(Outline(s, corner, k));
                break;
            }

            case ToolKind.Spotlight:
                // A dim wash over the whole box with a round, neutral cut-out in the middle.
                panel.Children.Add(EditorAccessibility.Decorative(new Rectangle
                {
                    Width = 40 * k, Height = 28 * k,
                    Fill = new SolidColorBrush(Tk.PreviewDimWash),
                    Opacity = opacity
                }));
                panel.Children.Add(EditorAccessibility.Decorative(new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 18 * k, Height = 18 * k,
                    Fill = new SolidColorBrush(bands[1]),
                    Stroke = s.HasStroke ? ToBrush(s.Stroke) : null, StrokeThickness = Math.Clamp(s.StrokeWidth / 2, 1, 3) * k,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }));
                break;

            case ToolKind.CutOut:
            {
                // A full-height strip in the fill (or the panel colour), with stroke bars on
                // either side when the style has a stroke.
                panel.Children.Add(EditorAccessibility.Decorative(new Rectangle
                {
                    Width = 8 * k, Height = 28 * k,
                    RadiusX = corner, RadiusY = corner,
                    Fill = s.HasFill ? ToBrush(s.Fill) : palette.Panel,
                    Opacity = opacity,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top
                }));
                if (s.HasStroke)
                {
                    double barWidth = Math.Clamp(s.StrokeWidth / 2.5, 1, 3) * k;
                    IBrush barBrush = ToBrush(s.Stroke);
                    // The bars sit 4 px either side of centre, at the strip's edges, since the
                    // strip is 8 px wide.
                    foreach (double barX in (ReadOnlySpan<double>)[-4, 4])
                        panel.Children.Add(EditorAccessibility.Decorative(new Rectangle
                        {
                            Width = barWidth,
                            Height = 28 * k,
                            Fill = barBrush,
                            Opacity = opacity,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Avalonia.Thickness(barX * k, 0, 0, 0)
                        }));
                }
                break;
            }

            default: // Blur
            {
                // Fading, ever wider copies of the patch stand in for the blur's spread.
                double strays = Math.Clamp(Math.Clamp(s.StrokeWidth / 2, 3, 30) / 3, 1, 10) * k;
                // Counting down draws the widest, faintest copy first and the narrowest last, so
                // the inner patch ends on top. At opacity 1 the copies get 0.65, 0.325 and about
                // 0.22, then clamped to 0.15–0.8.
                for (int echo = 2; echo >= 0; echo--)
                {
                    double spread = strays * echo;
                    panel.Children.Add(EditorAccessibility.Decorative(new Rectangle
                    {
                        Width = 30 * k + spread * 2, Height = 16 * k + spread * 2,
                        RadiusX = corner + spread, RadiusY = corner + spread,
                        Fill = fill,
                        Opacity = Math.Clamp(opacity * 0.65 / (echo + 1), MinimumVisible, 0.8),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }));
                }
                panel.Children.Add(Outline(s, corner, k));
                break;
            }
        }
        return panel;

        Control Patch(IBrush brush, double patchOpacity, double patchCorner) =>
            EditorAccessibility.Decorative(new Rectangle
            {
                Width = 30 * k, Height = 16 * k, RadiusX = patchCorner, RadiusY = patchCorner,
                Fill = brush, Opacity = patchOpacity,
                Stroke = s.HasStroke ? ToBrush(s.Stroke) : null, StrokeThickness = Math.Clamp(s.StrokeWidth / 2, 1, 3) * k,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });

        static Control Outline(AnnotationStyle style, double outlineCorner, double scale) =>
            EditorAccessibility.Decorative(new Rectangle
            {
                Width = 30 * scale, Height = 16 * scale, RadiusX = outlineCorner, RadiusY = outlineCorner,
                Fill = Brushes.Transparent,
                Stroke = style.HasStroke ? ToBrush(style.Stroke) : null, StrokeThickness = Math.Clamp(style.StrokeWidth / 2, 1, 3) * scale,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
    }

    /// <summary>Three short text-like rows under a flat wash in the style's fill (else its stroke)
    /// colour at the style's opacity.</summary>
    private static Control BuildHighlight(AnnotationStyle s, EditorAccessibility.Palette palette, double k)
    {
        Panel panel = new()
        {
            Width = 40 * k,
            Height = 26 * k
        };

        (double offsetY, double width)[] chips =
        {
            (5, 34), (12, 28), (19, 31) // px from the top, px wide
        };
        foreach ((double offsetY, double width) in chips)
        {
            panel.Children.Add(EditorAccessibility.Decorative(new Rectangle
            {
                Width = width * k,
                Height = 3 * k,
                RadiusX = 1.5 * k,
                RadiusY = 1.5 * k,
                Fill = palette.MutedText,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(2 * k, offsetY * k, 0, 0)
            }));
        }

        panel.Children.Add(EditorAccessibility.Decorative(new Rectangle
        {
            Width = 36 * k,
            Height = 15 * k,
            RadiusX = 2 * k,
            RadiusY = 2 * k,
            Fill = ToBrush(s.HasFill ? s.Fill : s.Stroke),
            Opacity = Math.Clamp(s.Opacity, MinimumVisible, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(2 * k, 6 * k, 0, 0)
        }));
        return panel;
    }

    // -- simplify, fill, the textual family --

    /// <summary>A patch of plain rounded rows in the fill colour (else a neutral grey) over the
    /// background bands.</summary>
    private static Control BuildSimplify(AnnotationStyle s, double k)
    {
        Panel panel = new()
        {
            Width = 40 * k,
            Height = 28 * k,
            ClipToBounds = true
        };
        foreach (Control band in Bands(k))
            panel.Children.Add(band);

        IBrush ink = ToBrush(s.HasFill ? s.Fill : new SKColor(100, 108, 123));
        double opacity = Math.Clamp(s.Opacity, MinimumVisible, 1);
        foreach ((double top, double offsetX, double width) in (ReadOnlySpan<(double, double, double)>)
            [(4, 4, 20), (13, 4, 30), (20, 4, 14)])
        {
            panel.Children.Add(EditorAccessibility.Decorative(new Rectangle
            {
                Width = width * k, Height = 6 * k,
                RadiusX = 2 * k, RadiusY = 2 * k,
                Fill = ink, Opacity = opacity,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(offsetX * k, top * k, 0, 0)
            }));
        }
        return panel;
    }

    private static Control BuildFill(AnnotationStyle s, double k)
    {
        Panel panel = new()
        {
            Width = 40 * k,
            Height = 28 * k,
            ClipToBounds = true
        };
        foreach (Control band in Bands(k))
            panel.Children.Add(band);

        IBrush flood = ToBrush(s.HasFill ? s.Fill : s.Stroke);
        panel.Children.Add(EditorAccessibility.Decorative(new Rectangle
        {
            Width = 40 * k, Height = 28 * k, Fill = flood, Opacity = Math.Clamp(s.Opacity, MinimumVisible, 1)
        }));
        return panel;
    }

    /// <summary>The textual tools draw "Ab" in the style's text colour on a bordered chip; the
    /// callout's chip gets a tail below it. When the ink and the chip are too close to tell apart,
    /// the letters first draw a 1 px halo in the opposite extreme, then the real ink on top.</summary>
    private static Control BuildTextual(
        ToolKind tool, AnnotationStyle s, EditorAccessibility.Palette palette, double k)
    {
        bool title = tool == ToolKind.Callout;
        // The callout chip is pinned to the top to leave room for its tail, so its letters are
        // raised 4 px to sit in the chip rather than in the 34 px panel's middle.
        double lift = title ? -4 * k : 0;

        TextBlock Letters(IBrush ink, double nudgeX, double nudgeY) => EditorAccessibility.Decorative(new TextBlock
        {
            Text = "Ab", FontSize = 15 * k,
            FontWeight = s.Bold ? FontWeight.Bold : FontWeight.Normal,
            Foreground = ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(nudgeX, nudgeY + lift, -nudgeX, -(nudgeY + lift))
        });

        // A fully transparent text colour falls back to the stroke, so the letters always have an
        // ink to draw with.
        SKColor ink_ = s.TextColour.Alpha > 0 ? s.TextColour : s.Stroke;
        IBrush ground = s.HasFill ? ToBrush(s.Fill) : ToBrush(QuickStyleTray.IsLight(ink_) ? QuickStyleTray.DarkChip : QuickStyleTray.LightChip);

        Rectangle box = EditorAccessibility.Decorative(new Rectangle
        {
            Width = 38 * k, Height = 26 * k,
            RadiusX = 4 * k, RadiusY = 4 * k,
            Fill = ground,
            Stroke = s.HasStroke ? ToBrush(s.Stroke) : palette.Border, StrokeThickness = 1.5 * k,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = title ? VerticalAlignment.Top : VerticalAlignment.Center
        });
        Panel panel = new();
        panel.Children.Add(box);

        if (title)
        {
            // The callout's tail: a wedge in the chip's ground, outlined on its two outer edges.
            panel.Width = 38 * k;
            panel.Height = 34 * k;
            // Formatted with the invariant culture so the decimal point stays a dot for
            // Geometry.Parse; "0.##" keeps at most two decimals, e.g. k = 1.25 gives 11.25 for 9 *
            // k.
            string tail = FormattableString.Invariant(
                $"M {9 * k:0.##},{24 * k:0.##} L {18 * k:0.##},{24 * k:0.##} L {8 * k:0.##},{33 * k:0.##} Z");
            panel.Children.Add(EditorAccessibility.Decorative(new Path
            {
                Data = Geometry.Parse(tail),
                Fill = ground
            }));
            // The outline runs only along the two slanted edges and starts 1.5 px lower than the
            // wedge's top, so no line crosses the join with the chip's bottom border.
            panel.Children.Add(EditorAccessibility.Decorative(new Path
            {
                Data = Geometry.Parse(FormattableString.Invariant(
                    $"M {9 * k:0.##},{25.5 * k:0.##} L {8 * k:0.##},{33 * k:0.##} L {18 * k:0.##},{25.5 * k:0.##}")),
                Stroke = s.HasStroke ? ToBrush(s.Stroke) : palette.Border,
                StrokeThickness = 1.5 * k
            }));
        }

        // When the ink cannot be told apart from the chip, a halo of the opposite extreme is drawn
        // from four 1 px nudges before the real letters.
        SKColor pair = s.HasFill ? s.Fill : (QuickStyleTray.IsLight(ink_) ? QuickStyleTray.DarkChip : QuickStyleTray.LightChip);
        if (!QuickStyleTray.Distinguishable(ink_, pair))
        {
            IBrush halo = ToBrush(QuickStyleTray.IsLight(ink_)
                ? QuickStyleTray.DarkChip : QuickStyleTray.LightChip);
            // The four one-pixel offsets are added before the real letters so the real ink is
            // painted on top of the halo.
            foreach ((double nudgeX, double nudgeY) in (ReadOnlySpan<(double, double)>)
                [(-1, 0), (1, 0), (0, -1), (0, 1)])
                panel.Children.Add(Letters(halo, nudgeX * k, nudgeY * k));
        }
        panel.Children.Add(Letters(ToBrush(ink_), 0, 0));
        return WithStyleOpacity(panel, s);
    }

    // -- the shape toolbar tools --

    /// <summary>Rectangle, rounded rectangle and ellipse as Avalonia shapes; the polygons come
    /// from <see cref="OutlineOf"/>.</summary>
    private static Control BuildShape(ToolKind tool, AnnotationStyle s, double k)
    {
        double corner = tool == ToolKind.RoundedRect
            ? Math.Clamp(s.CornerRadius / 2, 0, 11)
            : tool == ToolKind.Rectangle ? 0 : 4;
        Shape shape = tool switch
        {
            ToolKind.Ellipse => new Avalonia.Controls.Shapes.Ellipse { Width = 34 * k, Height = 24 * k },
            ToolKind.Diamond or ToolKind.Pentagon or ToolKind.Hexagon => OutlineOf(tool, k),
            _ => new Rectangle { Width = 34 * k, Height = 24 * k, RadiusX = corner * k, RadiusY = corner * k }
        };
        shape.Fill = s.HasFill ? ToBrush(s.Fill) : Brushes.Transparent;
        shape.Stroke = s.HasStroke ? ToBrush(s.Stroke) : null;
        shape.StrokeThickness = Math.Clamp(s.StrokeWidth / 2, 1.5, 4) * k;
        double[]? dash = DashPattern(s.Dash);
        if (dash is not null) shape.StrokeDashArray = [.. dash];
        shape.Opacity = Math.Clamp(s.Opacity, MinimumVisible, 1);
        shape.HorizontalAlignment = HorizontalAlignment.Center;
        shape.VerticalAlignment = VerticalAlignment.Center;
        // Marks the shape in place; the return value is not needed because the same instance is
        // returned.
        EditorAccessibility.Decorative(shape);
        return shape;
    }

    /// <summary>The diamond/pentagon/hexagon path from the real <see cref="ShapeObject"/> at the
    /// swatch's scale, returned as an Avalonia <see cref="Path"/>.</summary>
    internal static Shape OutlineOf(ToolKind tool, double k)
    {
        float width = (float)(30 * k), height = (float)(28 * k);
        CoreShape kind = tool switch
        {
            ToolKind.Diamond => CoreShape.Diamond,
            ToolKind.Pentagon => CoreShape.Pentagon,
            _ => CoreShape.Hexagon
        };
        using SKPath path = new ShapeObject { Kind = kind, Rect = new SKRect(0, 0, width, height), Sides = 5 }.BuildPath();
        return new Path
        {
            Data = Geometry.Parse(path.ToSvgPathData()),
            Width = width, Height = height
        };
    }

    // -- shared bits --

    private static Color[] BandColours => Tk.PreviewContentBands;

    private static System.Collections.Generic.IEnumerable<Control> Bands(double k)
    {
        Color[] atmosphere = BandColours;
        for (int i = 0; i < atmosphere.Length; i++)
        {
            yield return EditorAccessibility.Decorative(new Rectangle
            {
                Width = 40 * k, Height = 9 * k,
                Fill = new SolidColorBrush(atmosphere[i]),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(0, i * 9.5 * k, 0, 0)
            });
        }
    }

    private static Control Rendered(
        AnnotationObject annotation, int width, int height, double shownWidth, double shownHeight)
    {
        using SKBitmap bitmap = new(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (SKCanvas cvs = new(bitmap))
        {
            cvs.Clear(SKColors.Transparent);
            annotation.Render(cvs);
            cvs.Flush();
        }

        Image image = new()
        {
            Source = QuickAnnotateCanvas.ToAvalonia(bitmap),
            Width = shownWidth,
            Height = shownHeight,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return image;
    }

    /// <summary>The dash style as Avalonia dash-array segments (on/off lengths in stroke-width
    /// units, per Avalonia's contract); null is a solid line.</summary>
    internal static double[]? DashPattern(StrokeDash dash) => dash switch
    {
        StrokeDash.Dash => [3, 2],
        StrokeDash.Dot => [0.5, 2],
        StrokeDash.DashDot => [3, 2, 0.5, 2],
        _ => null
    };

    /// <summary>Sets a control's opacity to the style's <see cref="AnnotationStyle.EffectiveOpacity"/>,
    /// lifted to the visible floor.</summary>
    private static Control WithStyleOpacity(Control control, AnnotationStyle s)
    {
        // Uses EffectiveOpacity, not Opacity, and lifts it to 0.15 so a nearly invisible style
        // still leaves a visible swatch.
        control.Opacity = Math.Clamp(s.EffectiveOpacity, MinimumVisible, 1);
        return control;
    }
    /// <summary>Multiplies every number in a path string by <paramref name="k"/>.</summary>
    private static string Scaled(string path, double k) =>
        Math.Abs(k - 1) < 0.001 ? path
            : System.Text.RegularExpressions.Regex.Replace(path, @"-?\d+(\.\d+)?", match =>
                (double.Parse(match.Value, System.Globalization.CultureInfo.InvariantCulture) * k)
                    .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

    private static IBrush ToBrush(SKColor colour) =>
        new SolidColorBrush(Color.FromArgb(colour.Alpha, colour.Red, colour.Green, colour.Blue));
}
