/*
 * Shows an editing window over a shared ToolbarLayout, which is the only place tool order is kept.
 * Every pin, remove, move or reset goes to the layout, whose Changed event rebuilds both panels
 * from scratch. Selection is held as a ToolKind, so it outlives each rebuild. Dragging runs
 * through tunnelling pointer handlers on the window: Press records a tool button, Drag starts a
 * drag after a small movement and captures the pointer, and Drop applies the result. CancelDrag
 * clears that state on every exit path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.Editor;

/// <summary>
/// Pinned tools are visible, ordered, and buttons. Clicking an available tool pins it on the
/// right. Drag and keyboard commands reorder pinned tools in the same surface.
/// </summary>
public sealed class ToolbarCustomisationWindow : Window
{
    readonly ToolbarLayout _layout;
    readonly WrapPanel _pinned = new(), _available = new();
    readonly Border _dropSurface;
    readonly TextBlock _selection = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _hint = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    readonly Button _remove, _left, _right;
    readonly EditorAccessibility.Palette _palette;
    /// <summary>
    /// _pressed, _origin, _dragging and _pointer carry one drag from Press through Drag to Drop.
    /// CancelDrag is what resets them.
    /// </summary>
    ToolKind? _selected; Button? _pressed; Point _origin; bool _dragging; IPointer? _pointer;

    public ToolbarCustomisationWindow(ToolbarLayout layout, EditorAccessibility.Palette palette)
    {
        _layout = layout; _palette = palette;
        Title = "Customise toolbar"; Width = 720; Height = 640; MinWidth = 560; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Background = palette.Panel; Foreground = palette.Text; FontSize = 13;

        // Hiding raises Changed, and the rebuild moves the tool into the available panel. The
        // selection then no longer matches a pinned tool, so the command buttons disable
        // themselves.
        _remove = Command("Remove", () => { if (_selected is { } t) _layout.Hide(t); });
        _left = Command("Move left", () => Move(-1));
        _right = Command("Move right", () => Move(1));
        var done = Command("Done", Close); done.Classes.Add("primary");
        EditorAccessibility.AsToolbarGroup(_pinned, "Your toolbar");
        EditorAccessibility.AsToolbarGroup(_available, "Available tools");

        _dropSurface = new Border
        {
            Padding = new Thickness(8), BorderThickness = new Thickness(1), BorderBrush = palette.Border,
            Background = palette.Field, CornerRadius = new CornerRadius(8), MinHeight = 76,
            Child = new ScrollViewer { Content = _pinned, MaxHeight = 128, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
        };
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(16),
            Children =
            {
                new StackPanel { Spacing = 8, Children =
                {
                    new TextBlock { Text = "Make the toolbar yours", FontSize = 16, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    new TextBlock { Text = "Click an available tool to pin it, or drag it into Your toolbar. Drag pinned tools to reorder them.", TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = "Your toolbar", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    _dropSurface,
                    new WrapPanel { Children = { _selection, _left, _right, _remove } },
                    new TextBlock { Text = "Available tools", FontWeight = Avalonia.Media.FontWeight.SemiBold }
                } }
            }
        };
        foreach (var button in new[] { _left, _right, _remove }) { button.Margin = new Thickness(8, 0, 0, 0); }
        var available = new ScrollViewer { Content = _available, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Margin = new Thickness(0, 8, 0, 8) };
        Grid.SetRow(available, 1); Grid.SetRow(_hint, 2);
        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        Grid.SetRow(footer, 3);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(Command("Reset toolbar", _layout.Reset)); buttons.Children.Add(done);
        DockPanel.SetDock(buttons, Dock.Right); footer.Children.Add(buttons);
        footer.Children.Add(new TextBlock { Text = "Changes save automatically", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(available); content.Children.Add(_hint); content.Children.Add(footer);
        Content = content;

        // Unsubscribing on close stops the layout from rebuilding a closed window and from holding
        // a reference to it through its handler list.
        _layout.Changed += LayoutChanged; Closed += (_, _) => _layout.Changed -= LayoutChanged;
        // Tunnel routing lets the window see presses, moves and releases before the tool buttons
        // react to them.
        AddHandler(PointerPressedEvent, Press, RoutingStrategies.Tunnel, false);
        AddHandler(PointerMovedEvent, Drag, RoutingStrategies.Tunnel, false);
        AddHandler(PointerReleasedEvent, Drop, RoutingStrategies.Tunnel, false);
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape) { return; }
            // Escape first abandons a pending press or drag. It closes the window only when
            // nothing is pressed.
            if (_pressed is not null) { CancelDrag(); e.Handled = true; }
            else { Close(); }
        }, RoutingStrategies.Tunnel, false);
        // If capture is taken away while the window holds it, the drag is abandoned rather than
        // left dangling.
        PointerCaptureLost += (_, e) => { if (Equals(e.Source, this)) { CancelDrag(); } };
        Rebuild();
    }

    void LayoutChanged(object? sender, EventArgs e) => Rebuild();
    /// <summary>
    /// All buttons are thrown away and recreated in layout order. UpdateSelection then reapplies
    /// the highlight and command states.
    /// </summary>
    void Rebuild()
    {
        _pinned.Children.Clear(); _available.Children.Clear();
        foreach (var tool in _layout.Strip) { AddTool(_pinned, tool, true); }
        foreach (var tool in _layout.Overflow) { AddTool(_available, tool, false); }
        UpdateSelection();
    }

    void AddTool(WrapPanel panel, ToolKind tool, bool pinned)
    {
        // Clicking a pinned tool only selects it. Clicking an available tool pins it at the end,
        // and because _selected is set first, the new button shows as selected after the rebuild.
        var visual = ToolButtonFactory.Build(tool, () =>
        {
            _selected = tool;
            if (pinned) { UpdateSelection(); }
            else { _layout.Pin(tool); }
        });
        // The ToolKind tag is how Press recognises tool buttons and how UpdateSelection finds the
        // one to highlight.
        visual.Button.Tag = tool;
        visual.Button.ContextMenu = null;
        EditorAccessibility.Label(visual.Button, tool.DisplayName(), pinned ? "Select to move or remove; drag to reorder" : "Click to pin, or drag into Your toolbar");
        ToolButtonFactory.Paint(visual, tool, _palette, selected: false);
        panel.Children.Add(visual.Button);
    }

    void UpdateSelection()
    {
        // The result is -1 when nothing is selected or the selected tool is no longer pinned. For
        // example, with three pinned tools and the first selected, index 0 disables Move left and
        // enables Move right; index 2 does the reverse.
        var chosen = _selected is { } tool ? _layout.Strip.ToList().IndexOf(tool) : -1;
        _selection.Text = chosen >= 0 ? _selected!.Value.DisplayName() : "Select a pinned tool";
        _remove.IsEnabled = chosen >= 0; _left.IsEnabled = chosen > 0; _right.IsEnabled = chosen >= 0 && chosen < _layout.Strip.Count - 1;
        foreach (var button in _pinned.Children.OfType<Button>()) { button.Background = Equals(button.Tag, _selected) ? _palette.Hover : Avalonia.Media.Brushes.Transparent; }
        // Restores the resting hint, since Drag overwrites it while a drag is in progress.
        _hint.Text = "Tools that do not fit stay in More. Put your favourites first. Selection shapes share a button.";
    }

    void Move(int offset)
    {
        // An out-of-range target is clamped by Reordered, so a move at either end cannot fail.
        if (_selected is { } tool) { _layout.MoveTo(tool, _layout.Strip.ToList().IndexOf(tool) + offset); }
    }

    void Press(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) { return; }
        var visual = e.Source as Visual;
        // A press usually lands on the icon or label inside a button, so the nearest Button
        // ancestor is used.
        _pressed = visual as Button ?? visual?.GetVisualAncestors().OfType<Button>().FirstOrDefault();
        // Command buttons carry no ToolKind tag, so pressing them never starts a drag.
        if (_pressed?.Tag is not ToolKind) { _pressed = null; return; }
        _origin = e.GetPosition(this);
    }

    void Drag(object? sender, PointerEventArgs e)
    {
        var delta = e.GetPosition(this) - _origin;
        // A drag begins only after the pointer moves 6 pixels or more on either axis. After that,
        // every move updates it.
        if (_pressed is null || (!_dragging && Math.Abs(delta.X) < 6 && Math.Abs(delta.Y) < 6)) { return; }
        // Capturing the pointer keeps moves and the release reaching the window even when the
        // pointer leaves the pressed button.
        _dragging = true; _pressed.Opacity = 0.55; _pointer = e.Pointer; e.Pointer.Capture(this);
        var index = DropIndex(e.GetPosition(_dropSurface));
        _dropSurface.BorderBrush = index >= 0 ? _palette.Accent : _palette.Border;
        _hint.Text = index < 0 ? "Drop into Your toolbar to pin or reorder. Escape cancels." : index < _layout.Strip.Count ? "Drop before " + _layout.Strip[index].DisplayName() : "Drop at the end of Your toolbar";
        e.Handled = true;
    }

    int DropIndex(Point point)
    {
        // The point is in drop-surface coordinates. Anything outside the surface yields -1,
        // meaning there is no drop target.
        if (!new Rect(_dropSurface.Bounds.Size).Contains(point)) { return -1; }
        for (var index = 0; index < _pinned.Children.Count; index++)
        {
            var child = _pinned.Children[index];
            var origin = child.TranslatePoint(default, _dropSurface)!.Value;
            // Children are checked in wrap order. The point goes before the first child whose row
            // starts below it, or before a child in the same row whose horizontal centre lies to
            // the right of it.
            if (point.Y < origin.Y || (point.Y <= origin.Y + child.Bounds.Height && point.X < origin.X + child.Bounds.Width / 2d)) { return index; }
        }
        // Falling past every child means appending, because the pinned panel holds one button per
        // Strip entry.
        return _layout.Strip.Count;
    }

    void Drop(object? sender, PointerReleasedEventArgs e)
    {
        // A release without a drag is an ordinary click. It is left unhandled so the button's
        // Click still fires.
        if (!_dragging || _pressed?.Tag is not ToolKind tool) { _pressed = null; return; }
        var index = DropIndex(e.GetPosition(_dropSurface));
        // The drag visuals and capture are cleared before the layout changes, because the rebuild
        // replaces the buttons.
        CancelDrag(); e.Handled = true;
        if (index < 0) { return; }
        _selected = tool;
        var existing = _layout.Strip.ToList().IndexOf(tool);
        // The index was measured with the dragged tool still in place, so a rightward move is
        // shifted down by one. For example, with A,B,C, dropping A before C gives index 2,
        // existing 0, so MoveTo(A,1) produces B,A,C.
        if (existing >= 0) { _layout.MoveTo(tool, index > existing ? index - 1 : index); }
        else { _layout.PinAt(tool, index); }
    }

    void CancelDrag()
    {
        if (_pressed is not null) { _pressed.Opacity = 1; }
        _pressed = null; _dragging = false;
        // Releasing capture can raise PointerCaptureLost, which calls back into this method.
        // Clearing _pointer first leaves that nested call nothing to release.
        var pointer = _pointer; _pointer = null; pointer?.Capture(null);
        _dropSurface.BorderBrush = _palette.Border; UpdateSelection();
    }

    /// <summary>
    /// Builds a labelled button that runs the action on each click.
    /// </summary>
    static Button Command(string text, Action action)
    {
        var button = new Button { Content = text };
        EditorAccessibility.Label(button, text);
        button.Click += (_, _) => action(); return button;
    }
}
