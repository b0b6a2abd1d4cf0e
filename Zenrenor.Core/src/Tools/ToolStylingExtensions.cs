namespace Zenrenor.Core.Tools;

/// <summary>
/// Binds a <see cref="ToolKind"/> to the controls that should appear when
/// drawing with this tool. This is what lets the ribbon collapse to
/// just the controls the active tool actually understands instead of every
/// control a tool could conceivably have.
///
/// A <see cref="ToolKind"/> already says *what* it is; this supplies *which
/// controls* go with it. Keeping the mapping here means the question from
/// the ribbon is always asked the same way.
/// </summary>
public static class ToolStylingExtensions
{
    /// <summary>
    /// Shared by every tool that leaves a stroked element on the canvas. Fill and CornerRadius are
    /// not part of it, so open tools such as Arrow and Line never show those controls, and closed
    /// or rounded tools add them per entry. A flag added here reaches every entry built from Drawn
    /// at once, including Text, Callout, Step, Pen, Cursor, Paragraph and Magnify.
    /// </summary>
    private const StyleCapabilities Drawn =
        StyleCapabilities.Colour | StyleCapabilities.Width | StyleCapabilities.Opacity |
        StyleCapabilities.Shadow | StyleCapabilities.Arrange;

    /// <summary>Maps a tool to the <see cref="StyleCapabilities"/> to be shown with it.</summary>
    public static StyleCapabilities Styling(this ToolKind kind) => kind switch
    {
        // Selection, cropping and choosing a colour leave no element behind.
        ToolKind.Select              => StyleCapabilities.None,
        ToolKind.Crop                => StyleCapabilities.None,
        ToolKind.MoveRegion          => StyleCapabilities.None,
        ToolKind.SelectRectangle     => StyleCapabilities.None,
        ToolKind.SelectEllipse       => StyleCapabilities.None,
        ToolKind.SelectLasso         => StyleCapabilities.None,
        ToolKind.SelectWand          => StyleCapabilities.None,
        ToolKind.SelectionPatch      => StyleCapabilities.None,

        // Blur/pixelate soften a region depending on radius
        ToolKind.Blur                => StyleCapabilities.Width,
        ToolKind.Pixelate            => StyleCapabilities.Width,

        // Highlight/Redact are filled and nothing else.
        ToolKind.Highlight           => StyleCapabilities.Fill,
        ToolKind.Redact              => StyleCapabilities.Fill,

        // Simplify recolours the area
        ToolKind.Simplify            => StyleCapabilities.Fill | StyleCapabilities.Opacity,

        // Spotlight dims the screen, leaving a niche where you place a subject
        ToolKind.Spotlight           => StyleCapabilities.Fill | StyleCapabilities.Opacity |
                                        StyleCapabilities.CornerRadius,

        ToolKind.CutOut            => StyleCapabilities.Colour | StyleCapabilities.Fill |
                                      StyleCapabilities.Width  | StyleCapabilities.Opacity |
                                      StyleCapabilities.Arrange,

        ToolKind.Watermark => StyleCapabilities.Colour | StyleCapabilities.Opacity |
                              StyleCapabilities.Text   | StyleCapabilities.Arrange,

        // The capture-info stamp is itself a little text on a panel, so it carries
        // colour, opacity, rounding and text controls
        ToolKind.CaptureInfo       => StyleCapabilities.Colour | StyleCapabilities.Opacity|
                                      StyleCapabilities.CornerRadius | StyleCapabilities.Text | StyleCapabilities.Arrange,

        // These tools produce shapes, so they show the controls every such shape shares.
        ToolKind.Arrow               => Drawn,
        ToolKind.CurvedArrow         => Drawn,
        ToolKind.Line                => Drawn,
        ToolKind.Rectangle           => Drawn | StyleCapabilities.Fill,
        ToolKind.Ellipse             => Drawn | StyleCapabilities.Fill,
        ToolKind.Triangle            => Drawn | StyleCapabilities.Fill,
        ToolKind.Polygon             => Drawn | StyleCapabilities.Fill,
        ToolKind.Star                => Drawn | StyleCapabilities.Fill,
        ToolKind.Stamp               => Drawn | StyleCapabilities.Fill,

        // A rounded rectangle is an ordinary shape with corners — Drawn, plus Fill and
        // the rounding control
        ToolKind.RoundedRectangle    => Drawn | StyleCapabilities.Fill | StyleCapabilities.CornerRadius,

        ToolKind.Text                => Drawn | StyleCapabilities.Text | StyleCapabilities.CornerRadius,
        ToolKind.Callout             => Drawn | StyleCapabilities.Text | StyleCapabilities.Fill |
                                        StyleCapabilities.CornerRadius,
        ToolKind.Step                => Drawn | StyleCapabilities.Text | StyleCapabilities.Fill,

        // Continuous ink
        ToolKind.Pen                 => Drawn | StyleCapabilities.Fill,

        // Paste-in cursor that resizes
        ToolKind.Cursor              => Drawn | StyleCapabilities.Fill,

        ToolKind.Paragraph           => Drawn | StyleCapabilities.Text | StyleCapabilities.CornerRadius,

        // A magnifier is a lens that can be round OR rounded-square, so it offers the
        // rounding control.
        ToolKind.Magnify             => Drawn | StyleCapabilities.CornerRadius,

        ToolKind.ColourPicker        => StyleCapabilities.None,

        // The fill tool is pure paint on the bitmap: a colour, how strongly it covers,
        // and opacity. None of the stroke controls (width/shadow/arrange) apply since
        // it produces no element either.
        ToolKind.Fill                => StyleCapabilities.Colour | StyleCapabilities.Fill | StyleCapabilities.Opacity,

        // New tool kind with no entry yet: show nothing rather than guessing.
        _ => StyleCapabilities.None
    };
}
