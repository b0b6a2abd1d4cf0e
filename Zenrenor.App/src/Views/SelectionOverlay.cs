using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Zenrenor.App.Design;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Views;

/// <summary>
/// One overlay per screen: a full-bleed surface showing a frozen still of that screen, ready for
/// the user to drag out a region. Also owns the window picker - hover picks a window to snap to.
/// </summary>
public sealed partial class SelectionOverlay : Control
{
    private readonly Bitmap _backdrop;
    private readonly PhysicalRect _desktop;
    private double _scale;
    private Point? _dragStart;
    private Point _cursor;
    private PhysicalRect _selection;
    private PhysicalRect? _hoverWindow;
    private AspectLock _aspectLock = AspectLock.None;
    private bool _hasSelection;

    public string EscapeHint { get; set; } = "Esc cancels";

    public SelectionOverlay(Bitmap backdrop, PhysicalRect desktop, double scale)
    {
        _backdrop = backdrop;
        _desktop = desktop;
        _scale = scale;
        // Focusable, so Esc and the arrow keys reach the overlay.
        Focusable = true;
        Cursor = new Avalonia.Input.Cursor(StandardCursorType.Cross);
    }

    public event EventHandler<PhysicalRect>? Selected;
    public event EventHandler? Cancelled;

    public event EventHandler<PhysicalRect>? SelectionStarted;

    /// <summary>Finds the window under a physical point, so hovering can offer it as the selection.</summary>
    public Func<int, int, PhysicalRect?>? WindowProbe { get; set; }

    /// <summary>
    /// Every window worth snapping to under a physical point, from the one under the cursor outward,
    /// so ] and [ can step up to the list or panel the window sits in and back down.
    /// </summary>
    public Func<int, int, IReadOnlyList<(PhysicalRect Bounds, string Description)>>? TargetProbe { get; set; }

    /// <summary>Which screen edges of a selection a scrolling capture could still follow.</summary>
    public Func<PhysicalRect, ScrollEdges>? ScrollEdgeProbe { get; set; }

    /// <summary>A drag has produced a selection and the user has picked an edge to follow.</summary>
    public event EventHandler<(PhysicalRect Region, ScrollEdge Edge)>? EdgeChosen;

    /// <summary>True until the user has completed a scrolling capture once.</summary>
    public bool ShowFirstUseHint { get; set; }

    /// <summary>The arrows drawn around a finished selection, for tests and the shell.</summary>
    public IReadOnlyList<ScrollEdgeArrow> Arrows => _arrows;

    /// <summary>The screen edges the current selection could be followed along.</summary>
    public ScrollEdges AvailableEdges => _edges;

    private IReadOnlyList<ScrollEdgeArrow> _arrows = Array.Empty<ScrollEdgeArrow>();

    private ScrollEdges _edges;
    private ScrollEdge? _hoveredArrow;
    private bool _awaitingEdge;

    /// <summary>The hint shown while an edge is being picked, or null when none is.</summary>
    public string? ScrollHintText =>
        !_awaitingEdge
            ? null
            : _edges == ScrollEdges.None
                ? ShowFirstUseHint
                    ? "Scrolling capture follows a page down or across as it scrolls. Nothing under this selection does that - try a browser page or a long list.   ·   drag again, or Esc to cancel"
                    : "Nothing under this selection scrolls, so there is no page to follow. Try a long page or a wide table.   ·   drag again, or Esc to cancel"
                : ShowFirstUseHint
                    ? "Click an arrow to follow the page that way — it will be scrolled and stitched into one image.   ·   Esc cancels"
                    : "Pick a direction   ·   drag again to reframe   ·   Esc cancels";

    const int LoupeZoom = 8;
    const int LoupeSize = 132;

    /// <summary>
    /// Releases every transient the overlay holds - a finished drag - whatever stage it was at, so
    /// a shutter press while the arrows are showing begins a new selection instead of reopening
    /// the old one.
    /// </summary>
    public void ClearSelection()
    {
        // With nothing to clear, this returns early so a repeated call does not force a redraw.
        if (!_hasSelection && !_awaitingEdge)
        {
            return;
        }

        _hasSelection = false;
        _awaitingEdge = false;
        _arrows = Array.Empty<ScrollEdgeArrow>();
        _edges = ScrollEdges.None;
        _hoveredArrow = null;
        InvalidateVisual();
    }

    /// <summary>The target ladder level in force, for restoring it across a fresh overlay.</summary>
    public int TargetLevel { get; private set; }

    /// <summary>Plain description of the ladder item under the cursor, for the status pip.</summary>
    public string? TargetDescription { get; private set; }

    public double Scale
    {
        get => _scale;
        set
        {
            // Changes smaller than 0.0001 are treated as equal, so floating-point noise in the
            // reported scale does not cause redraws.
            if (Math.Abs(_scale - value) < 0.0001)
            {
                return;
            }

            _scale = value;
            InvalidateVisual();
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var point = e.GetPosition(this);

        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        // A click on an arrow follows that page that way; anywhere else it lets the selection
        // go and reframes the capture with a new drag.
        if (_awaitingEdge && ArrowAt(point) is { } arrow)
        {
            EdgeChosen?.Invoke(this, (_selection, arrow.Edge));
            return;
        }

        _dragStart = point;
        // The very first press of a drag: tell listeners where it began, as a 1x1 region at
        // the physical press point. It only marks the spot - not a region to capture.
        if (SelectionStarted is not null)
        {
            // The press point is taken in physical pixels, the same space as every region this
            // overlay reports.
            var (ax, ay) = ToPhysicalPoint(point);
            // Listener exceptions are swallowed so the state reset and pointer capture below still
            // run for this press.
            try
            {
                SelectionStarted(this, new PhysicalRect(ax, ay, 1, 1));
            }
            catch (Exception)
            {
                // A listener's failure must never break drag capture.
            }
        }

        // Any earlier selection, arrows and edge choice are dropped here, so a new drag never
        // inherits them. ClampedAtEdge is reset too, so the edge hint only reflects this drag.
        _hasSelection = false;
        _awaitingEdge = false;
        ClampedAtEdge = false;
        _arrows = Array.Empty<ScrollEdgeArrow>();
        _edges = ScrollEdges.None;
        _hoveredArrow = null;
        // Capturing the pointer keeps move and release events coming while the drag leaves the
        // control, so the release that ends it is always seen.
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    // When set, a drag stops at this surface's edges, and ClampedAtEdge turns on so the hint
    // says why the selection stops growing.
    public bool ClampToSurface { get; set; }
    public bool ClampedAtEdge { get; private set; }

    /// <summary>
    /// True while the pointer is on another surface: this one then leaves out its hover outline,
    /// crosshair, loupe and hint, so only one screen shows them at a time.
    /// </summary>
    public bool PointerElsewhere
    {
        get => _pointerElsewhere;
        set
        {
            if (_pointerElsewhere == value)
            {
                return;
            }

            _pointerElsewhere = value;
            InvalidateVisual();
        }
    }

    private bool _pointerElsewhere;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        _cursor = e.GetPosition(this);

        if (_dragStart is { } start)
        {
            if (ClampToSurface)
            {
                var clamped = new Point(
                    Math.Clamp(_cursor.X, 0, Bounds.Width),
                    Math.Clamp(_cursor.Y, 0, Bounds.Height));
                // The flag stays on for the rest of the drag once the cursor first crosses an
                // edge, even if it comes back inside.
                if (clamped != _cursor)
                {
                    ClampedAtEdge = true;
                }

                _cursor = clamped;
            }

            _selection = ToPhysical(start, _cursor);
            // The lock is applied to the physical rectangle after each move, so the ratio holds in
            // pixels rather than control units.
            if (_aspectLock != AspectLock.None)
            {
                _selection = _selection.WithAspectRatio(RatioFor(_aspectLock));
            }

            _hasSelection = true;
        }
        else if (_awaitingEdge)
        {
            // Hovering an arrow badges it and swaps the crosshair for a pointing hand, so
            // the edges read as the choices they are rather than decoration at the corners.
            _hoveredArrow = ArrowAt(_cursor)?.Edge;
            Cursor = new Avalonia.Input.Cursor(_hoveredArrow is null ? StandardCursorType.Cross : StandardCursorType.Hand);
        }
        else
        {
            var (x, y) = ToPhysicalPoint(_cursor);
            RefreshTarget(x, y);
        }

        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // Capture is released before the early return, so a release without a drag in progress
        // still frees the pointer.
        e.Pointer.Capture(null);
        if (_dragStart is null)
        {
            return;
        }

        _dragStart = null;

        // A drag under 3 physical pixels either way counts as a click, not a region, so a press
        // with a slight wobble still snaps to the hovered target rather than taking a sliver.
        if (!_hasSelection || _selection.Width < 3 || _selection.Height < 3)
        {
            // A bare click snaps to whatever the hover ladder is sitting on now.
            if (_hoverWindow is { IsEmpty: false } hover)
            {
                Commit(hover);
                return;
            }

            _hasSelection = false;
            InvalidateVisual();
            return;
        }

        Commit(_selection);
    }

    /// <summary>
    /// Takes a chosen region: without a scroll edge probe it is selected at once; otherwise the
    /// overlay asks which edges it could be followed along and shows an arrow for each.
    /// </summary>
    private void Commit(PhysicalRect region)
    {
        // With no probe there are no edges to offer, so the region is reported at once and no
        // arrows are shown.
        if (ScrollEdgeProbe is null)
        {
            Selected?.Invoke(this, region);
            return;
        }

        _selection = region;
        _hasSelection = true;
        _awaitingEdge = true;
        _hoveredArrow = null;

        // A result of None still enters edge-picking. The hint then explains there is nothing to
        // follow, and Enter commits the region again.
        _edges = ScrollEdgeProbe(region);
        // The arrows are laid out around the selection in control space, the same space clicks
        // are tested in.
        var controlRect = ToControlRect(region);
        _arrows = ScrollEdgeArrowLayout.Layout(
            controlRect,
            new Rect(0, 0, Bounds.Width, Bounds.Height),
            _edges);

        InvalidateVisual();
    }

    private ScrollEdgeArrow? ArrowAt(Point point)
    {
        foreach (var arrow in _arrows)
        {
            if (arrow.Contains(point))
            {
                return arrow;
            }
        }

        return null;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Cancelled?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            // Enter re-runs Commit, so with a probe set it lays out the arrows again rather than
            // raising Selected.
            case Key.Enter when _hasSelection && !_selection.IsEmpty:
                Commit(_selection);
                e.Handled = true;
                return;
            // Stepping is blocked mid-drag, because the ladder describes the hover target and
            // changing it would not affect the drag.
            case Key.OemCloseBrackets when _dragStart is null:
                StepTarget(1);
                e.Handled = true;
                return;
            case Key.OemOpenBrackets when _dragStart is null:
                StepTarget(-1);
                e.Handled = true;
                return;
        }

        if (_awaitingEdge)
        {
            var edge = e.Key switch
            {
                Key.Up => (ScrollEdge?)ScrollEdge.Up,
                Key.Down => ScrollEdge.Down,
                Key.Left => ScrollEdge.Left,
                Key.Right => ScrollEdge.Right,
                _ => null,
            };

            // Arrow keys map to edges only when that edge is offered. Any other key is swallowed
            // here, so nudging is disabled while arrows are showing.
            if (edge is { } chosen && _edges.Includes(chosen))
            {
                EdgeChosen?.Invoke(this, (_selection, chosen));
                e.Handled = true;
            }

            return;
        }

        // Ctrl moves by 10 physical pixels per press, otherwise by 1. Shift turns a move into a
        // resize of the right and bottom edges.
        var step = (e.KeyModifiers & KeyModifiers.Control) != 0 ? 10 : 1;
        var resize = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        var nudged = e.Key switch
        {
            Key.Left => Nudge(-step, 0, resize),
            Key.Right => Nudge(step, 0, resize),
            Key.Up => Nudge(0, -step, resize),
            Key.Down => Nudge(0, step, resize),
            _ => false,
        };

        if (nudged)
        {
            e.Handled = true;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Looks up the target under a physical point: the level in force from the ladder probe,
    /// or the single window from the window probe when no ladder is supplied.
    /// </summary>
    private void RefreshTarget(int x, int y)
    {
        if (TargetProbe is null)
        {
            _hoverWindow = WindowProbe?.Invoke(x, y);
            TargetDescription = null;
            return;
        }

        var levels = TargetProbe(x, y);
        if (levels.Count == 0)
        {
            _hoverWindow = null;
            TargetDescription = null;
            return;
        }

        // The level is kept across moves, but a point with fewer levels would index past the end,
        // so it is pulled back to the outermost one. For example, level 3 over a point with two
        // levels shows level 1, "(2 of 2)". The stored level really drops, so moving back does not
        // restore 3.
        if (TargetLevel >= levels.Count)
        {
            TargetLevel = levels.Count - 1;
        }

        var current = levels[TargetLevel];
        _hoverWindow = current.Bounds;
        TargetDescription = levels.Count > 1
            ? $"{current.Description}  ({TargetLevel + 1} of {levels.Count})"
            : current.Description;
    }

    /// <summary>
    /// Steps the target ladder by the given number of levels at the same physical point,
    /// never below level 0, the window under the cursor.
    /// </summary>
    public void StepTarget(int delta)
    {
        var (x, y) = ToPhysicalPoint(_cursor);
        // Only the lower bound is enforced here; the upper one is applied by RefreshTarget against
        // the list at this point, so ] pressed past the outermost level stays on it.
        TargetLevel = Math.Max(0, TargetLevel + delta);
        RefreshTarget(x, y);
        InvalidateVisual();
    }

    /// <summary>Moves or resizes the existing selection by the given amount; returns whether it handled.</summary>
    private bool Nudge(int dx, int dy, bool resizing)
    {
        if (!_hasSelection)
        {
            return false;
        }

        // Resizing keeps width and height at 1 or more, so shrinking never reaches an empty or
        // negative rectangle. Moving is not bounded to the surface.
        _selection = resizing
            ? _selection with
            {
                Width = Math.Max(1, _selection.Width + dx),
                Height = Math.Max(1, _selection.Height + dy),
            }
            : _selection with { X = _selection.X + dx, Y = _selection.Y + dy };
        return true;
    }

    /// <summary>
    /// Held modifiers are the lock: hold Ctrl for 16:9, Shift for a square, Ctrl+Shift for 4:3. They
    /// apply while held and fall off when released - a toggle would leave a stale lock on the next drag.
    /// </summary>
    public void SetAspectLock(KeyModifiers modifiers)
    {
        // Only these exact combinations map to a lock. Any other modifier, such as Alt, clears the
        // lock.
        _aspectLock = modifiers switch
        {
            KeyModifiers.Shift => AspectLock.Square,
            KeyModifiers.Control => AspectLock.Widescreen,
            KeyModifiers.Control | KeyModifiers.Shift => AspectLock.Classic,
            _ => AspectLock.None,
        };
    }

    /// <summary>
    /// For None the ratio is 0, but it is never used, because the caller skips locking when the
    /// mode is None.
    /// </summary>
    private static double RatioFor(AspectLock lockMode) => lockMode switch
    {
        AspectLock.Square => 1.0,
        AspectLock.Widescreen => 16.0 / 9.0,
        AspectLock.Classic => 4.0 / 3.0,
        _ => 0,
    };

    private enum AspectLock
    {
        None,
        Square,
        Widescreen,
        Classic,
    }

    public override void Render(DrawingContext context)
    {
        var full = new Rect(0, 0, Bounds.Width, Bounds.Height);
        context.DrawImage(_backdrop, full);

        // The hover outline only shows when there is no selection and the pointer is on this
        // surface, so it can point at the window a click would snap to.
        var showWindow = !_pointerElsewhere && _hoverWindow is { IsEmpty: false };
        // A live selection outranks the hover outline. The outline is used only when there is no
        // selection, and not on a surface the pointer has left.
        var selectionRect = _hasSelection && !_selection.IsEmpty
            ? ToControlRect(_selection)
            : showWindow ? ToControlRect(_hoverWindow!.Value) : (Rect?)null;

        DrawDimming(context, full, selectionRect);

        if (selectionRect is { } rect)
        {
            var accent = new SolidColorBrush(Tokens.SelectionOverlayAccent);
            context.DrawRectangle(new Pen(accent, 1.5), rect);
            DrawSizeLabel(context, rect);

            if (_hasSelection)
            {
                DrawHandles(context, rect, accent);
            }
        }

        DrawScrollEdgeArrows(context);

        // Chrome about this display doesn't belong on the surface the pointer is not on; only the
        // selection (above) is wanted everywhere.
        if (_pointerElsewhere)
        {
            return;
        }

        DrawCrosshair(context, full);
        DrawLoupe(context);
        DrawHint(context, full);
    }

    private void DrawScrollEdgeArrows(DrawingContext context)
    {
        if (_arrows.Count == 0)
        {
            return;
        }

        var accent = Tokens.SelectionOverlayAccent;
        foreach (var arrow in _arrows)
        {
            var hovered = _hoveredArrow == arrow.Edge;
            var radius = arrow.Bounds.Width / 2;
            var fill = new SolidColorBrush(hovered ? accent : Color.FromArgb(235, 22, 22, 27));
            var ring = new Pen(new SolidColorBrush(hovered ? Colors.White : accent), hovered ? 2.0 : 1.5);

            context.DrawEllipse(fill, ring, arrow.Centre, radius, radius);
            DrawChevron(context, arrow.Edge, arrow.Centre, hovered);
        }
    }

    private static void DrawChevron(DrawingContext context, ScrollEdge edge, Point centre, bool hovered)
    {
        // The chevron stays white either way, so it reads against both the dark and the accent fill.
        var stroke = new Pen(hovered ? Brushes.White : Brushes.White, 2.4)
        {
            LineCap = PenLineCap.Round,
        };

        var (point, left, right) = edge switch
        {
            ScrollEdge.Up => (new Point(centre.X, centre.Y - 5.5), new Point(centre.X - 5.5, centre.Y + 3.3), new Point(centre.X + 5.5, centre.Y + 3.3)),
            ScrollEdge.Down => (new Point(centre.X, centre.Y + 5.5), new Point(centre.X - 5.5, centre.Y - 3.3), new Point(centre.X + 5.5, centre.Y - 3.3)),
            ScrollEdge.Left => (new Point(centre.X - 5.5, centre.Y), new Point(centre.X + 3.3, centre.Y - 5.5), new Point(centre.X + 3.3, centre.Y + 5.5)),
            _ => (new Point(centre.X + 5.5, centre.Y), new Point(centre.X - 3.3, centre.Y - 5.5), new Point(centre.X - 3.3, centre.Y + 5.5)),
        };

        context.DrawLine(stroke, left, point);
        context.DrawLine(stroke, right, point);
    }

    private static void DrawDimming(DrawingContext context, Rect full, Rect? clear)
    {
        var dim = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));
        if (clear is not { } selection)
        {
            context.FillRectangle(dim, full);
            return;
        }

        // Four strips around the selection rather than punching a hole.
        context.FillRectangle(dim, new Rect(0, 0, full.Width, selection.Top));
        context.FillRectangle(dim, new Rect(0, selection.Bottom, full.Width, full.Height - selection.Bottom));
        context.FillRectangle(dim, new Rect(0, selection.Top, selection.Left, selection.Height));
        context.FillRectangle(dim, new Rect(selection.Right, selection.Top, full.Width - selection.Right, selection.Height));
    }

    private void DrawCrosshair(DrawingContext context, Rect full)
    {
        // The crosshair and loupe are for aiming the first corner, so they are hidden once a
        // selection exists.
        if (_hasSelection)
        {
            return;
        }

        var line = new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 1);
        context.DrawLine(line, new Point(0, _cursor.Y), new Point(full.Width, _cursor.Y));
        context.DrawLine(line, new Point(_cursor.X, 0), new Point(_cursor.X, full.Height));
    }

    private static void DrawHandles(DrawingContext context, Rect area, IBrush accent)
    {
        var white = Brushes.White;
        Point[] points =
        {
            new(area.Left, area.Top), new(area.Right, area.Top),
            new(area.Left, area.Bottom), new(area.Right, area.Bottom),
        };

        foreach (var point in points)
        {
            var square = new Rect(point.X - 3, point.Y - 3, 6, 6);
            context.FillRectangle(white, square);
            context.DrawRectangle(new Pen(accent, 1), square);
        }
    }

    private void DrawSizeLabel(DrawingContext context, Rect area)
    {
        // The label shows physical pixel sizes from the stored rectangles, not the scaled control
        // size.
        var text = _hasSelection
            ? $"{_selection.Width} x {_selection.Height}"
            : _hoverWindow is { } window ? $"{window.Width} x {window.Height}" : string.Empty;
        if (text.Length == 0)
        {
            return;
        }

        var formatted = Label(text);
        var x = area.Left;
        var y = area.Top - formatted.Height - 8;
        // Near the top of the surface the pill would be clipped, so it is drawn just inside the
        // selection's top edge instead.
        if (y < 4)
        {
            // Inside the top edge rather than clipped off it.
            y = area.Top + 6;
        }

        var pill = new Rect(x, y, formatted.Width + 12, formatted.Height + 6);
        context.FillRectangle(new SolidColorBrush(Color.FromArgb(220, 20, 20, 24)), pill, 4);
        context.DrawText(formatted, new Point(x + 6, y + 3));
    }

    /// <summary>
    /// Magnifier tracking the cursor, with the physical coordinates under it.
    /// </summary>
    private void DrawLoupe(DrawingContext context)
    {
        if (_hasSelection)
        {
            return;
        }

        // Sampled from the frozen backdrop, not the live pixels.
        const double factor = (double)LoupeSize / LoupeZoom;
        // Control units and backdrop pixels differ when the backdrop is at physical resolution, so
        // the sample rectangle is scaled by the ratio. With a zero-sized control the ratio falls
        // back to 1 so nothing divides by zero.
        var scaleX = Bounds.Width > 0 ? _backdrop.Size.Width / Bounds.Width : 1;
        var scaleY = Bounds.Height > 0 ? _backdrop.Size.Height / Bounds.Height : 1;
        var source = new Rect(
            (_cursor.X - factor / 2.0) * scaleX,
            (_cursor.Y - factor / 2.0) * scaleY,
            factor * scaleX,
            factor * scaleY);

        const int loupe = LoupeSize;
        var offset = 24.0;
        var x = _cursor.X + offset;
        var y = _cursor.Y + offset;
        // The loupe sits below right of the cursor and flips to the opposite side on each axis on
        // its own, so near a corner it moves diagonally across the cursor.
        if (x + loupe > Bounds.Width)
        {
            x = _cursor.X - loupe - offset;
        }

        // The extra 26 leaves room for the coordinate label under the frame; the backing panel
        // reaches 32 below the frame, so the test flips the loupe above the cursor before the
        // label would run off the bottom.
        if (y + loupe + 26 > Bounds.Height)
        {
            y = _cursor.Y - loupe - offset - 26;
        }

        var frame = new Rect(x, y, loupe, loupe);
        context.FillRectangle(new SolidColorBrush(Color.FromArgb(230, 16, 16, 20)), new Rect(frame.X - 3, frame.Y - 3, frame.Width + 6, frame.Height + 32), 6);

        using (context.PushClip(frame))
        {
            context.DrawImage(_backdrop, source, frame);
        }

        context.DrawRectangle(new Pen(new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)), 1), frame);

        var center = frame.Center;
        const double marker = 4;
        context.DrawRectangle(
            new Pen(new SolidColorBrush(Tokens.SelectionOverlayAccent), 1),
            new Rect(center.X - marker, center.Y - marker, marker * 2, marker * 2));

        var (px, py) = ToPhysicalPoint(_cursor);
        var label = Label($"{px}, {py}   press C to copy colour", 11);
        context.DrawText(label, new Point(frame.X, frame.Bottom + 6));
    }

    private void DrawHint(DrawingContext context, Rect full)
    {
        // The scroll hint takes priority over everything else. The clamp message shows only during
        // a drag, and the ladder hint only when a target has a description.
        var text = ScrollHintText ?? (_dragStart is not null && ClampedAtEdge
            ? "Selection stays on this screen   ·   " + EscapeHint
            : (TargetDescription is { Length: > 0 } target
                ? target + "   ·   [ ] step in and out   ·   click to grab it   ·   " + EscapeHint
                : "Drag to select   ·   click a window to grab it   ·   Shift 1:1   Ctrl 16:9   ·   arrows nudge   ·   " + EscapeHint));
        var formatted = Label(text, 12);
        var x = (full.Width - formatted.Width) / 2;
        var y = full.Height - formatted.Height - 28;
        var pill = new Rect(x - 14, y - 8, formatted.Width + 28, formatted.Height + 16);
        context.FillRectangle(new SolidColorBrush(Color.FromArgb(210, 16, 16, 20)), pill, 8);
        context.DrawText(formatted, new Point(x, y));
    }

    private static FormattedText Label(string text, double size = 13) => new(
        text,
        System.Globalization.CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight,
        Typeface.Default,
        size,
        Brushes.White);
}
