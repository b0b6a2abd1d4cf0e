using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;
using Zenrenor.App.Design;
using Zenrenor.Core.Documents;
using Zenrenor.Core.History;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Tools;
using SelectionMode = Zenrenor.Core.Tools.SelectionMode;
using RenderOptions = Zenrenor.Core.Rendering.RenderOptions;

namespace Zenrenor.App.Editor;

/// <summary>The editor's drawing surface: the document flattened through <see cref="ExportRasteriser"/>, the
/// selection and its handles above it, and one pointer gesture per tool turned into <see cref="EditorSession"/>
/// calls. A text edit is a TextBox laid over the object being edited.</summary>
public sealed class EditorCanvas : Canvas
{
    private const double HandleSize = 8;
    private const float RotateGap = 28;

    private enum Gesture { None, Create, Pen, Move, Resize, Rotate, Point, Marquee, Crop, CropResize, PixelArea, Lasso }

    private enum Grip { Resize, Rotate, Start, End, Bend, Tail }

    private readonly record struct Handle(Grip Grip, int Index, SKPoint At);

    // The eight resize handles as sides of the rectangle, clockwise from the top-left corner.
    private static readonly (int X, int Y)[] Sides = [(-1, -1), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0)];

    private readonly EditorSession _session;
    private SKBitmap? _flat;
    private WriteableBitmap? _image;
    private float _renderScale = 1;
    private SKPoint _origin;

    private Gesture _gesture;
    private SKPoint _start, _last;
    private Handle _grip;
    private SKMatrix _inverse = SKMatrix.Identity;
    private SKRect _beforeRect;
    private SKPoint _beforePoint;
    private AnnotationTransform _beforeTransform;
    private SKPoint _moved;
    private readonly List<SKPoint> _points = [];
    private AnnotationObject? _preview;
    private SKRect? _crop;
    private SKRectI _pixelBounds = SKRectI.Empty;
    private ToolKind _lastDrawingTool = ToolKind.Rectangle;

    private readonly Surface _surface;
    private TextBox? _textBox;
    private TextEditRequest? _editing;
    private bool _editingNew;

    public EditorCanvas(EditorSession session)
    {
        _session = session;
        _surface = new Surface(this);
        Children.Add(_surface);
        Focusable = true;
        ClipToBounds = true;
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Cross);
        session.DocumentChanged += (_, _) => Refresh();
        session.DocumentReplaced += (_, _) => { EndTextEditing(commit: false); _crop = null; _gesture = Gesture.None; };
        session.SelectionChanged += (_, _) => _surface.InvalidateVisual();
        session.PixelSelectionChanged += (_, _) =>
        {
            _pixelBounds = session.PixelSelection?.Bounds() ?? SKRectI.Empty;
            _surface.InvalidateVisual();
        };
        session.ToolChanged += (_, _) =>
        {
            EndTextEditing();
            _crop = null;
            if (session.ActiveTool != ToolKind.ColourPicker) _lastDrawingTool = session.ActiveTool;
            _surface.InvalidateVisual();
        };
        session.ViewZoom = Zoom;
        Refresh();
    }

    public double Zoom { get; private set; } = 1;

    /// <summary>The crop waiting for Enter, in document coordinates.</summary>
    public SKRect? PendingCrop
    {
        get => _crop;
        set { _crop = value; _surface.InvalidateVisual(); }
    }

    public bool IsEditingText => _editing is not null;

    public event EventHandler? ZoomChanged;

    public void SetZoom(double zoom)
    {
        zoom = Math.Clamp(zoom, 0.05, 8);
        if (Math.Abs(zoom - Zoom) < 0.0001) return;
        EndTextEditing();
        Zoom = zoom;
        _session.ViewZoom = zoom;
        Refresh();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The largest zoom, at most 100%, at which the whole document fits <paramref name="viewport"/>.</summary>
    public void ZoomToFit(Size viewport)
    {
        if (viewport.Width <= 0 || viewport.Height <= 0) return;
        var doc = _session.Document;
        SetZoom(Math.Min(1, Math.Min((viewport.Width - 24) / doc.Width, (viewport.Height - 24) / doc.Height)));
    }

    /// <summary>Re-flattens the document at the current zoom and redraws.</summary>
    public void Refresh()
    {
        var doc = _session.Document;
        _renderScale = (float)Math.Min(1, Zoom);
        var options = new RenderOptions { Scale = _renderScale, ExpandForAnnotations = false };
        _flat?.Dispose();
        _flat = ExportRasteriser.Render(doc, options);
        var pad = ExportRasteriser.CanvasPadding(doc, options with { Scale = 1 });
        _origin = new SKPoint(pad.Left, pad.Top);
        Width = _flat.Width / _renderScale * Zoom;
        Height = _flat.Height / _renderScale * Zoom;
        _surface.Width = Width;
        _surface.Height = Height;
        Upload();
    }

    // Copies the flattened document into the on-screen bitmap, with the object being drawn on top of it.
    private void Upload()
    {
        if (_flat is null) return;
        var size = new PixelSize(_flat.Width, _flat.Height);
        if (_image is null || _image.PixelSize != size)
        {
            _image?.Dispose();
            _image = new WriteableBitmap(size, new Vector(96, 96), PixelFormat.Rgba8888, AlphaFormat.Premul);
        }
        using (var buffer = _image.Lock())
        {
            var info = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var target = new SKBitmap();
            target.InstallPixels(info, buffer.Address, buffer.RowBytes);
            using var canvas = new SKCanvas(target);
            canvas.Clear();
            canvas.DrawBitmap(_flat, 0, 0);
            if (_preview is not null)
            {
                var doc = _session.Document;
                canvas.Translate(_origin.X * _renderScale, _origin.Y * _renderScale);
                canvas.Scale(_renderScale);
                canvas.Flush();
                _preview.Render(canvas, new RenderContext
                {
                    Backdrop = target,
                    DocumentSize = doc.Size,
                    Metadata = doc.Metadata!,
                    Scale = _renderScale,
                    OriginX = _origin.X * _renderScale,
                    OriginY = _origin.Y * _renderScale,
                });
            }
            canvas.Flush();
        }
        _surface.InvalidateVisual();
    }

    public SKPoint ToDocument(Point point) =>
        new((float)(point.X / Zoom) - _origin.X, (float)(point.Y / Zoom) - _origin.Y);

    public Point ToControl(SKPoint point) => new((point.X + _origin.X) * Zoom, (point.Y + _origin.Y) * Zoom);

    public Rect ToControl(SKRect rect) => new Rect(ToControl(new SKPoint(rect.Left, rect.Top)), ToControl(new SKPoint(rect.Right, rect.Bottom))).Normalize();

    // ---- Drawing ---------------------------------------------------------------------------

    // The picture and the overlays are drawn by a child under any text box, since a panel draws only its children.
    private sealed class Surface(EditorCanvas owner) : Control
    {
        public override void Render(DrawingContext context) => owner.Draw(context);
    }

    private void Draw(DrawingContext context)
    {
        if (_image is not null) context.DrawImage(_image, new Rect(0, 0, Bounds.Width, Bounds.Height));

        var outline = new Pen(Tokens.SelectionOutlineBrush, 1);
        var dashed = new Pen(Tokens.SelectionOutlineBrush, 1, new DashStyle([4, 4], 0));
        foreach (var selected in _session.Selection)
            if (!ReferenceEquals(selected, _editing?.Annotation)) context.DrawRectangle(outline, ToControl(selected.GetBounds()));
        if (_session.Selection.Count == 1 && _editing is null && _gesture is Gesture.None or Gesture.Resize or Gesture.Rotate or Gesture.Point)
            foreach (var handle in HandlesOf(_session.Selection[0])) DrawHandle(context, handle);

        if (!_pixelBounds.IsEmpty) context.DrawRectangle(dashed, ToControl((SKRect)_pixelBounds));

        var area = ToControl(Normalised(_start, _last));
        switch (_gesture)
        {
            case Gesture.Marquee:
                context.DrawRectangle(new SolidColorBrush(Tokens.SelectionOutline, 0.12), dashed, area);
                break;
            case Gesture.PixelArea when _session.ActiveTool == ToolKind.SelectEllipse:
                context.DrawEllipse(null, dashed, area);
                break;
            case Gesture.PixelArea:
                context.DrawRectangle(dashed, area);
                break;
            case Gesture.Lasso when _points.Count > 1:
                for (var i = 1; i < _points.Count; i++) context.DrawLine(dashed, ToControl(_points[i - 1]), ToControl(_points[i]));
                break;
        }

        if (_crop is { } crop)
        {
            var keep = ToControl(crop);
            var shade = new SolidColorBrush(Colors.Black, 0.45);
            var whole = new Rect(Bounds.Size);
            context.FillRectangle(shade, new Rect(0, 0, whole.Width, keep.Top));
            context.FillRectangle(shade, new Rect(0, keep.Bottom, whole.Width, Math.Max(0, whole.Height - keep.Bottom)));
            context.FillRectangle(shade, new Rect(0, keep.Top, keep.Left, keep.Height));
            context.FillRectangle(shade, new Rect(keep.Right, keep.Top, Math.Max(0, whole.Width - keep.Right), keep.Height));
            context.DrawRectangle(outline, keep);
            for (var i = 0; i < Sides.Length; i++) DrawHandle(context, new Handle(Grip.Resize, i, SidePoint(crop, i)));
        }
    }

    private void DrawHandle(DrawingContext context, Handle handle)
    {
        var at = ToControl(handle.At);
        var pen = new Pen(Tokens.SelectionHandleBrush, 1.5);
        if (handle.Grip == Grip.Resize)
            context.DrawRectangle(Tokens.SelectionHandleFillBrush, pen, new Rect(at.X - HandleSize / 2, at.Y - HandleSize / 2, HandleSize, HandleSize));
        else
            context.DrawEllipse(Tokens.SelectionHandleFillBrush, pen, at, HandleSize / 2 + 1, HandleSize / 2 + 1);
    }

    /// <summary>The grips of a selected object, in document coordinates.</summary>
    private IEnumerable<Handle> HandlesOf(AnnotationObject annotation)
    {
        if (annotation.Locked) yield break;
        var m = annotation.Matrix;
        switch (annotation)
        {
            case ArrowObject arrow:
                yield return new Handle(Grip.Start, 0, m.MapPoint(arrow.Start));
                yield return new Handle(Grip.End, 0, m.MapPoint(arrow.End));
                if (arrow.Curved) yield return new Handle(Grip.Bend, 0, m.MapPoint(arrow.Control));
                break;
            case ShapeObject { Kind: ShapeKind.Line } line:
                yield return new Handle(Grip.Start, 0, m.MapPoint(line.LineStart));
                yield return new Handle(Grip.End, 0, m.MapPoint(line.LineEnd));
                break;
            case RectAnnotationObject boxed:
                for (var i = 0; i < Sides.Length; i++) yield return new Handle(Grip.Resize, i, m.MapPoint(SidePoint(boxed.Rect, i)));
                yield return new Handle(Grip.Rotate, 0, m.MapPoint(new SKPoint(boxed.Rect.MidX, boxed.Rect.Top - RotateGap / (float)Zoom)));
                if (boxed is CalloutObject { HasTail: true } callout) yield return new Handle(Grip.Tail, 0, m.MapPoint(callout.Tail));
                break;
        }
    }

    private static SKPoint SidePoint(SKRect rect, int side) => new(
        Sides[side].X < 0 ? rect.Left : Sides[side].X > 0 ? rect.Right : rect.MidX,
        Sides[side].Y < 0 ? rect.Top : Sides[side].Y > 0 ? rect.Bottom : rect.MidY);

    private static SKRect Normalised(SKPoint a, SKPoint b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    private static SKRect MoveSide(SKRect rect, int side, SKPoint to)
    {
        if (Sides[side].X < 0) rect.Left = to.X; else if (Sides[side].X > 0) rect.Right = to.X;
        if (Sides[side].Y < 0) rect.Top = to.Y; else if (Sides[side].Y > 0) rect.Bottom = to.Y;
        return rect.Standardized;
    }

    private Handle? HandleAt(IEnumerable<Handle> handles, Point at)
    {
        foreach (var handle in handles)
        {
            var centre = ToControl(handle.At);
            if (Math.Abs(centre.X - at.X) <= HandleSize && Math.Abs(centre.Y - at.Y) <= HandleSize) return handle;
        }
        return null;
    }

    // ---- Gestures --------------------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        EndTextEditing();
        var position = e.GetPosition(this);
        var at = ToDocument(position);
        var doc = _session.Document;
        var tool = _session.ActiveTool;
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        _start = _last = at;
        _moved = default;

        if (e.ClickCount == 2 && tool is ToolKind.Select or ToolKind.Text && doc.HitTest(at) is { } target && IsTextBearing(target))
        {
            BeginTextEditing(new TextEditRequest(target, position));
            return;
        }

        switch (tool)
        {
            case ToolKind.Select:
                PressSelect(position, at, shift);
                break;
            case ToolKind.Crop:
                if (_crop is { } crop && HandleAt(Enumerable.Range(0, Sides.Length).Select(i => new Handle(Grip.Resize, i, SidePoint(crop, i))), position) is { } side)
                {
                    _grip = side;
                    _gesture = Gesture.CropResize;
                }
                else _gesture = Gesture.Crop;
                break;
            case ToolKind.SelectRectangle or ToolKind.SelectEllipse:
                _gesture = Gesture.PixelArea;
                break;
            case ToolKind.SelectLasso:
                _points.Clear();
                _points.Add(at);
                _gesture = Gesture.Lasso;
                break;
            case ToolKind.SelectWand:
                Mark(mask => mask.AddMagicWand(doc.BaseImage, PixelAt(at), (int)_session.ActiveStyle.FillTolerance, true, ModeFor(e.KeyModifiers)), e.KeyModifiers);
                return;
            case ToolKind.ColourPicker:
                PickColour(at);
                return;
            case ToolKind.Fill:
                FloodFill(at);
                return;
            case ToolKind.Text when doc.HitTest(at) is TextObject existing:
                BeginTextEditing(new TextEditRequest(existing, position));
                return;
            case ToolKind.Pen:
                _points.Clear();
                _points.Add(at);
                _gesture = Gesture.Pen;
                break;
            default:
                if (ToolRegistry.Modes.Contains(tool)) return;
                _gesture = Gesture.Create;
                break;
        }
        e.Pointer.Capture(this);
        _surface.InvalidateVisual();
    }

    private void PressSelect(Point position, SKPoint at, bool shift)
    {
        if (_session.Selection.Count == 1 && HandleAt(HandlesOf(_session.Selection[0]), position) is { } handle)
        {
            var annotation = _session.Selection[0];
            _grip = handle;
            _beforeTransform = annotation.Transform;
            _inverse = annotation.Matrix.TryInvert(out var inverse) ? inverse : SKMatrix.Identity;
            if (annotation is RectAnnotationObject boxed) _beforeRect = boxed.Rect;
            _beforePoint = PointOf(annotation, handle.Grip);
            _gesture = handle.Grip switch { Grip.Resize => Gesture.Resize, Grip.Rotate => Gesture.Rotate, _ => Gesture.Point };
            return;
        }
        if (_session.Document.HitTest(at) is { } hit)
        {
            if (shift || !_session.Selection.Contains(hit)) _session.Select(hit, shift);
            _gesture = _session.Selection.Any(a => a.Locked) ? Gesture.None : Gesture.Move;
            return;
        }
        if (!shift) _session.ClearSelection();
        _gesture = Gesture.Marquee;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_gesture == Gesture.None) return;
        var at = ToDocument(e.GetPosition(this));
        var tool = _session.ActiveTool;
        switch (_gesture)
        {
            case Gesture.Create:
                _last = at;
                _preview = ToolRegistry.Create(tool, _start, at, _session.ActiveStyle, _session.Document, (float)Zoom);
                Upload();
                return;
            case Gesture.Pen:
                _points.Add(at);
                _preview = PenStroke();
                Upload();
                return;
            case Gesture.Move:
                var dx = at.X - _last.X;
                var dy = at.Y - _last.Y;
                foreach (var annotation in _session.Selection) annotation.Translate(dx, dy);
                _moved = new SKPoint(_moved.X + dx, _moved.Y + dy);
                _last = at;
                Refresh();
                return;
            case Gesture.Resize when _session.Selection is [RectAnnotationObject boxed]:
                boxed.Rect = MoveSide(_beforeRect, _grip.Index, _inverse.MapPoint(at));
                Refresh();
                return;
            case Gesture.Rotate when _session.Selection is [var turning]:
                var centre = turning.GetBounds();
                var degrees = (float)(Math.Atan2(at.Y - centre.MidY, at.X - centre.MidX) * 180 / Math.PI) + 90;
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) degrees = MathF.Round(degrees / 15) * 15;
                turning.Transform = _beforeTransform with { Rotation = degrees };
                Refresh();
                return;
            case Gesture.Point when _session.Selection is [var pointed]:
                SetPoint(pointed, _grip.Grip, _inverse.MapPoint(at));
                Refresh();
                return;
            case Gesture.Crop:
                _crop = ClampToImage(Normalised(_start, at));
                break;
            case Gesture.CropResize when _crop is { } crop:
                _crop = ClampToImage(MoveSide(crop, _grip.Index, at));
                break;
            case Gesture.Lasso:
                _points.Add(at);
                break;
        }
        _last = at;
        _surface.InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var gesture = _gesture;
        if (gesture == Gesture.None) return;
        _gesture = Gesture.None;
        _preview = null;
        e.Pointer.Capture(null);
        var at = ToDocument(e.GetPosition(this));
        var doc = _session.Document;
        var area = Normalised(_start, at);
        bool tiny = area.Width < ToolRegistry.MinimumDragSize && area.Height < ToolRegistry.MinimumDragSize;
        switch (gesture)
        {
            case Gesture.Create:
                Create(_session.ActiveTool, at);
                break;
            case Gesture.Pen:
                if (PenStroke() is { } stroke && _points.Count > 1) _session.Add(stroke);
                else Upload();
                break;
            case Gesture.Move:
                _session.RecordMove(_moved.X, _moved.Y);
                if (_moved != default) doc.Touch();
                break;
            case Gesture.Resize when _session.Selection is [RectAnnotationObject boxed]:
                if (boxed.Rect != _beforeRect) _session.RecordResize(boxed, _beforeRect, boxed.Rect);
                doc.Touch();
                break;
            case Gesture.Rotate when _session.Selection is [var turned]:
                if (turned.Transform != _beforeTransform) _session.RecordTransform(turned, _beforeTransform, turned.Transform);
                doc.Touch();
                break;
            case Gesture.Point when _session.Selection is [var pointed]:
                var grip = _grip.Grip;
                _session.RecordPointEdit(_beforePoint, PointOf(pointed, grip), p => SetPoint(pointed, grip, p));
                doc.Touch();
                break;
            case Gesture.Marquee when !tiny:
                _session.SelectMany(doc.HitTest(area).Where(a => !a.Locked), e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                break;
            case Gesture.Crop:
                _crop = tiny ? null : ClampToImage(area);
                break;
            case Gesture.PixelArea when !tiny:
                var pixels = SKRectI.Round(area);
                if (_session.ActiveTool == ToolKind.SelectEllipse) Mark(mask => mask.AddEllipse(pixels, ModeFor(e.KeyModifiers)), e.KeyModifiers);
                else Mark(mask => mask.AddRectangle(pixels, ModeFor(e.KeyModifiers)), e.KeyModifiers);
                break;
            case Gesture.PixelArea:
                if (ModeFor(e.KeyModifiers) == SelectionMode.Replace) _session.ClearPixelSelection();
                break;
            case Gesture.Lasso when _points.Count > 2:
                var lasso = _points.ToList();
                Mark(mask => mask.AddLasso(lasso, ModeFor(e.KeyModifiers)), e.KeyModifiers);
                break;
        }
        _surface.InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_gesture is Gesture.Create or Gesture.Pen) { _gesture = Gesture.None; _preview = null; Upload(); }
    }

    private void Create(ToolKind tool, SKPoint end)
    {
        var annotation = ToolRegistry.Create(tool, _start, end, _session.ActiveStyle, _session.Document, (float)Zoom);
        if (annotation is null) { Upload(); return; }
        if (annotation is TextObject text)
        {
            // A text box joins the document only once something has been typed into it.
            Upload();
            BeginTextEditing(new TextEditRequest(text, null), isNew: true);
            return;
        }
        _session.Add(annotation);
        if (annotation is CalloutObject callout) BeginTextEditing(new TextEditRequest(callout, null));
    }

    private PathObject? PenStroke()
    {
        if (ToolRegistry.Create(ToolKind.Pen, _start, _last, _session.ActiveStyle, _session.Document, (float)Zoom) is not PathObject path) return null;
        path.Points = _points.ToList();
        return path;
    }

    private static SKPoint PointOf(AnnotationObject annotation, Grip grip) => (annotation, grip) switch
    {
        (ArrowObject a, Grip.Start) => a.Start,
        (ArrowObject a, Grip.End) => a.End,
        (ArrowObject a, Grip.Bend) => a.Control,
        (ShapeObject s, Grip.Start) => s.LineStart,
        (ShapeObject s, Grip.End) => s.LineEnd,
        (CalloutObject c, Grip.Tail) => c.Tail,
        _ => default,
    };

    private static void SetPoint(AnnotationObject annotation, Grip grip, SKPoint to)
    {
        switch (annotation, grip)
        {
            case (ArrowObject a, Grip.Start): a.Start = to; break;
            case (ArrowObject a, Grip.End): a.End = to; break;
            case (ArrowObject a, Grip.Bend): a.Control = to; break;
            case (ShapeObject s, Grip.Start or Grip.End): s.MoveLineEndpoint(grip == Grip.Start, to); break;
            case (CalloutObject c, Grip.Tail): c.Tail = to; break;
        }
    }

    // ---- Image tools -------------------------------------------------------------------------

    private SKRect ClampToImage(SKRect rect) =>
        SKRect.Intersect(rect, new SKRect(0, 0, _session.Document.Width, _session.Document.Height));

    /// <summary>Crops the document to the pending crop rectangle.</summary>
    public void CommitCrop()
    {
        if (_crop is not { } crop) return;
        _crop = null;
        _session.Crop(SKRectI.Round(crop));
        _surface.InvalidateVisual();
    }

    public void CancelCrop()
    {
        _crop = null;
        _surface.InvalidateVisual();
    }

    private SKPointI PixelAt(SKPoint at) => new(
        Math.Clamp((int)at.X, 0, _session.Document.Width - 1), Math.Clamp((int)at.Y, 0, _session.Document.Height - 1));

    private static SelectionMode ModeFor(KeyModifiers modifiers) =>
        modifiers.HasFlag(KeyModifiers.Shift) ? SelectionMode.Add
        : modifiers.HasFlag(KeyModifiers.Alt) ? SelectionMode.Subtract
        : SelectionMode.Replace;

    // Replace starts a fresh mask; Add and Subtract work on the one already there.
    private void Mark(Action<SelectionMask> apply, KeyModifiers modifiers)
    {
        var doc = _session.Document;
        var mask = ModeFor(modifiers) != SelectionMode.Replace && _session.PixelSelection is { } current
            ? current
            : new SelectionMask(doc.Width, doc.Height);
        apply(mask);
        _session.SetPixelSelection(mask);
    }

    private void PickColour(SKPoint at)
    {
        var colour = _session.Document.BaseImage.GetPixel(PixelAt(at).X, PixelAt(at).Y);
        EditorLauncher.PickedColours.Remember(colour);
        _session.SetTool(_lastDrawingTool);
        _session.SetActiveStyle(_session.ActiveStyle with { Stroke = colour });
    }

    private void FloodFill(SKPoint at)
    {
        var doc = _session.Document;
        var style = _session.ActiveStyle;
        var mask = new SelectionMask(doc.Width, doc.Height);
        mask.AddMagicWand(doc.BaseImage, PixelAt(at), (int)style.FillTolerance, true, SelectionMode.Replace);
        if (mask.IsEmpty) return;
        doc.History.Execute(new ReplaceBaseImageCommand(doc, mask.FillIn(doc.BaseImage, style.WithOpacity(style.Fill)), "Fill"));
    }

    // ---- Text --------------------------------------------------------------------------------

    internal static bool IsTextBearing(AnnotationObject annotation) =>
        annotation is TextObject or CalloutObject or StepObject or WatermarkObject;

    private static string TextOf(AnnotationObject annotation) => annotation switch
    {
        TextObject t => t.Text,
        CalloutObject c => c.Text,
        StepObject s => s.Label,
        WatermarkObject w => w.Text,
        _ => string.Empty,
    };

    private static void SetText(AnnotationObject annotation, string text)
    {
        switch (annotation)
        {
            case TextObject t: t.Text = text; t.FitToText(); break;
            case CalloutObject c: c.Text = text; c.FitToText(); break;
            case StepObject s: s.Label = text; break;
            case WatermarkObject w: w.Text = text; break;
        }
    }

    /// <summary>Lays a TextBox over the object and puts the caret where the edit started.</summary>
    public void BeginTextEditing(TextEditRequest request, bool isNew = false)
    {
        EndTextEditing();
        var annotation = request.Annotation;
        if (!IsTextBearing(annotation)) return;
        _editing = request;
        _editingNew = isNew;
        var bounds = ToControl(annotation.GetBounds());
        var box = new TextBox
        {
            Text = TextOf(annotation),
            MinWidth = Math.Max(120, bounds.Width),
            MinHeight = Math.Max(32, bounds.Height),
            AcceptsReturn = annotation is not StepObject,
            TextWrapping = TextWrapping.Wrap,
            FontSize = Math.Max(11, annotation.Style.FontSize * Zoom),
            Background = new SolidColorBrush(Tokens.Surface, 0.88),
            Foreground = Tokens.TextBrush,
            BorderBrush = Tokens.SelectionOutlineBrush,
            BorderThickness = new Thickness(1),
        };
        EditorAccessibility.Label(box, "Text", "Type the text, then press Escape or click outside to finish");
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape || (e.Key == Key.Enter && !box.AcceptsReturn)) { EndTextEditing(); Focus(); e.Handled = true; }
        };
        box.LostFocus += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (ReferenceEquals(_textBox, box) && !box.IsFocused) EndTextEditing(); });
        SetLeft(box, bounds.X);
        SetTop(box, bounds.Y);
        _textBox = box;
        Children.Add(box);
        int? caret = null;
        if (request.ClickPoint is { } click && annotation.Matrix.TryInvert(out var inverse))
        {
            var local = inverse.MapPoint(ToDocument(click));
            caret = annotation switch { TextObject t => t.CaretIndexAt(local), CalloutObject c => c.CaretIndexAt(local), _ => null };
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(_textBox, box)) return;
            box.Focus();
            box.CaretIndex = caret ?? box.Text?.Length ?? 0;
        }, Avalonia.Threading.DispatcherPriority.Loaded);
        _surface.InvalidateVisual();
    }

    /// <summary>Commits the open text edit, as one undoable step, or adds a new text object once it has text.</summary>
    public void EndTextEditing(bool commit = true)
    {
        if (_editing is not { } request || _textBox is not { } box) return;
        _editing = null;
        _textBox = null;
        Children.Remove(box);
        if (!commit) return;
        var annotation = request.Annotation;
        var before = TextOf(annotation);
        var after = box.Text ?? string.Empty;
        if (_editingNew)
        {
            if (string.IsNullOrWhiteSpace(after)) { _surface.InvalidateVisual(); return; }
            SetText(annotation, after);
            _session.Add(annotation);
            return;
        }
        if (_session.Document.IndexOf(annotation) >= 0)
            _session.EditProperty(before, after, text => SetText(annotation, text), "Edit text");
        _surface.InvalidateVisual();
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        EndTextEditing();
        base.OnUnloaded(e);
    }
}
