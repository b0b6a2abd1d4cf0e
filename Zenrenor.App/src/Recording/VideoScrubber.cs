using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Zenrenor.App.Design;
using Zenrenor.Core.Recording;

namespace Zenrenor.App.Recording;

/// <summary>
/// Timeline bar that maps x across its width linearly onto the plan duration; seeking, trim handles
/// and kept segments all share that mapping.
/// </summary>
public sealed class VideoScrubber : Control
{
    private VideoEditPlan _plan;
    private TimeSpan _position;
    private readonly IBrush _track, _kept, _playhead, _label, _handle, _trimmedAway;

    // Trim region. Defaults keep 100% of the recording.
    private TimeSpan _trimStart;
    private TimeSpan _trimEnd;

    // Hit area half-width of a trim handle, in pixels.
    private const double HandleHitRadius = 10.0;

    // The minimum gap between trim handles. Prevents the
    // range from collapsing to zero.
    public TimeSpan MinimumTrimGap { get; set; } = TimeSpan.FromMilliseconds(200);

    // Pointer state.
    private bool _dragging;             // playhead drag running
    private TrimHandle _draggingHandle; // trim handle drag running
    /// <summary>
    /// Kept separately because the active handle is reset to None before the drag-end event is
    /// raised.
    /// </summary>
    private TrimHandle _lastHandleMoved; // side last changed by handle drag
    private IPointer? _capturedPointer; // captured pointer, used by the test hook

    public VideoScrubber(VideoEditPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        _plan = plan;
        _trimEnd = plan.Duration;
        Height = 44;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        _track = Tokens.FieldBrush;
        _kept = new SolidColorBrush(Tokens.Keep);
        _playhead = Tokens.AccentBrush;
        _label = Tokens.TextMutedBrush;
        _handle = Tokens.AccentBrush;
        _trimmedAway = Tokens.ScrimBrush;
    }

    // Trim bounds, clamped to the plan duration and the minimum gap.
    public TimeSpan TrimStart  { get => _trimStart;  set { var target = ClampTrimStart(value); if (target == _trimStart)  return; _trimStart  = target; InvalidateVisual(); } }
    public TimeSpan TrimEnd    { get => _trimEnd;    set { var target = ClampTrimEnd(value);   if (target == _trimEnd)    return; _trimEnd    = target; InvalidateVisual(); } }

    // Raised while a trim handle is dragged and once when the drag ends.
    public event EventHandler<TrimDragEventArgs>? TrimChanged;

    public VideoEditPlan Plan
    {
        get => _plan;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _plan = value;
            // Assigning Position instead of the field raises PositionChanged when the new plan is
            // shorter.
            if (_position > _plan.Duration) Position = _plan.Duration;
            // Clamp trim bounds to the new duration.
            _trimEnd   = ClampTrimEnd(_trimEnd);
            _trimStart = ClampTrimStart(_trimStart);
            InvalidateVisual();
        }
    }

    public TimeSpan Position
    {
        get => _position;
        set
        {
            var target = value < TimeSpan.Zero ? TimeSpan.Zero : value > _plan.Duration ? _plan.Duration : value;
            if (target == _position) return;
            _position = target;
            // Listeners receive the mapped source time, or zero when ToSource gives null.
            PositionChanged?.Invoke(this, SourcePosition ?? TimeSpan.Zero);
            InvalidateVisual();
        }
    }

    public TimeSpan? SourcePosition => _plan.ToSource(_position);

    // PositionChanged fires on every position change, including while
    // the user drags the playhead.
    public event EventHandler<TimeSpan>? PositionChanged;

    // Separate "scrub committed" event that fires once when a playhead
    // drag ends.
    public bool IsScrubbing => _dragging;
    public event EventHandler<TimeSpan>? ScrubCommitted;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var x = e.GetPosition(this).X;

        var handle = HitTestHandle(x);
        // Handles take priority over seeking, so a press near a handle never moves the playhead.
        if (handle != TrimHandle.None)
        {
            _draggingHandle = handle;
            _lastHandleMoved = handle;
            _capturedPointer = e.Pointer;
            e.Pointer.Capture(this);
            Focus();  // so keyboard shortcuts work while dragging
            return;
        }

        _dragging = true;
        _capturedPointer = e.Pointer;
        e.Pointer.Capture(this);
        Seek(x);
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var x = e.GetPosition(this).X;

        if (_draggingHandle != TrimHandle.None)
        {
            DragHandle(x);
            return;
        }

        if (_dragging)
            Seek(x);
        else
            Cursor = HitTestHandle(x) != TrimHandle.None
                ? new Cursor(StandardCursorType.SizeWestEast)
                : new Cursor(StandardCursorType.Hand);
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_draggingHandle != TrimHandle.None)
        {
            _draggingHandle = TrimHandle.None;
            e.Pointer.Capture(null);
            // Commits the trim with whichever side the drag changed.
            RaiseTrimChanged(true, _lastHandleMoved == TrimHandle.Start);
            return;
        }

        EndPlayheadDrag();
        e.Pointer.Capture(null);
    }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture ends a drag exactly as a release would, so listeners always get the
        // committed event.
        if (_draggingHandle != TrimHandle.None)
        {
            _draggingHandle = TrimHandle.None;
            RaiseTrimChanged(true, _lastHandleMoved == TrimHandle.Start);
            return;
        }
        EndPlayheadDrag();
    }

    private void EndPlayheadDrag()
    {
        if (!_dragging) return;
        _dragging = false;
        ScrubCommitted?.Invoke(this, SourcePosition ?? TimeSpan.Zero);
    }

    // Internal test hook that simulates losing pointer capture.
    internal void LosePointerCaptureForTest() =>
        RaiseEvent(new PointerCaptureLostEventArgs(this, _capturedPointer));

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Shift gives 100 ms steps, otherwise 1 s; Position clamps the result to the duration.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            ? TimeSpan.FromMilliseconds(100)
            : TimeSpan.FromSeconds(1);
        switch (e.Key)
        {
            case Key.Left:  Position -= step; e.Handled = true; break;
            case Key.Right: Position += step; e.Handled = true; break;
            case Key.Home:  Position = TimeSpan.Zero; e.Handled = true; break;
            case Key.End:   Position = _plan.Duration; e.Handled = true; break;
        }
    }

    private void Seek(double x)
    {
        // At least 1 so a control that has not yet been laid out does not divide by zero.
        var width = Math.Max(1, Bounds.Width);
        var ratio = Math.Clamp(x / width, 0, 1);
        Position = TimeSpan.FromTicks((long)(_plan.Duration.Ticks * ratio));
        Focus();  // preserve keyboard control after pointer drag
    }

    // ────────────────────────── Trim handle machinery ──────────────────────────

    // HitTestHandle returns the side of the trim range whose handle
    // is closest to x, or None if neither handle is within the hit radius.
    private TrimHandle HitTestHandle(double x)
    {
        var width = Math.Max(1, Bounds.Width);
        var total = _plan.Duration.Ticks;
        if (total <= 0) return TrimHandle.None;
        // Handle x positions use the same linear mapping as Seek, e.g. a 10 s trim start on a 40 s
        // plan 400 px wide is at 100 px.
        var startX = width * _trimStart.Ticks / total;
        var endX   = width * _trimEnd.Ticks   / total;
        var dStart = Math.Abs(x - startX);
        var dEnd   = Math.Abs(x - endX);
        if (dStart > HandleHitRadius && dEnd > HandleHitRadius) return TrimHandle.None;
        // When both handles are within reach, the closer one wins and a tie goes to Start, so
        // handles that overlap can still be separated.
        return dStart <= dEnd ? TrimHandle.Start : TrimHandle.End;
    }

    // DragHandle moves the named trim handle to the position under x,
    // clamped against the opposite handle and the timeline bounds.
    // The change is reported as uncommitted until the drag ends.
    private void DragHandle(double x)
    {
        var width = Math.Max(1, Bounds.Width);
        var ratio = Math.Clamp(x / width, 0, 1);
        var time = TimeSpan.FromTicks((long)(_plan.Duration.Ticks * ratio));
        // Assigning through the properties applies the gap clamp, so the handle stops short of the
        // other one.
        if (_draggingHandle == TrimHandle.Start) TrimStart = time;
        else                                       TrimEnd   = time;
        RaiseTrimChanged(false, _draggingHandle == TrimHandle.Start);
    }
    private void RaiseTrimChanged(bool committed, bool movedStart)
        => TrimChanged?.Invoke(this, new TrimDragEventArgs(_trimStart, _trimEnd, committed, movedStart));

    // Keep trim boundaries in range and at least MinimumTrimGap apart.
    private TimeSpan ClampTrimStart(TimeSpan requested)
    {
        var lo = TimeSpan.Zero;
        var hi = _trimEnd - MinimumTrimGap;
        // If the end sits closer to zero than the gap, start is pinned at zero instead of going
        // negative.
        if (hi < lo) hi = lo;
        return requested < lo ? lo : requested > hi ? hi : requested;
    }
    private TimeSpan ClampTrimEnd(TimeSpan requested)
    {
        var lo = _trimStart + MinimumTrimGap;
        var hi = _plan.Duration;
        // Near the end of the duration, the end is pinned at the duration even if that makes the
        // gap smaller.
        if (lo > hi) lo = hi;
        return requested < lo ? lo : requested > hi ? hi : requested;
    }

    private enum TrimHandle { None, Start, End }

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width <= 0 || height <= 0) return;

        // Track.
        var track = new Rect(0, 8, width, height - 22);
        context.FillRectangle(_track, track, 4);

        // Kept-segment overlays. Each kept segment except the last is
        // shortened by a small gap to mark the join between segments.
        var total = _plan.Duration.Ticks;
        if (total <= 0) return;
        var cursor = 0L;
        foreach (var kept in _plan.Kept)
        {
            var x0 = width * cursor / total;
            var x1 = width * (cursor + kept.Duration.Ticks) / total;
            // The 2 px gap is left off the segment that reaches the total, so the bar ends flush;
            // Max keeps very short segments at least 1 px wide.
            var pad = cursor + kept.Duration.Ticks < total ? 2 : 0;
            context.FillRectangle(_kept, new Rect(x0, track.Y, Math.Max(1, x1 - x0 - pad), track.Height), 3);
            cursor += kept.Duration.Ticks;
        }

        // Trim dimming: mark off the areas outside the trimmed range.
        var trimStartX = width * _trimStart.Ticks / total;
        var trimEndX   = width * _trimEnd.Ticks   / total;
        // Areas outside the trim range are dimmed; nothing is drawn when a handle sits at the
        // track edge.
        if (trimStartX > track.X) context.FillRectangle(_trimmedAway, new Rect(track.X,        track.Y, trimStartX - track.X,        track.Height), 0);
        if (trimEndX   < track.Right) context.FillRectangle(_trimmedAway, new Rect(trimEndX,        track.Y, track.Right      - trimEndX,        track.Height), 0);

        // Trim handle markers: thin vertical bars at trim boundaries.
        DrawHandle(context, trimStartX, track);
        DrawHandle(context, trimEndX,   track);

        // Playhead.
        var playX = width * _position.Ticks / total;
        context.DrawLine(new Pen(_playhead, 2), new Point(playX, 2), new Point(playX, track.Bottom + 2));

        var text = new FormattedText(Format(_position) + " / " + Format(_plan.Duration),
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            11,
            _label);
        context.DrawText(text, new Point(0, height - 13));
    }

    private void DrawHandle(DrawingContext context, double x, Rect track)
    {
        var bar = new Rect(x - 3, track.Y - 4, 6, track.Height + 8);
        context.FillRectangle(_handle, bar, 2);
    }

    private static string Format(TimeSpan value) =>
        value.TotalHours >= 1
            ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{value.Minutes:00}:{value.Seconds:00}.{value.Milliseconds / 100}";
}
