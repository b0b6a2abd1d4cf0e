/*
 * Lets the user draw pen strokes, arrows, ellipses, blur regions and text boxes over one still
 * video frame. Each drawing is kept in a capture document in frame pixels, along with the playback
 * time at which it was added. Pointer press, move and release track a drag and draw a live preview
 * in control pixels. On release the drag is converted to document coordinates and added as an
 * annotation, which re-renders the cached bitmap and raises Edited. Text takes two steps:
 * TextPlaced hands out an empty text object, and CommitText later fills it in or removes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Zenrenor.App.Design;
using Zenrenor.App.QuickAnnotate;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Tools;
using SkiaSharp;

namespace Zenrenor.App.Recording;

public sealed class VideoAnnotateCanvas : Control
{
    private readonly CaptureDocument _document;
    private readonly Func<TimeSpan> _currentPosition;
    /// <summary>
    /// Maps each annotation Id to the clamped playback position at which it was added;
    /// BuildVideoAnnotations gives any Id not found here a start of zero.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _start = new();
    private readonly TimeSpan _recordingDuration;
    /// <summary>
    /// Render of the whole document at display scale; each Refresh disposes it and replaces it.
    /// </summary>
    private Bitmap? _cache;
    private Point? _dragStart;
    private Point _dragCurrent;
    /// <summary>
    /// Pen stroke points in document coordinates; it is only set while a Pen drag is running and is
    /// cleared on release.
    /// </summary>
    private List<SKPoint>? _penPoints;

    public VideoAnnotateCanvas(SKBitmap frame, double scale, Func<TimeSpan> currentPosition, TimeSpan recordingDuration)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(currentPosition);
        _document = new CaptureDocument(frame);
        _currentPosition = currentPosition;
        _recordingDuration = recordingDuration;
        Scale = scale;
        Width = frame.Width * scale;
        Height = frame.Height * scale;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Cross);
        Refresh();
    }

    public double Scale { get; }
    public VideoAnnotateTool Tool { get; set; }
    public event EventHandler<TextObject>? TextPlaced;
    public event EventHandler? Edited;
    public bool HasAnnotations => _document.Annotations.Count > 0;
    public int AnnotationCount => _document.Annotations.Count;

    private void Refresh()
    {
        _cache?.Dispose();
        using var raster = ExportRasteriser.Render(_document, new Zenrenor.Core.Rendering.RenderOptions
        {
            Scale = (float)Scale,
            IncludeAnnotations = true,
            ExpandForAnnotations = false,
            Background = SKColors.Transparent,
        });
        _cache = QuickAnnotateCanvas.ToAvalonia(raster);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (_cache is not null) context.DrawImage(_cache, new Rect(0, 0, Bounds.Width, Bounds.Height));
        if (_dragStart.HasValue) DrawPreview(context, _dragStart.Value, _dragCurrent);
    }

    private void DrawPreview(DrawingContext context, Point start, Point current)
    {
        var color = Tokens.Accent;
        // Stored pen points are in document units, so they are multiplied back by Scale; a stroke
        // with a single point draws nothing.
        if (Tool == VideoAnnotateTool.Pen && _penPoints is { Count: > 0 })
        {
            var pen = new Pen(new SolidColorBrush(color), 3, lineCap: PenLineCap.Round);
            for (var i = 1; i < _penPoints.Count; i++)
            {
                var from = new Point(_penPoints[i - 1].X * Scale, _penPoints[i - 1].Y * Scale);
                var to = new Point(_penPoints[i].X * Scale, _penPoints[i].Y * Scale);
                context.DrawLine(pen, from, to);
            }
            return;
        }
        if (Tool == VideoAnnotateTool.Arrow)
        {
            context.DrawLine(new Pen(new SolidColorBrush(color), 3), start, current);
            return;
        }
        // Normalize keeps the rectangle valid when the drag goes up or left. The Blur tool gets
        // both the scrim fill and the dashed outline, because only Circle skips the rectangle.
        var rect = new Rect(start, current).Normalize();
        var stroke = new Pen(new SolidColorBrush(color), 2, DashStyle.Dash);
        if (Tool == VideoAnnotateTool.Blur) context.FillRectangle(Tokens.ScrimBrush, rect, 0);
        if (Tool == VideoAnnotateTool.Circle) context.DrawEllipse(null, stroke, rect);
        else context.DrawRectangle(stroke, rect, 0);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only a left-button press starts a drag, so releases with no drag in progress are ignored
        // later.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        var point = e.GetPosition(this);
        _dragStart = point;
        _dragCurrent = point;
        if (Tool == VideoAnnotateTool.Pen) _penPoints = [ToDocument(point)];
        // Capturing the pointer keeps move and release events coming here even after the pointer
        // leaves the control.
        e.Pointer.Capture(this);
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_dragStart.HasValue) return;
        _dragCurrent = e.GetPosition(this);
        if (Tool == VideoAnnotateTool.Pen) _penPoints?.Add(ToDocument(_dragCurrent));
        InvalidateVisual();
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragStart is not { } start) return;
        var end = e.GetPosition(this);
        _dragStart = null;
        e.Pointer.Capture(null);
        if (Tool == VideoAnnotateTool.Pen)
        {
            var points = _penPoints;
            _penPoints = null;
            InvalidateVisual();
            // A click without movement leaves one point, and such a stroke is dropped rather than
            // added.
            if (points is { Count: > 1 }) Add(new PathObject { Points = points, Style = ToolDefaults.For(ToolKind.Pen, _document.Width, _document.Height, Scale) });
        }
        else Commit(ToDocument(start), ToDocument(end));
    }

    private void Commit(SKPoint start, SKPoint end)
    {
        // Builds a normalised rectangle from the two corners; for example, start (50,40) and end
        // (20,100) give x=20, y=40, w=30, h=60.
        var rect = SKRect.Create(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        // A drag counts as tiny only when both sides are under 6 document pixels, so a 2x50 drag
        // still makes a shape.
        var tiny = rect.Width < 6 && rect.Height < 6;
        switch (Tool)
        {
            case VideoAnnotateTool.Arrow:
                // Arrows are judged by length instead: a drag shorter than 8 document pixels is
                // discarded.
                if (SKPoint.Distance(start, end) < 8) return;
                Add(new ArrowObject { Start = start, End = end, Style = ToolDefaults.For(ToolKind.Arrow, _document.Width, _document.Height, Scale) });
                break;
            case VideoAnnotateTool.Circle:
                if (!tiny) Add(new ShapeObject { Kind = ShapeKind.Ellipse, Rect = rect, Style = ToolDefaults.For(ToolKind.Circle, _document.Width, _document.Height, Scale) });
                break;
            case VideoAnnotateTool.Blur:
                if (!tiny) Add(new BlurObject { Rect = rect, Mode = ObscureMode.Blur, Style = ToolDefaults.For(ToolKind.Blur, _document.Width, _document.Height, Scale) });
                break;
            case VideoAnnotateTool.Text:
                // A plain click with the Text tool places a default 240x60 box at the click point.
                // The empty text object is added at once so that a listener can edit it before
                // CommitText runs.
                if (tiny) rect = SKRect.Create(start.X, start.Y, 240, 60);
                var text = new TextObject { Rect = rect, Text = string.Empty, Style = ToolDefaults.For(ToolKind.Text, _document.Width, _document.Height, Scale) };
                Add(text);
                TextPlaced?.Invoke(this, text);
                break;
        }
    }
    private void Add(AnnotationObject annotation)
    {
        using (_document.History.Batch($"Add {annotation.Tool}")) _document.Add(annotation);
        // The start time is sampled after the annotation is added and clamped to the recording's
        // length.
        _start[annotation.Id] = Clamp(_currentPosition());
        Refresh();
        Edited?.Invoke(this, EventArgs.Empty);
    }
    public bool UndoLast()
    {
        // Removes the newest annotation straight from the document, outside any History batch; it
        // returns false when there is nothing to remove.
        if (_document.Annotations.Count == 0) return false;
        var last = _document.Annotations[^1];
        _document.Remove(last);
        _start.Remove(last.Id);
        Refresh();
        Edited?.Invoke(this, EventArgs.Empty);
        return true;
    }
    public void CommitText(TextObject text, string typed)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Blank or whitespace-only input removes the placeholder text object and its start time.
        if (string.IsNullOrWhiteSpace(typed))
        {
            _document.Remove(text);
            _start.Remove(text.Id);
        }
        else
        {
            text.Text = typed;
            text.FitToText();
        }
        Refresh();
        Edited?.Invoke(this, EventArgs.Empty);
    }
    public IReadOnlyList<VideoAnnotation> BuildVideoAnnotations() =>
        _document.Annotations.Select(a => new VideoAnnotation { Object = a, Start = _start.TryGetValue(a.Id, out var value) ? value : TimeSpan.Zero, End = _recordingDuration }).ToList();
    public SKPoint ToDocument(Point point) => new((float)(point.X / Scale), (float)(point.Y / Scale));
    public Rect ToControl(SKRect rect) => new(rect.Left * Scale, rect.Top * Scale, rect.Width * Scale, rect.Height * Scale);
    /// <summary>
    /// With a 10 s recording, 12 s becomes 10 s and -1 s becomes 0.
    /// </summary>
    private TimeSpan Clamp(TimeSpan value) => value < TimeSpan.Zero ? TimeSpan.Zero : value > _recordingDuration ? _recordingDuration : value;
    public void ReleaseResources() { _cache?.Dispose(); _cache = null; _document.Dispose(); }
    /// <summary>
    /// Unloading disposes the cache and the document, so later edits or refreshes act on a disposed
    /// document.
    /// </summary>
    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e) { ReleaseResources(); base.OnUnloaded(e); }
}
