/*
 * Shows a capture document as a scaled, pre-rendered bitmap and turns pointer gestures into
 * annotation objects on that document. A left press either places a step badge at once or starts a
 * drag. While dragging, pointer moves update a dashed preview drawn over the cached bitmap, and
 * release converts both ends to document coordinates and commits the matching annotation. Each
 * addition, undo or external edit rebuilds the cache through Refresh and raises Edited, so the
 * bitmap follows the document. Control coordinates are document coordinates multiplied by Scale.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.QuickAnnotate;

/// <summary>The markup canvas: the screenshot as its bottom layer with live annotations drawn
/// above it and a drag gesture per tool. Annotations are added to the document as objects.</summary>
public sealed class QuickAnnotateCanvas : Control
{
    /// <summary>
    /// Annotations are written straight into this document; changes made to it by other code reach
    /// the screen only after NoteExternalEdit.
    /// </summary>
    private readonly CaptureDocument _document;
    /// <summary>
    /// Flattened rendering of the document at Scale. It is replaced on every Refresh and is null
    /// after unload.
    /// </summary>
    private Bitmap? _cache;

    public QuickAnnotateCanvas(CaptureDocument document, double scale)
    {
        _document = document;
        Scale = scale;
        Width = document.Width * scale;
        Height = document.Height * scale;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Cross);
        // Builds the cache up front so the first Render already has an image to draw.
        Refresh();
    }

    public double Scale { get; }
    public QuickTool Tool { get; set; }
    public StyleLibrary? StepStyles { get; set; }

    public event EventHandler<TextObject>? TextPlaced;
    public event EventHandler? Edited;

    /// <summary>Rebuild the flattened bitmap cache of the screenshot and its annotations.</summary>
    public void Refresh()
    {
        // The previous bitmap is released before its replacement is built.
        _cache?.Dispose();
        // Renders the document with its annotations at the canvas scale on a transparent
        // background, then converts the Skia bitmap for Avalonia.
        using var snapshot = ExportRasteriser.Render(_document, new Zenrenor.Core.Rendering.RenderOptions
        {
            Scale = (float)Scale,
            IncludeAnnotations = true,
            Background = SKColors.Transparent,
        });
        _cache = ToAvalonia(snapshot);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (_cache is not null)
        {
            // The cached image is stretched to the current bounds, which match it while layout
            // keeps the Width and Height set in the constructor.
            context.DrawImage(_cache, new Rect(0, 0, Bounds.Width, Bounds.Height));
        }
        // A preview is drawn only while a drag is in progress; _dragStart is null at all other
        // times.
        if (_dragStart is { } start)
        {
            // Both points are in control coordinates, so the preview is drawn without any scaling.
            DrawPreview(context, start, _dragCurrent);
        }
    }

    private void DrawPreview(DrawingContext context, Point start, Point current)
    {
        var stroke = Color.FromRgb(0xE5, 0x48, 0x4A);
        // The rectangle tools use this dashed 2-pixel pen, while the arrow preview uses a solid
        // 3-pixel line.
        var pen = new Pen(new SolidColorBrush(stroke), 2, new DashStyle([4, 4], 0));
        switch (Tool)
        {
            case QuickTool.Arrow:
                context.DrawLine(new Pen(new SolidColorBrush(stroke), 3), start, current);
                break;
            case QuickTool.Box:
            case QuickTool.Highlight:
            case QuickTool.Blur:
            case QuickTool.Text:
                var raw = new Rect(start, current);
                // Normalizing keeps the width and height positive when the drag goes up or to the
                // left.
                var rect = raw.Normalize();
                var fill = Tool switch
                {
                    QuickTool.Highlight => new SolidColorBrush(Color.FromArgb(64, 0xFF, 0xD5, 0x4A)),
                    QuickTool.Blur => new SolidColorBrush(Color.FromArgb(64, 0x9A, 0xA2, 0xB1)),
                    _ => null,
                };
                // Only Highlight and Blur get a translucent fill; Box and Text show just the
                // dashed outline.
                if (fill is not null) context.FillRectangle(fill, rect, 0);
                context.DrawRectangle(pen, rect, 0);
                break;
        }
    }

    // --- Gestures --------------------------------------------------------

    private Point? _dragStart;
    private Point _dragCurrent;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        // Only the left button starts a gesture.
        if (!point.Properties.IsLeftButtonPressed) return;
        Focus();
        var doc = ToDocument(e.GetPosition(this));

        // Step places its badge on the press itself, with no drag, preview or pointer capture.
        if (Tool == QuickTool.Step)
        {
            PlaceStep(doc);
            return;
        }
        // The drag start stays in control coordinates for the preview and is converted to document
        // coordinates only at release.
        _dragStart = e.GetPosition(this);
        _dragCurrent = _dragStart.Value;
        // Capturing the pointer keeps move and release events arriving when the pointer leaves the
        // canvas.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Pointer moves without a pending drag are ignored.
        if (_dragStart is null) return;
        _dragCurrent = e.GetPosition(this);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragStart is not { } start) return;
        var end = e.GetPosition(this);
        // Clearing the drag before Commit means the refresh triggered by Add redraws without the
        // preview.
        _dragStart = null;
        e.Pointer.Capture(null);
        Commit(ToDocument(start), ToDocument(end));
    }

    private void Commit(SKPoint start, SKPoint end)
    {
        // Builds the rectangle from the two corners in document coordinates. For example, a start
        // of (100,50) and an end of (40,80) give a 60x30 rectangle at (40,50).
        var rect = SKRect.Create(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
            Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        // A drag counts as tiny only when both sides are under 6 units, so a 2x100 drag is not
        // tiny.
        var tiny = rect.Width < 6 && rect.Height < 6;
        // An arrow needs at least 8 units of length, box, highlight and blur discard tiny drags,
        // and text is always created. Every other case yields null, and nothing is added.
        AnnotationObject? annotation = Tool switch
        {
            QuickTool.Arrow when SKPoint.Distance(start, end) >= 8 => new ArrowObject
            {
                Start = start,
                End = end,
                Style = ToolDefaults.For(ToolKind.Arrow, _document.Width, _document.Height, Scale),
            },
            QuickTool.Box when !tiny => new ShapeObject
            {
                Rect = rect,
                Kind = ShapeKind.Rectangle,
                Style = ToolDefaults.For(ToolKind.Rectangle, _document.Width, _document.Height, Scale),
            },
            QuickTool.Highlight when !tiny => new HighlightObject
            {
                Rect = rect,
                Kind = HighlightKind.FilledBox,
                Style = ToolDefaults.For(ToolKind.Highlight, _document.Width, _document.Height, Scale),
            },
            QuickTool.Blur when !tiny => new BlurObject
            {
                Rect = rect,
                Mode = ObscureMode.Pixelate,
                Style = ToolDefaults.For(ToolKind.Blur, _document.Width, _document.Height, Scale),
            },
            QuickTool.Text => CreateText(start, rect, tiny),
            _ => null,
        };
        if (annotation is null) return;
        Add(annotation);
        // The new text object starts with empty text; TextPlaced hands it to listeners so they can
        // edit it.
        if (Tool == QuickTool.Text && annotation is TextObject text)
        {
            TextPlaced?.Invoke(this, text);
        }
    }

    /// <summary>Numbered step: a badge created by the tool registry at the click point,
    /// styled by the active step style when one is set.</summary>
    private void PlaceStep(SKPoint centre)
    {
        // Uses the active step style when StepStyles is set and returns one; otherwise it falls
        // back to the tool default.
        var style = StepStyles?.Active(ToolKind.StepBadge, _document.Size, Scale)
            ?? ToolDefaults.For(ToolKind.StepBadge, _document.Width, _document.Height, Scale);
        // The badge is created with the click point as both its start and end. A null result adds
        // nothing.
        var preview = ToolRegistry.Create(ToolKind.StepBadge, centre, centre, style, _document, (float)Scale);
        if (preview is not null) Add(preview);
    }

    /// <summary>Add one committed annotation, flatten, notify.</summary>
    private void Add(AnnotationObject annotation)
    {
        // The add runs inside a history batch labelled with the annotation's tool. The batch is
        // disposed before the cache is rebuilt.
        using (_document.History.Batch($"Add {annotation.Tool}"))
        {
            _document.Add(annotation);
        }
        Refresh();
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Remove the last annotation.</summary>
    public bool UndoLast()
    {
        // With no annotations it returns false, without a refresh or an Edited event.
        if (_document.Annotations.Count == 0) return false;
        // Removes whichever annotation is last in the document's list.
        _document.Remove(_document.Annotations[^1]);
        Refresh();
        Edited?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>The document was edited elsewhere; the cached flattening must be rebuilt
    /// before the next draw.</summary>
    public void NoteExternalEdit()
    {
        Refresh();
        Edited?.Invoke(this, EventArgs.Empty);
    }

    private TextObject? CreateText(SKPoint start, SKRect dragRect, bool tiny)
    {
        // A plain click drops a text box at the default size; a drag sets its size.
        var rect = tiny ? SKRect.Create(start.X, start.Y, 240, 60) : dragRect;
        return new TextObject
        {
            Rect = rect,
            Text = string.Empty,
            Style = ToolDefaults.For(ToolKind.Text, _document.Width, _document.Height, Scale),
        };
    }

    /// <summary>Convert a point on the control to document coordinates.</summary>
    public SKPoint ToDocument(Point point) => new((float)(point.X / Scale), (float)(point.Y / Scale));
    public Rect ToControl(SKRect rect) => new(rect.Left * Scale, rect.Top * Scale,
        rect.Width * Scale, rect.Height * Scale);

    /// <summary>
    /// Converts by encoding the Skia bitmap as PNG into memory and decoding it as an Avalonia
    /// bitmap. The result does not depend on the source bitmap, which the caller disposes.
    /// </summary>
    internal static Bitmap ToAvalonia(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream();
        data.SaveTo(stream);
        // Rewinds the stream so the Bitmap constructor reads the PNG from its start.
        stream.Position = 0;
        return new Bitmap(stream);
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Frees the cache on unload; Render draws no image until the next Refresh.
        _cache?.Dispose();
        _cache = null;
        base.OnUnloaded(e);
    }
}
