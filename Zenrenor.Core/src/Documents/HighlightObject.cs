using SkiaSharp;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>A highlighter block over a rectangle: the fill is multiplied into what lies beneath,
/// so dark text under it stays dark and readable.</summary>
public sealed class HighlightObject : RectAnnotationObject
{
    public override ToolKind Tool => ToolKind.Highlight;

    public HighlightKind Kind { get; set; }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        if (Rect.Width <= 0 || Rect.Height <= 0) return;
        using var fill = CreateFillPaint(Rect);
        fill.BlendMode = SKBlendMode.Multiply;
        canvas.DrawRect(Rect, fill);

        if (Style.HasStroke)
        {
            using var edge = CreateStrokePaint();
            canvas.DrawRect(Rect, edge);
        }
    }

    protected override bool OnHitTest(SKPoint localPoint) => WithinGrabDistance(Rect, localPoint, PickTolerance);

    protected override AnnotationObject CloneCore() => new HighlightObject { Rect = Rect, Kind = Kind };
}
