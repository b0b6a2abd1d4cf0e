using Zenrenor.Core.Documents;
using Zenrenor.Core.Input;
using Zenrenor.Core.Styles;
using SkiaSharp;

namespace Zenrenor.Core.Tools;

/// <summary>
/// The tools, their toolbar groups, and turning one drag into an object.
/// </summary>
public static class ToolRegistry
{
    public const float MinimumDragSize = 4f;

    /// <summary>Turns a drag into an object, or null where it is too small to be one.</summary>
    /// <remarks>
    /// A drag too small for a rectangle tool gets that tool's default size at the start point; click-placed and line tools keep the points they were given.
    /// </remarks>
    public static AnnotationObject? Create(
        ToolKind tool, SKPoint start, SKPoint end, AnnotationStyle style, CaptureDocument? document = null, float viewZoom = 0f)
    {
        // Normalises the drag so the rect always has a top-left origin and non-negative size,
        // whichever way the pointer moved.
        var rect = SKRect.Create(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        // Small only when both sides fall under the threshold, so a thin but long drag (say 2 by
        // 300) still counts as a real drag.
        bool small = rect.Width < MinimumDragSize && rect.Height < MinimumDragSize;

        // With no document, both edges are zero and ScaleFor gives 1, so default sizes come out
        // unscaled.
        float sizing = ToolSizing.ScaleFor(document?.Width ?? 0, document?.Height ?? 0, viewZoom);
        // A click with a rectangle tool still makes an item, sized by DefaultRect around or from
        // the click point.
        if (small && tool.IsDragRectangle())
        {
            rect = DefaultRect(tool, start, sizing);
        }
        else if (small && !tool.IsClickPlaced() && !tool.IsDragLine())
        {
            // A tiny drag with a tool that is neither click-placed nor a line makes nothing; Pen,
            // for one, lands here.
            return null;
        }

        // Tools with no case here (Select, Crop, ColourPicker, Fill and the selection tools) yield
        // null, so the caller gets no object for them even from a full drag.
        AnnotationObject? fresh = tool switch
        {
            ToolKind.Arrow => new ArrowObject { Start = start, End = end },
            ToolKind.CurvedArrow => new ArrowObject { Start = start, End = end, Curved = true, Control = ArrowObject.DefaultControl(start, end) },
            ToolKind.Line => CreateLine(start, end),
            ToolKind.Text => new TextObject { Rect = SKRect.Create(start.X, start.Y, style.FontSize + style.Padding * 2, style.FontSize * 1.5f + style.Padding * 2), AutoWidth = true },
            ToolKind.Paragraph => new TextObject { Rect = rect, Paragraph = true },
            ToolKind.Callout => new CalloutObject { Rect = rect, Tail = CalloutObject.DefaultTail(rect) },
            ToolKind.Rectangle => new ShapeObject { Kind = ShapeKind.Rectangle, Rect = rect },
            ToolKind.RoundedRectangle => new ShapeObject { Kind = ShapeKind.RoundedRectangle, Rect = rect },
            ToolKind.Ellipse => new ShapeObject { Kind = ShapeKind.Ellipse, Rect = rect },
            ToolKind.Triangle => new ShapeObject { Kind = ShapeKind.Triangle, Rect = rect },
            ToolKind.Polygon => new ShapeObject { Kind = ShapeKind.Polygon, Rect = rect, Sides = 5 },
            ToolKind.Star => new ShapeObject { Kind = ShapeKind.Star, Rect = rect, Sides = 5 },
            ToolKind.Highlight => new HighlightObject { Kind = HighlightKind.Block, Rect = rect },
            ToolKind.Blur => new BlurObject { Mode = ObscureMode.Gaussian, Rect = rect, Radius = Math.Max(2f, style.StrokeWidth) },
            ToolKind.Pixelate => new BlurObject { Mode = ObscureMode.Pixelate, Rect = rect, CellSize = Math.Max(2f, style.StrokeWidth) },
            ToolKind.Redact => new BlurObject { Mode = ObscureMode.Redact, Rect = rect },
            ToolKind.Magnify => new MagnifyObject { Rect = rect, Source = start, Zoom = style.MagnifyZoom },
            ToolKind.Step => CreateStep(start, style, document, viewZoom),
            ToolKind.Stamp => new StampObject { Rect = small ? SKRect.Create(start.X - 64 * sizing / 2, start.Y - 64 * sizing / 2, 64 * sizing, 64 * sizing) : rect, Glyph = StampGlyph.Tick },
            ToolKind.Pen => new PathObject { Points = [start] },
            ToolKind.Spotlight => new SpotlightObject { Rect = rect },
            ToolKind.CutOut => new CutOutObject { Rect = rect, Horizontal = rect.Width >= rect.Height },
            ToolKind.Watermark => new WatermarkObject { Text = style.WatermarkText, Angle = -30f, Anchor = CanvasAnchor.Centre },
            ToolKind.CaptureInfo => new CaptureInfoObject(),
            ToolKind.MoveRegion => new MoveRegionObject { Rect = rect },
            ToolKind.Simplify => new SimplifyObject { Rect = rect },
            ToolKind.Cursor => new CursorObject { HotSpot = start, Shape = style.CursorShape, Size = style.CursorSize },
            _ => null,
        };

        // The style is assigned after construction so steps can take their sequence's or reference
        // step's style instead of the tool's.
        if (fresh is not null)
        {
            fresh.Style = fresh is StepObject ? StepStyle(style, document) : style;
        }
        return fresh;
    }

    /// <summary>
    /// A <see cref="ShapeKind.Line"/> shape laid along the drag from its start to its end.
    /// </summary>
    static ShapeObject CreateLine(SKPoint start, SKPoint end)
    {
        // The line's geometry is set through SetLineFromDrag rather than Rect, keeping the drag's
        // direction from start to end.
        var shape = new ShapeObject { Kind = ShapeKind.Line };
        shape.SetLineFromDrag(start, end);
        return shape;
    }

    /// <summary>
    /// A step centred on the click. It takes the size and shape of the document's reference step where there is one, or the default diameter otherwise;
    /// the active sequence's pending shape wins over both, and the step joins that sequence.
    /// </summary>
    static StepObject CreateStep(SKPoint at, AnnotationStyle style, CaptureDocument? document, float viewZoom)
    {
        // Starts from the tool's step shape; the reference step and then the sequence's pending
        // shape may replace it below, in that order of precedence.
        var step = new StepObject
        {
            Centre = at,
            Shape = style.StepShape,
        };

        var sequence = document?.ActiveSequence;
        // A reference step sets size and shape, with the inherited diameter held above a floor
        // scaled to the image and zoom.
        if (document?.ReferenceStep is { } reference)
        {
            step.MatchSizeAndShapeOf(reference, StepObject.MinimumInheritedDiameter(document.Width, document.Height, viewZoom));
        }
        else
        {
            // Without a document, both edges pass as zero and the default diameter is sized as for
            // an unknown image.
            step.Diameter = StepObject.DefaultDiameter(document?.Width ?? 0, document?.Height ?? 0, viewZoom);
        }
        // Checked after the reference step so the pending shape overrides the inherited one.
        if (sequence?.PendingShape is { } pending)
        {
            step.Shape = pending;
        }
        if (sequence is not null)
        {
            step.SequenceId = sequence.Id;
        }

        return step;
    }

    /// <summary>
    /// A step's style: the active sequence's pending style if set, else the reference step's style, else the tool's.
    /// </summary>
    static AnnotationStyle StepStyle(AnnotationStyle toolStyle, CaptureDocument? document)
    {
        if (document is null)
        {
            return toolStyle;
        }

        // ActiveSequence is dereferenced without a null check here, unlike in CreateStep.
        var pending = document.ActiveSequence.PendingStyle;
        if (pending is not null)
        {
            return pending;
        }

        return document.ReferenceStep?.Style ?? toolStyle;
    }

    /// <summary>The default size for a rectangle tool that was only clicked, scaled by <paramref name="sizing"/>.</summary>
    static SKRect DefaultRect(ToolKind tool, SKPoint at, float sizing) => tool switch
    {
        ToolKind.Paragraph => SKRect.Create(at.X, at.Y, 220 * sizing, 48 * sizing),
        ToolKind.Callout => SKRect.Create(at.X, at.Y, 200 * sizing, 80 * sizing),
        ToolKind.CaptureInfo => SKRect.Create(at.X, at.Y, 320 * sizing, 32 * sizing),
        ToolKind.Watermark => SKRect.Create(at.X, at.Y, 240 * sizing, 72 * sizing),
        _ => SKRect.Create(at.X - 60 * sizing, at.Y - 40 * sizing, 120 * sizing, 80 * sizing),
    };

    /// <summary>
    /// The toolbar groups, in toolbar order.
    /// </summary>
    public static IReadOnlyList<ToolGroup> Groups { get; } =
    [
        new("Select", [ToolKind.Select, ToolKind.SelectRectangle, ToolKind.SelectEllipse, ToolKind.SelectLasso, ToolKind.SelectWand, ToolKind.MoveRegion]),
        new("Point at something", [ToolKind.Arrow, ToolKind.CurvedArrow, ToolKind.Line, ToolKind.Pen]),
        new("Draw a shape", [ToolKind.Rectangle, ToolKind.RoundedRectangle, ToolKind.Ellipse, ToolKind.Triangle, ToolKind.Polygon, ToolKind.Star]),
        new("Direct attention", [ToolKind.Highlight, ToolKind.Spotlight, ToolKind.Magnify, ToolKind.Blur, ToolKind.Pixelate, ToolKind.Redact]),
        new("Add content", [ToolKind.Text, ToolKind.Paragraph, ToolKind.Callout, ToolKind.Step, ToolKind.Stamp, ToolKind.Cursor]),
        new("Change the image", [ToolKind.Crop, ToolKind.Fill, ToolKind.CutOut, ToolKind.Simplify, ToolKind.Watermark, ToolKind.CaptureInfo]),
        new("Take a colour from the picture", [ToolKind.ColourPicker]),
    ];

    /// <summary>
    /// Every tool in toolbar order, flattened from Groups; a tool only in Groups' lists appears
    /// here, so a kind left out of Groups (SelectionPatch) never shows in the palette.
    /// </summary>
    public static IReadOnlyList<ToolKind> Palette { get; } = Groups.SelectMany(g => g.Tools).ToArray();

    /// <summary>The default favourite tools.</summary>
    public static IReadOnlyList<ToolKind> Favourites { get; } =
        [ToolKind.Select, ToolKind.Arrow, ToolKind.Text, ToolKind.Paragraph, ToolKind.Callout, ToolKind.Rectangle, ToolKind.Step, ToolKind.Highlight, ToolKind.Redact, ToolKind.Crop];

    /// <summary>The tools that act as modes rather than creating an object per drag.</summary>
    public static IReadOnlyList<ToolKind> Modes { get; } =
        [ToolKind.Select, ToolKind.Crop, ToolKind.ColourPicker, ToolKind.Fill, ToolKind.SelectRectangle, ToolKind.SelectEllipse, ToolKind.SelectLasso, ToolKind.SelectWand];
}
