/*
 * Keeps a bar window on a chosen monitor. The bar is either docked against a work-area edge at a
 * fractional offset or floats at stored coordinates, and with auto-hide its content is swapped for
 * a thin sliver that sits flush against that edge. Pointer enter and exit start debounced expand
 * and collapse timers. Each window move restarts a settle timer, whose tick decides whether the
 * final position is docked or floating and writes it to the settings store. Position and
 * PositionSliver turn the stored settings back into a window position; all pixel maths uses
 * physical pixels, so DIP bounds and constants are multiplied by the monitor's scale factor.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Zenrenor.App.Settings;
using Zenrenor.Capture;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Views;

/// <summary>
/// Places the floating bar's window and slides it to a thin sliver.
/// </summary>
public sealed class BarDock : IDisposable
{
    /// <summary>
    /// In DIPs and scaled per monitor; only the Top and Bottom placements in PlaceAgainstEdge use
    /// it, while Left and Right sit flush.
    /// </summary>
    private const int EdgeMargin = 24;
    /// <summary>
    /// In DIPs; a settled position whose nearest work-area edge is within this distance (scaled) is
    /// treated as docked to that edge.
    /// </summary>
    private const int SnapDistance = 48;

    private readonly Window _bar;
    private readonly IDisplayTopology _topology;
    private readonly SettingsStore _settings;
    private readonly Control _fullContent;
    private readonly Control _sliverContent;

    /// <summary>
    /// These three intervals are only defaults: ApplyTimings replaces the collapse and expand
    /// intervals from settings, while the settle interval stays fixed.
    /// </summary>
    private readonly DispatcherTimer _collapseTimer;
    private readonly DispatcherTimer _expandTimer;
    private readonly DispatcherTimer _positionSettled;

    private bool _collapsed;
    /// <summary>
    /// True only while this class writes _bar.Position itself, so OnPositionChanged and
    /// OnSizeChanged can ignore moves it caused.
    /// </summary>
    private bool _applying;
    private bool _disposed;
    private bool _menuIsOpen;

    public BarDock(Window bar, IDisplayTopology topology, SettingsStore settings,
        Control fullContent, Control sliverContent)
    {
        _bar = bar;
        _topology = topology;
        _settings = settings;
        _fullContent = fullContent;
        _sliverContent = sliverContent;

        _collapseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _collapseTimer.Tick += (_, _) => { _collapseTimer.Stop(); Collapse(); };

        _expandTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _expandTimer.Tick += (_, _) => { _expandTimer.Stop(); Expand(); };

        _positionSettled = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _positionSettled.Tick += (_, _) => { _positionSettled.Stop(); RememberPosition(); };

        _bar.PointerEntered += OnPointerEntered;
        _bar.PointerExited += OnPointerExited;
        _bar.PositionChanged += OnPositionChanged;
        _bar.SizeChanged += OnSizeChanged;
        _topology.Changed += OnDisplaysChanged;
        _settings.Changed += OnSettingsChanged;
    }

    /// <summary>While a capture is in flight the bar must not hide.</summary>
    public bool IsBusy { get; set; }

    /// <summary>
    /// True while the tray menu is open. Keeps the bar from collapsing; setting it true
    /// cancels any pending collapse.
    /// </summary>
    public bool MenuIsOpen
    {
        get => _menuIsOpen;
        set
        {
            _menuIsOpen = value;
            // Setting false does not restart the collapse timer; the bar collapses only on a later
            // pointer exit or an explicit Collapse call.
            if (value) _collapseTimer.Stop();
        }
    }

    public bool IsCollapsed => _collapsed;

    /// <summary>Move the bar to a monitor, keeping its edge relationship, and persist it.</summary>
    public bool MoveTo(string monitorId)
    {
        var monitor = _topology.Monitors.FirstOrDefault(m => m.Id == monitorId);
        if (monitor is null) return false;

        // A floating bar is given the Top edge, so Position places it from the new monitor's work
        // area rather than at absolute floating coordinates.
        var edge = _settings.Current.Bar.Edge == DockEdge.None
            ? DockEdge.Top
            : _settings.Current.Bar.Edge;

        _settings.Update(current => current with
        {
            Bar = current.Bar with { MonitorId = monitor.Id, Edge = edge },
        });

        // A collapsed bar keeps its sliver content, so it is re-placed as a sliver rather than at
        // full size.
        if (_collapsed) PositionSliver(); else Position();
        return true;
    }

    /// <summary>
    /// Move the bar to the monitor under a physical point — drag-to-another-screen.
    /// Falls back to the primary monitor.
    /// </summary>
    public bool MoveToScreenAt(int x, int y)
    {
        // Falls back to the primary monitor when no monitor is near the point; returns false only
        // if neither exists or MoveTo rejects the id.
        var monitor = WindowPlacement.MonitorNear(_topology, x, y) ?? _topology.Primary;
        return monitor is not null && MoveTo(monitor.Id);
    }

    /// <summary>
    /// Apply placement and the auto-hide setting. Hides an already-visible bar at once when
    /// auto-hide is on.
    /// </summary>
    public void Apply()
    {
        var settings = _settings.Current.Bar;
        ApplyTimings(settings);

        // Before the first layout, Bounds are zero and the pixel sizes would be zero, so the work
        // is deferred until layout gives the window a size.
        if (_bar.Bounds.Width <= 0 || _bar.Bounds.Height <= 0)
        {
            _bar.LayoutUpdated += OnFirstLayout;
            return;
        }

        // The pointer and menu checks keep the bar from hiding while it is being used; otherwise
        // it is only placed.
        if (settings.AutoHide && !_collapsed && !_bar.IsPointerOver && !_menuIsOpen)
            Collapse();
        else
            Position();
    }

    private void OnFirstLayout(object? sender, EventArgs e)
    {
        // LayoutUpdated can fire several times before the window has a width, so the handler stays
        // attached until one pass reports a size.
        if (_bar.Bounds.Width <= 0) return; // not sized yet; wait for the next pass
        _bar.LayoutUpdated -= OnFirstLayout;
        Apply();
    }

    private void ApplyTimings(BarSettings bar)
    {
        // Zero or negative delays from settings become 1 ms, so each interval stays positive.
        _collapseTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, bar.CollapseDelayMilliseconds));
        _expandTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, bar.ExpandDelayMilliseconds));
    }

    private void Position()
    {
        var settings = _settings.Current.Bar;
        var monitor = FindMonitor(settings.MonitorId);
        if (monitor is null) return;

        var area = monitor.WorkArea;
        var scale = monitor.ScaleFactor;
        // Bounds are in DIPs; for example, 400 wide at scale 1.5 gives 600 physical pixels, the
        // unit the work area uses.
        var width = (int)Math.Round(_bar.Bounds.Width * scale);
        var height = (int)Math.Round(_bar.Bounds.Height * scale);
        // Nothing is moved until layout has produced a size, because an unsized bar would be
        // placed at the wrong offset.
        if (width <= 0 || height <= 0) return;

        var margin = (int)Math.Round(EdgeMargin * scale);
        var target = PlaceAgainstEdge(area, settings.Edge, settings.EdgePosition, width, height,
            margin, settings.FloatingX, settings.FloatingY);

        _applying = true;
        // Clamp keeps the whole bar inside the work area even when the floating coordinates or a
        // changed monitor would push it off; the finally block clears _applying even if the
        // assignment throws.
        try { _bar.Position = WindowPlacement.ToWindow(Clamp(target, width, height, monitor), monitor); }
        finally { _applying = false; }
    }

    /// <summary>Pure geometry: where the bar sits against an edge of a work area.</summary>
    internal static PixelPoint PlaceAgainstEdge(
        PhysicalRect area, DockEdge edge, double edgePosition,
        int width, int height, int margin, int floatingX, int floatingY) => edge switch
    {
        DockEdge.Left => new PixelPoint(area.Left, Along(area.Top, area.Height, height, edgePosition)),
        DockEdge.Right => new PixelPoint(area.Right - width, Along(area.Top, area.Height, height, edgePosition)),
        DockEdge.Top => new PixelPoint(Along(area.Left, area.Width, width, edgePosition), area.Top + margin),
        DockEdge.Bottom => new PixelPoint(Along(area.Left, area.Width, width, edgePosition), area.Bottom - height - margin),
        _ => new PixelPoint(floatingX, floatingY),
    };

    /// <summary>
    /// The fraction picks the bar's offset within the free run of the edge; for example, start 0,
    /// length 1920, size 400 and fraction 0.5 gives 0 + round(1520 × 0.5) = 760. Out-of-range
    /// fractions are clamped to 0..1.
    /// </summary>
    private static int Along(int start, int length, int size, double fraction)
        => start + (int)Math.Round((length - size) * Math.Clamp(fraction, 0, 1));

    private static PixelPoint Clamp(PixelPoint position, int width, int height, MonitorInfo monitor)
    {
        // Math.Max keeps the upper bound at least the lower bound when the bar is larger than the
        // work area, because Math.Clamp throws if min exceeds max; in that case the bar pins to
        // the left or top.
        var r = monitor.WorkArea;
        return new PixelPoint(
            Math.Clamp(position.X, r.Left, Math.Max(r.Left, r.Right - width)),
            Math.Clamp(position.Y, r.Top, Math.Max(r.Top, r.Bottom - height)));
    }

    private MonitorInfo? FindMonitor(string id)
    {
        if (!string.IsNullOrEmpty(id))
        {
            var match = _topology.Monitors.FirstOrDefault(m => m.Id == id);
            if (match is not null) return match;
        }
        // An empty or stale id falls back to the primary monitor, then to any monitor, so a saved
        // id for a display that has since been unplugged still places the bar.
        return _topology.Primary ?? _topology.Monitors.FirstOrDefault();
    }

    // --- Auto-hide ------------------------------------------------------

    private void OnPointerEntered(object? sender, EventArgs e)
    {
        // Entering cancels a pending collapse, and a collapsed bar expands only after the expand
        // delay, so briefly brushing the sliver does not open it.
        _collapseTimer.Stop();
        if (_collapsed) _expandTimer.Start();
    }

    private void OnPointerExited(object? sender, EventArgs e)
    {
        // Leaving cancels a pending expand; a collapse is scheduled only when auto-hide is on and
        // nothing is holding the bar open.
        _expandTimer.Stop();
        if (!_collapsed && _settings.Current.Bar.AutoHide && !IsBusy && !_menuIsOpen)
            _collapseTimer.Start();
    }

    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        // Moves made by Position and PositionSliver are skipped, so sliding to the sliver is never
        // stored as a user placement.
        if (_applying) return;
        // Only a settled position is remembered — never one caused by collapsing itself.
        _positionSettled.Stop();
        // Restarting on every move debounces a drag; only after the window has been still for the
        // settle interval does RememberPosition run.
        _positionSettled.Start();
    }

    private void OnDisplaysChanged(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => { if (_collapsed) PositionSliver(); else Position(); });

    private void OnSettingsChanged(object? sender, AppSettings e)
        => Dispatcher.UIThread.Post(() => ApplyTimings(e.Bar));

    // --- Persisting position -------------------------------------------

    private void RememberPosition()
    {
        // A collapsed bar sits at its sliver spot, which is not stored as the user's position.
        if (_disposed || _collapsed) return;

        var position = WindowPlacement.FromWindow(_bar.Position);
        var monitor = WindowPlacement.MonitorOfWindow(_topology, _bar.Position);
        if (monitor is null) return;

        var area = monitor.WorkArea;
        var scale = monitor.ScaleFactor;
        var width = (int)Math.Round(_bar.Bounds.Width * scale);
        var height = (int)Math.Round(_bar.Bounds.Height * scale);
        var snap = (int)Math.Round(SnapDistance * scale);

        var dLeft = position.X - area.Left;
        var dRight = area.Right - (position.X + width);
        var dTop = position.Y - area.Top;
        var dBottom = area.Bottom - (position.Y + height);
        // Example: work area 1920×1040 at scale 1.5 (snap 72), bar 400×60 at (700, 30): the gaps
        // are left 700, right 820, top 30 and bottom 950, so the nearest is 30 and the bar docks
        // Top with fraction 700/1520 ≈ 0.46.
        var nearest = Math.Min(Math.Min(dLeft, dRight), Math.Min(dTop, dBottom));

        DockEdge edge;
        double fraction;
        // The comparisons run in the order Left, Right, Top, Bottom, so on a tie the earlier edge
        // wins.
        if (nearest > snap)
        {
            edge = DockEdge.None;
            fraction = 0;
        }
        else if (nearest == dLeft)
        {
            edge = DockEdge.Left;
            fraction = Fraction(position.Y - area.Top, area.Height - height);
        }
        else if (nearest == dRight)
        {
            edge = DockEdge.Right;
            fraction = Fraction(position.Y - area.Top, area.Height - height);
        }
        else if (nearest == dTop)
        {
            edge = DockEdge.Top;
            fraction = Fraction(position.X - area.Left, area.Width - width);
        }
        else
        {
            edge = DockEdge.Bottom;
            fraction = Fraction(position.X - area.Left, area.Width - width);
        }

        // The floating coordinates are stored even when docking, so they hold the last dropped
        // position whichever edge is chosen.
        _settings.Update(current => current with
        {
            Bar = current.Bar with
            {
                Edge = edge,
                EdgePosition = fraction,
                FloatingX = position.X,
                FloatingY = position.Y,
                MonitorId = monitor.Id,
            },
        });

        // Dragging the bar near an edge re-docks it, and while docked its position is derived
        // from the work area (PlaceAgainstEdge), so the drop point does not become the final
        // position. Snap to the edge now rather than waiting for the next resize/layout pass.
        if (edge != DockEdge.None) Position();
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A collapsed bar is placed by PositionSliver, and a floating bar keeps its dropped spot,
        // so only a docked, expanded bar is re-placed when its size changes.
        if (_collapsed || _applying || _settings.Current.Bar.Edge == DockEdge.None) return;
        Position();
    }

    private static double Fraction(int offset, int span)
        => span > 0 ? Math.Clamp((double)offset / span, 0, 1) : 0;

    /// <summary>
    /// Works like RememberPosition without the snap threshold, so it always picks an edge, and it
    /// leaves the floating coordinates untouched; Collapse uses it to give a floating bar an edge
    /// to slide to.
    /// </summary>
    private void SnapToNearestEdge()
    {
        var position = WindowPlacement.FromWindow(_bar.Position);
        var monitor = WindowPlacement.MonitorOfWindow(_topology, _bar.Position);
        if (monitor is null) return;

        var area = monitor.WorkArea;
        var scale = monitor.ScaleFactor;
        var width = (int)Math.Round(_bar.Bounds.Width * scale);
        var height = (int)Math.Round(_bar.Bounds.Height * scale);

        var dLeft = position.X - area.Left;
        var dRight = area.Right - (position.X + width);
        var dTop = position.Y - area.Top;
        var dBottom = area.Bottom - (position.Y + height);
        var nearest = Math.Min(Math.Min(dLeft, dRight), Math.Min(dTop, dBottom));

        DockEdge edge;
        double fraction;
        if (nearest == dLeft) { edge = DockEdge.Left; fraction = Fraction(position.Y - area.Top, area.Height - height); }
        else if (nearest == dRight) { edge = DockEdge.Right; fraction = Fraction(position.Y - area.Top, area.Height - height); }
        else if (nearest == dTop) { edge = DockEdge.Top; fraction = Fraction(position.X - area.Left, area.Width - width); }
        else { edge = DockEdge.Bottom; fraction = Fraction(position.X - area.Left, area.Width - width); }

        _settings.Update(current => current with
        {
            Bar = current.Bar with { Edge = edge, EdgePosition = fraction, MonitorId = monitor.Id },
        });
    }

    // --- Slide ----------------------------------------------------------

    /// <summary>Collapse immediately, even while the menu is open.</summary>
    public void CollapseNow()
    {
        // Clearing the menu flag first lets Collapse pass its menu check; busy, auto-hide off and
        // already-collapsed still block it.
        MenuIsOpen = false;
        Collapse();
    }

    public void Collapse()
    {
        if (_collapsed || IsBusy || _menuIsOpen || !_settings.Current.Bar.AutoHide) return;

        var settings = _settings.Current.Bar;
        if (settings.Edge == DockEdge.None)
        {
            SnapToNearestEdge();
            // Re-read so the edge just written by SnapToNearestEdge is seen; if it is still None,
            // the bar stays expanded.
            settings = _settings.Current.Bar;
            if (settings.Edge == DockEdge.None) return;
        }

        // Set before the content swap, so the SizeChanged that the swap causes is ignored by
        // OnSizeChanged and does not re-place the bar at full size.
        _collapsed = true;
        var thickness = settings.SliverThickness;

        var horizontalLayout = settings.Edge is DockEdge.Top or DockEdge.Bottom;
        if (_sliverContent is Layoutable sizable)
        {
            // Sizes are in DIPs. Along a horizontal edge the sliver is a third of the bar's width
            // but at least 48, for example 600 → 200; along a vertical edge it is three times the
            // bar's height but at least 48.
            sizable.Width = horizontalLayout ? Math.Max(48, _bar.Bounds.Width / 3) : thickness;
            sizable.Height = horizontalLayout ? thickness : Math.Max(48, _bar.Bounds.Height * 3);
        }
        _bar.Content = _sliverContent;
        // Posted at Loaded priority rather than run inline, so the Bounds read by PositionSliver
        // can reflect the sliver content instead of the full bar.
        Dispatcher.UIThread.Post(PositionSliver, DispatcherPriority.Loaded);
    }

    private void PositionSliver()
    {
        var settings = _settings.Current.Bar;
        var monitor = FindMonitor(settings.MonitorId);
        if (monitor is null) return;

        var area = monitor.WorkArea;
        var scale = monitor.ScaleFactor;
        var width = (int)Math.Round(_bar.Bounds.Width * scale);
        var height = (int)Math.Round(_bar.Bounds.Height * scale);

        var edgePos = settings.EdgePosition;
        // Unlike Position, no margin is applied, so the sliver sits flush against the edge; with
        // no edge it stays where the window already is.
        var pos = settings.Edge switch
        {
            DockEdge.Left => new PixelPoint(area.Left, Along(area.Top, area.Height, height, edgePos)),
            DockEdge.Right => new PixelPoint(area.Right - width, Along(area.Top, area.Height, height, edgePos)),
            DockEdge.Top => new PixelPoint(Along(area.Left, area.Width, width, edgePos), area.Top),
            DockEdge.Bottom => new PixelPoint(Along(area.Left, area.Width, width, edgePos), area.Bottom - height),
            _ => WindowPlacement.FromWindow(_bar.Position),
        };

        _applying = true;
        try { _bar.Position = WindowPlacement.ToWindow(pos, monitor); }
        finally { _applying = false; }
    }

    public void Expand()
    {
        if (!_collapsed) return;
        // The flag is cleared before the content swap, so the SizeChanged that follows can
        // re-place the full bar against its edge.
        _collapsed = false;
        _bar.Content = _fullContent;
        // Posted at Loaded priority so Position measures the full content rather than the sliver.
        Dispatcher.UIThread.Post(Position, DispatcherPriority.Loaded);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // RememberPosition also checks this flag, so a settle tick that arrives after disposal
        // writes nothing.
        _disposed = true;

        _collapseTimer.Stop();
        _expandTimer.Stop();
        _positionSettled.Stop();
        _bar.PointerEntered -= OnPointerEntered;
        _bar.PointerExited -= OnPointerExited;
        _bar.PositionChanged -= OnPositionChanged;
        _bar.SizeChanged -= OnSizeChanged;
        _topology.Changed -= OnDisplaysChanged;
        _settings.Changed -= OnSettingsChanged;
    }
}
