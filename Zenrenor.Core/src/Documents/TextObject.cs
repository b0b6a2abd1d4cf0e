using SkiaSharp;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>
/// A text annotation: a rectangle plus content, drawn with its style's font, colours, background,
/// border and shadow.
/// </summary>
public sealed class TextObject : RectAnnotationObject
{
    /// <summary>
    /// The caret code subtracts this length from a paragraph's first line, so it must match exactly
    /// what LayoutLines prepends.
    /// </summary>
    internal const string Bullet = "• ";

    public string Text { get; set; } = string.Empty;
    public bool AutoGrow { get; set; } = true;

    /// <summary>
    /// Auto-size: the box's width follows its longest line rather than an explicit wrap width.
    /// </summary>
    public bool AutoWidth { get; set; }

    /// <summary>A paragraph rather than a single label; it belongs to the paragraph tool.</summary>
    public bool Paragraph { get; set; }

    /// <summary>A bulleted block: every line of the text is prefixed with a bullet.</summary>
    public bool Bulleted { get; set; }

    public override ToolKind Tool => Paragraph ? ToolKind.Paragraph : ToolKind.Text;

    public TextObject()
    {
    }

    /// <summary>
    /// The text's lines: word-wrapped to the padded box width, or, with auto-width, one line per
    /// explicit line break so the longest one decides how wide the box is. Re-wrapped on every
    /// measure/render so a style change reflows.
    /// </summary>
    public IReadOnlyList<string> LayoutLines(SKPaint paint)
    {
        const char lineFeed = '\n';
        var inner = Rect.Width - (Style.Padding * 2);
        // Each source line gets a bullet before wrapping. CRLF is normalised first so no '\r' is
        // left inside a line.
        var source = Bulleted ? string.Join(lineFeed, Text.Replace("\r\n", "\n").Split(lineFeed).Select(l => Bullet + l)) : Text;
        // With auto-width nothing wraps; each explicit line is a layout line and the longest sets
        // the box width.
        return AutoWidth ? source.Replace("\r\n", "\n").Split(lineFeed) : TextLayout.Wrap(source, paint, inner > 0 ? inner : 0);
    }

    /// <summary>The size the current text needs including padding.</summary>
    public SKSize MeasureRequired()
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        var block = TextLayout.Measure(LayoutLines(paint), Style, paint);
        return new SKSize(block.Width + (Style.Padding * 2), block.Height + (Style.Padding * 2));
    }

    /// <summary>
    /// Auto-grow after text or style edits: the top-left stays where the designer put it. A fixed
    /// width box only grows; an auto-width box takes the size the text needs. Scaled boxes that are
    /// not paragraphs are shifted so their top-left stays in place on the page.
    /// </summary>
    public void FitToText()
    {
        if (!AutoGrow)
        {
            return;
        }

        var needed = MeasureRequired();
        var current = Rect;
        // The top-left's page position is taken before the resize, so it can be restored
        // afterwards.
        var anchor = Matrix.MapPoint(new SKPoint(current.Left, current.Top));
        Rect = new SKRect(
            current.Left,
            current.Top,
            current.Left + (AutoWidth ? Math.Max(Style.FontSize + (Style.Padding * 2), needed.Width) : Math.Max(current.Width, needed.Width)),
            current.Top + (AutoWidth ? needed.Height : Math.Max(current.Height, needed.Height)));
        // With scale set, changing the size moves where the local top-left maps on the page; the
        // translation puts it back on the anchor.
        if (!Paragraph && (Transform.ScaleX != 1 || Transform.ScaleY != 1))
        {
            var shifted = Matrix.MapPoint(new SKPoint(Rect.Left, Rect.Top));
            Transform = Transform.Translated(anchor.X - shifted.X, anchor.Y - shifted.Y);
        }
    }

    /// <summary>The wrapped lines' extent inside the padded box — the rule every caret geometry asks.</summary>
    private SKRect InnerRect => new(
        Rect.Left + Style.Padding,
        Rect.Top + Style.Padding,
        Rect.Right - Style.Padding,
        Rect.Bottom - Style.Padding);

    /// <summary>The insertion mark's rectangle for a caret index, in the object's local point space.</summary>
    public SKRect CaretRectangle(int caretIndex)
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        return TextCaret.Rectangle(Text, LayoutLines(paint), caretIndex, InnerRect, Style, paint, Bulleted);
    }

    /// <summary>The caret index a click lands on — the nearest character edge on the row the click is over.</summary>
    public int CaretIndexAt(SKPoint local)
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        return TextCaret.IndexAt(Text, LayoutLines(paint), local, InnerRect, Style, paint, Bulleted);
    }

    /// <summary>Where an up/down arrow presses put the caret: nearest character on the line above or below.</summary>
    public int CaretMove(int caretIndex, int delta)
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        return TextCaret.MoveVertically(Text, LayoutLines(paint), caretIndex, delta, Bulleted);
    }

    /// <summary>The rows a selection covers, in the object's local point space.</summary>
    public IReadOnlyList<SKRect> SelectionRectangles(int start, int end)
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        return TextCaret.SelectionRectangles(Text, LayoutLines(paint), start, end, InnerRect, Style, paint, Bulleted);
    }

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        using var paint = TextLayout.CreateTextPaint(Style);
        var lines = LayoutLines(paint);
        var rect = Rect;
        var inner = InnerRect;

        if (Style.TextBackground.Alpha > 0)
        {
            using var fill = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Color = Style.WithOpacity(Style.TextBackground),
            };
            var corner = Math.Max(0, Style.CornerRadius);
            canvas.DrawRoundRect(new SKRoundRect(rect, corner, corner), fill);
        }

        if (Style.HasStroke)
        {
            using var stroke = CreateStrokePaint();
            var corner = Math.Max(0, Style.CornerRadius);
            canvas.DrawRoundRect(new SKRoundRect(rect, corner, corner), stroke);
        }

        // The shadow pass uses the same lines and inner box as the text, so it lines up under the
        // glyphs.
        WithShadow(canvas, (c, shadow) =>
        {
            using var shadowPaint = new SKPaint
            {
                IsAntialias = true,
                TextSize = paint.TextSize,
                Typeface = paint.Typeface,
                Color = shadow.Color,
                MaskFilter = shadow.MaskFilter,
            };
            TextLayout.Draw(c, lines, inner, Style, shadowPaint);
        });
        TextLayout.Draw(canvas, lines, inner, Style, paint);
    }

    protected override bool OnHitTest(SKPoint localPoint) => Rect.Contains(localPoint);

    /// <summary>
    /// Only the text state is set here; Rect is copied too, so the clone keeps the source's size.
    /// </summary>
    protected override AnnotationObject CloneCore() => new TextObject
    {
        Rect = Rect,
        Text = Text,
        Bulleted = Bulleted,
        AutoGrow = AutoGrow,
        AutoWidth = AutoWidth,
        Paragraph = Paragraph,
    };
}
