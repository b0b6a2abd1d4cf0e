using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenrenor.App.Design;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.Editor;

/// <summary>
/// The editor's tool row: a <c>WrapPanel</c> favourites strip holding whichever tools the
/// <see cref="ToolbarLayout"/> has on it, a More flyout listing every palette tool, a Customise command, and
/// Undo/Redo under their own divider. Shapes is one toolbar slot standing for the six shape tools; a corner
/// chevron opens a flyout with them and the shape last used becomes the slot's tool. The three selection
/// tools are likewise folded into one slot whose flyout opens from its chevron or from a press and hold.
/// Favourites can be dragged along the strip, and tools dragged from More are pinned where they are dropped.
/// </summary>
public sealed class ToolStrip : UserControl
{
    // How far the pointer has to travel horizontally before a press on a favourite becomes a drag.
    private const double DragThreshold = 6;

    // The one shape last used: what the Shapes slot activates when clicked.
    private ToolKind _lastShape = ToolKind.Rectangle;

    // The flyout behind the Shapes slot's corner chevron, kept so a tool change can close it.
    private Flyout? _shapeFlyout;

    private readonly EditorSession _session;
    private readonly ToolbarLayout _layout;

    // The buttons the strip currently displays, keyed by their own tool (Shapes keyed by Rectangle), and the
    // tools in the order the strip lays them out.
    private readonly Dictionary<ToolKind, ToolButtonVisual> _favourites = new();
    private readonly List<ToolKind> _shown = new();

    private readonly WrapPanel _strip;
    private readonly ToolButtonVisual _more;
    private readonly ToolButtonVisual _customise;

    // Drop marker shown at the prospective slot while a toolbar button is dragged.
    private readonly Avalonia.Controls.Border _dropCaret = new()
        { Name = "ToolbarDropIndicator", Width = 3, Height = 60, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, IsVisible = false };
    private readonly ToolButtonVisual _undo;
    private readonly ToolButtonVisual _redo;
    private readonly ToolPalette _allTools;
    private readonly EventHandler _stylesChanged;
    private Flyout? _dragFlyout;
    private readonly Border _flyoutSurface;
    private readonly Border _divider;
    private EditorAccessibility.Palette _palette = EditorAccessibility.Palette.Standard;

    // Drag-to-reorder: a press on a favourite arms the drag, which only starts once the pointer has travelled
    // past the threshold, so an ordinary click still selects the tool.
    private Button? _dragButton;
    private ToolKind _dragTool;
    private double _dragOriginX;
    private bool _dragging;
    private Avalonia.Input.IPointer? _dragPointer;

    // The selection tool the Select shape slot stands for.
    private ToolKind _lastSelectVariant = ToolKind.RectangleSelect;
    private readonly List<(ToolKind Tool, ToolButtonVisual Visual)> _familyChoices = new();
    private Flyout? _familyFlyout;
    private Border? _familyFlyoutSurface;
    private Border? _familyChevron;

    // Pending press-and-hold on the Select shape slot, and whether a completed hold has already opened its
    // flyout, so the click that follows the release does not also activate the tool.
    private DispatcherTimer? _holdTimer;
    private bool _holdOpenedFlyout;

    private static readonly ToolKind[] SelectFamily =
        [ToolKind.RectangleSelect, ToolKind.EllipseSelect, ToolKind.LassoSelect];

    /// <summary>
    /// How long a slot with a flyout has to be held before its flyout pops out.
    /// </summary>
    private static readonly TimeSpan HoldDuration = TimeSpan.FromMilliseconds(450);

    /// <summary>The six shape tools, in the flyout's order.</summary>
    private static readonly ToolKind[] Shapes =
        [ToolKind.Rectangle, ToolKind.Ellipse, ToolKind.Triangle, ToolKind.Polygon, ToolKind.Star, ToolKind.Line];

    public ToolStrip(EditorSession session)
        : this(session, null) { }

    public ToolStrip(EditorSession session, ToolbarLayout? layout)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _layout = layout ?? ToolbarLayout.FromShell();

        _strip = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 80,
            ItemHeight = 64,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Tunnel routing lets the strip see presses and moves before the buttons handle them, so a
        // drag can be armed on any favourite.
        _strip.AddHandler(InputElement.PointerPressedEvent, OnStripPointerPressed, RoutingStrategies.Tunnel);
        _strip.AddHandler(InputElement.PointerMovedEvent, OnStripPointerMoved, RoutingStrategies.Tunnel);
        _strip.AddHandler(InputElement.PointerReleasedEvent, OnStripPointerReleased, RoutingStrategies.Tunnel);
        _strip.SizeChanged += (_, _) => FitPinnedTools();
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && _dragging)
            {
                CancelReorder();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // A drag whose pointer capture is lost is abandoned rather than left tracking the pointer.
        _strip.PointerCaptureLost += (_, _) => { if (_dragging) CancelReorder(); };

        BuildStrip();
        // The strip redraws whenever the layout changes, so it never disagrees with the layout about which
        // tools are on the row.
        _layout.Changed += (_, _) => { BuildStrip(); Refresh(); };

        _allTools = new ToolPalette(_session, _layout);
        var allToolsLabel = EditorAccessibility.Label(new Button
        {
            Content = "Customise toolbar…",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        }, "Customise toolbar", "Add, remove and reorder your toolbar tools");
        _flyoutSurface = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = new StackPanel { Spacing = 12, Children = { allToolsLabel, _allTools } },
        };
        var flyout = new Flyout { Content = _flyoutSurface, Placement = PlacementMode.BottomEdgeAlignedLeft, ShowMode = FlyoutShowMode.Standard };
        flyout.FlyoutPresenterClasses.Add("all-tools");
        _more = ToolButtonFactory.BuildCommand("More", () => { }, "Choose a tool, or drag it onto the toolbar to pin it");
        // A drag from the More palette reuses the strip's drag state, with the More button
        // standing in as the dragged button so CancelReorder can restore its opacity, and the
        // flyout recorded so it closes when the drag ends.
        _allTools.DragStarting += (tool, e) =>
        {
            _dragTool = tool;
            _dragButton = _more.Button;
            _dragging = true;
            _dragFlyout = flyout;
            _dragPointer = e.Pointer;
        };
        // Palette moves and releases are routed through the strip's own handlers so drops behave
        // the same wherever the drag began.
        _allTools.DragMoved += e => OnStripPointerMoved(_allTools, e);
        _allTools.DragReleased += e => OnStripPointerReleased(_allTools, e);
        _allTools.DragCancelled += CancelReorder;
        allToolsLabel.Click += (_, _) =>
        {
            flyout.Hide();
            Customise();
        };

        _customise = ToolButtonFactory.BuildCommand("Customise", Customise,
            "Add or remove tools. Drag toolbar icons to reorder; drag from More to pin.");
        EditorAccessibility.Label(_customise.Button, "Customise toolbar", null);
        FlyoutBase.SetAttachedFlyout(_more.Button, flyout);
        _more.Button.Click += (_, _) => FlyoutBase.ShowAttachedFlyout(_more.Button);

        // The active tool changed: close the flyouts, remember the shape or selection variant last used and
        // repaint the highlights.
        _session.ToolChanged += (_, _) =>
        {
            flyout.Hide();
            _familyFlyout?.Hide();
            _shapeFlyout?.Hide();
            // Only shape and selection tools update their slot's remembered choice; any other tool
            // leaves both as they were.
            if (Array.IndexOf(Shapes, _session.ActiveTool) >= 0) _lastShape = _session.ActiveTool;
            if (Array.IndexOf(SelectFamily, _session.ActiveTool) >= 0) _lastSelectVariant = _session.ActiveTool;
            Refresh();
        };

        // The brush's colour is shared state; every tool button's highlight tracks it.
        _stylesChanged = (_, _) => Refresh();
        _session.Styles.Changed += _stylesChanged;

        _undo = ToolButtonFactory.BuildCommand("Undo", _session.Undo, "Undo the last change (Ctrl+Z)");
        _redo = ToolButtonFactory.BuildCommand("Redo", _session.Redo, "Redo the last undone change (Ctrl+Y)");

        _divider = new Border
            { Width = 1, Margin = new Thickness(8, 8), VerticalAlignment = VerticalAlignment.Stretch };
        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        tools.Children.Add(_customise.Button);
        tools.Children.Add(_divider);    // between the tools and history
        tools.Children.Add(_undo.Button);
        tools.Children.Add(_redo.Button);

        var inner = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(tools, Dock.Right);
        inner.Children.Add(tools);       // Customise, Undo, Redo — pinned right whatever the favourites hold
        var toolRow = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        DockPanel.SetDock(_more.Button, Dock.Right);
        toolRow.Children.Add(_more.Button);   // beside the favourites strip
        toolRow.Children.Add(_strip);
        inner.Children.Add(toolRow);     // the favourites strip fills what's left

        // The strip is as wide as its tools need, but never wider than the row leaves beside the commands.
        void SizeStrip()
        {
            // Width is at least one slot and at most the layout's tool count times the 80 stride,
            // further capped by the row width less four strides and 24 for the command buttons.
            // For example with 5 tools in a 700-wide row: min(400, 700 - 320 - 24 = 356) gives
            // 356.
            _strip.Width = Math.Max(Pitch, Math.Min(Math.Max(1, _layout.Strip.Count) * Pitch,
                inner.Bounds.Width - 4 * Pitch - 24));
            FitPinnedTools();
        }
        // Resizes and layout changes both resize the strip, which in turn may change how many
        // tools fit per row.
        inner.SizeChanged += (_, _) => SizeStrip();
        _layout.Changed += (_, _) => SizeStrip();

        EditorAccessibility.AsToolbarGroup(inner, "Tools and history");
        inner.ContextMenu = BuildArrangeMenu();

        // The drop marker floats above the row instead of taking layout space in it, so its appearing
        // cannot reflow the strip under the pointer.
        var host = new Panel();
        host.Children.Add(inner);
        host.Children.Add(_dropCaret);
        Content = host;

        _session.HistoryChanged += (_, _) => Refresh();

        Refresh();
    }

    private ContextMenu BuildArrangeMenu()
    {
        // Rebuilt on open so the entries reflect the current layout.
        var menu = new ContextMenu();
        menu.Opening += (_, _) =>
        {
            var items = new List<Control>();
            // The selection tools share one slot, so a second member of an already-pinned family is not offered.
            var familyAlreadyPinned = SelectFamily.Any(_layout.Contains);
            var missing = ToolRegistry.Palette.Where(tool => !_layout.Contains(tool));
            // When a selection tool is already pinned, the other family members are left out of
            // the Add menu.
            var addable = missing.Where(tool => !familyAlreadyPinned || Array.IndexOf(SelectFamily, tool) < 0).ToList();

            if (addable.Count == 0)
            {
                var none = new MenuItem { Header = "Every tool is already on the toolbar", IsEnabled = false };
                EditorAccessibility.Label(none, "Every tool is already on the toolbar", null);
                items.Add(none);
            }
            else
            {
                var add = new MenuItem { Header = "Add a tool" };
                var choices = new List<Control>();
                foreach (var tool in addable)
                {
                    var captured = tool;
                    var choice = new MenuItem { Header = captured.DisplayName() };
                    choice.Click += (_, _) => _layout.Pin(captured);
                    choices.Add(choice);
                }
                add.ItemsSource = choices;
                items.Add(add);
            }

            items.Add(new Separator());
            var moveNote = new MenuItem { Header = "Right-click a tool to move or remove it, or drag it along the row", IsEnabled = false };
            EditorAccessibility.Label(moveNote, "Right-click a tool to move or remove it, or drag it along the row", null);
            items.Add(moveNote);
            var reset = new MenuItem { Header = "Reset the toolbar to the standard tools" };
            reset.Click += (_, _) => _layout.Reset();
            items.Add(reset);
            menu.ItemsSource = items;
        };
        return menu;
    }

    /// <summary>Every palette tool, each as a button that makes that tool active.</summary>
    public ToolPalette AllTools => _allTools;

    /// <summary>The layout this strip shows and reorders.</summary>
    public ToolbarLayout Layout => _layout;

    /// <summary>Opens the toolbar customisation dialog over the owning window.</summary>
    public void Customise()
    {
        // Without a hosting window there is nothing to own the modal dialog, so the command does
        // nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // Follow the owning window's own effective theme, not the application's.
        var dialog = new ToolbarCustomisationWindow(_layout, _palette)
            { RequestedThemeVariant = owner.ActualThemeVariant };
        dialog.ShowDialog(owner);
    }

    /// <summary>Rebuilds the favourites strip from the layout: one button per displayed tool, with the Shapes
    /// slot standing for the shape tools and one slot standing for the selection tools.</summary>
    private void BuildStrip()
    {
        // A rebuild discards the buttons, so no drag may survive into the new ones.
        _dragButton = null;
        _dragging = false;
        // Clearing the family references as well means ApplyPalette and Refresh never paint the
        // previous slot's flyout or chevron.
        _strip.Children.Clear();
        _favourites.Clear();
        _shown.Clear();
        _shown.AddRange(Displayed());
        _familyChoices.Clear();
        _familyFlyout = null;
        _familyFlyoutSurface = null;
        _familyChevron = null;
        // A pending hold must not outlive the button it was holding.
        CancelHold();
        for (var index = 0; index < _shown.Count; index++)
        {
            var captured = _shown[index];
            // The compound check comes first, then Rectangle builds the Shapes slot; every other
            // tool gets a plain button.
            var visual = IsCompoundSlot(captured) ? BuildFamilyButton(captured)
                : captured == ToolKind.Rectangle ? BuildShapesButton()
                : ToolButtonFactory.Build(captured, () => _session.SetTool(captured), _layout);
            visual.Button.PointerEntered += (_, _) => SetHover(visual, captured);
            visual.Button.PointerExited += (_, _) => ClearHover(visual, captured);
            // Keys follow the displayed tool, so the Shapes slot is found under Rectangle and the
            // Select shape slot under whichever family member the layout lists first.
            _favourites[captured] = visual;
            _strip.Children.Add(visual.Button);
        }
    }

    /// <summary>
    /// The Shapes slot: a favourites button drawn with <see cref="ToolKind.Rectangle"/> whose click uses the
    /// shape last used, plus a corner chevron that opens a flyout with the shapes side by side. The chevron is
    /// a hit target of its own, so opening the flyout never also presses the button.
    /// </summary>
    private ToolButtonVisual BuildShapesButton()
    {
        var visual = ToolButtonFactory.Build(ToolKind.Rectangle, () => _session.SetTool(_lastShape), _layout);
        visual.Label.Text = "Shapes";
        EditorAccessibility.Label(visual.Button, "Shapes", "Draw a shape; use the arrow to choose rectangle, ellipse, triangle, polygon or star");

        var flyoutRow = new WrapPanel { Width = 240 };
        foreach (var shape in Shapes)
        {
            var captured = shape;
            var button = ToolButtonFactory.Build(shape, () => _session.SetTool(captured), null);
            ToolButtonFactory.Paint(button, shape, _palette, shape == _lastShape, _session.Styles.Active(shape));
            flyoutRow.Children.Add(button.Button);
        }
        _shapeFlyout = new Flyout { Content = flyoutRow };
        var choose = new Button
        {
            Content = "⌄",
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        EditorAccessibility.Label(choose, "Choose shape", "Show the shape choices");
        FlyoutBase.SetAttachedFlyout(choose, _shapeFlyout);
        choose.Click += (_, e) =>
        {
            e.Handled = true; // Open the shape selector without also changing the active tool.
            FlyoutBase.ShowAttachedFlyout(choose);
        };
        ((Panel)visual.Button.Content!).Children.Add(choose);
        return visual;
    }

    /// <summary>The Select shape slot: one button standing for the three selection tools, activating whichever
    /// was used last, with a corner chevron and a press and hold that open the flyout of all three.</summary>
    private ToolButtonVisual BuildFamilyButton(ToolKind representative)
    {
        var visual = ToolButtonFactory.Build(representative, new Action(ActivateSelectFamily), _layout);
        visual.Label.Text = "Select shape";
        EditorAccessibility.Label(visual.Button, "Select shape",
            "Rectangle, ellipse or lasso pixel selection. A click uses whichever shape was used last; the arrow in the corner, or a press and hold, opens the other two.");
        _familyFlyout = BuildSelectFamilyFlyout();
        FlyoutBase.SetAttachedFlyout(visual.Button, _familyFlyout);
        // The corner chevron is a separate control laid over the button, so clicking it opens the flyout
        // instead of activating the family's current member.
        if (visual.Button.Content is Panel buttonLabel)
        {
            _familyChevron = BuildFamilyChevron(visual.Button);
            buttonLabel.Children.Add(_familyChevron);
        }
        AttachHoldToOpen(visual.Button);
        return visual;
    }

    /// <summary>The family button's own activation: re-activates whichever selection tool was used last.</summary>
    private void ActivateSelectFamily()
    {
        // A completed hold already opened the flyout; the click ending it must not also activate the tool.
        if (_holdOpenedFlyout)
        {
            _holdOpenedFlyout = false;
            return;
        }
        _session.SetTool(_lastSelectVariant);
    }

    private Border BuildFamilyChevron(Button owner)
    {
        var chevron = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 2, 2), Focusable = true,
            Child = ToolIcons.For(UiIcon.ChevronDown, 12, _palette.FieldText),
        };
        EditorAccessibility.Label(chevron, "Choose a selection shape",
            "Opens Rectangle select, Ellipse select and Lasso select.");
        chevron.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Only the left button opens the flyout; other buttons fall through to the slot.
            if (!e.GetCurrentPoint(chevron).Properties.IsLeftButtonPressed) return;
            e.Handled = true; // Open the flyout without also firing the button it sits on.
            FlyoutBase.ShowAttachedFlyout(owner);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        chevron.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Keyboard users can open the flyout from the focusable chevron with Enter or Space.
            if (e.Key is not (Key.Enter or Key.Space)) return;
            e.Handled = true;
            FlyoutBase.ShowAttachedFlyout(owner);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return chevron;
    }

    /// <summary>
    /// Holding the left button down on a slot with a flyout pops that flyout out after <see cref="HoldDuration"/>.
    /// Releasing, losing capture or leaving the button first cancels the hold.
    /// </summary>
    private void AttachHoldToOpen(Button button)
    {
        button.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) return;
            CancelHold();
            var timer = new DispatcherTimer { Interval = HoldDuration };
            // The timer stops itself on its first tick, so a hold opens the flyout once.
            timer.Tick += (_, _) =>
            {
                CancelHold();
                // The flag is consumed by the Click that follows the release, so the hold does not
                // also activate a tool.
                _holdOpenedFlyout = true;
                FlyoutBase.ShowAttachedFlyout(button);
            };
            _holdTimer = timer;
            timer.Start();
        }, RoutingStrategies.Tunnel);
        // Tunnel routing lets the release cancel the hold before the button's own handling runs.
        button.AddHandler(InputElement.PointerReleasedEvent, (_, _) => CancelHold(), RoutingStrategies.Tunnel);
        button.PointerCaptureLost += (_, _) => CancelHold();
        button.PointerExited += (_, _) => CancelHold();
    }

    private void CancelHold()
    {
        _holdTimer?.Stop();
        _holdTimer = null;
    }

    /// <summary>
    /// The flyout behind the Select shape slot: the family's three buttons, side by side. Choosing one
    /// activates it and makes it what the slot uses from then on.
    /// </summary>
    private Flyout BuildSelectFamilyFlyout()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var tool in SelectFamily)
        {
            var captured = tool;
            var button = ToolButtonFactory.Build(tool, () =>
            {
                _lastSelectVariant = captured;
                _session.SetTool(captured);
            }, null);
            _familyChoices.Add((tool, button));
            row.Children.Add(button.Button);
        }

        _familyFlyoutSurface = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Background = _palette.Panel,
            BorderBrush = _palette.Border,
            Child = row,
        };
        return new Flyout { Content = _familyFlyoutSurface, Placement = PlacementMode.BottomEdgeAlignedLeft, ShowMode = FlyoutShowMode.Standard };
    }

    /// <summary>
    /// What the toolbar shows, in order: the layout's tools with the selection family folded to one entry,
    /// limited to one row once the strip has a width.
    /// </summary>
    private List<ToolKind> Displayed()
    {
        // Before the strip has been measured its width is zero, so every layout tool is shown;
        // afterwards only one row's worth is, and a later resize refits through FitPinnedTools.
        return CollapseSelectFamily(_layout.Strip.ToList())
            .Take(_strip.Bounds.Width > 0 ? PerRow : _layout.Strip.Count)
            .ToList();
    }

    /// <summary>
    /// The tools in their own order, with the selection tools (<see cref="SelectFamily"/>) folded down to the
    /// first member the list has.
    /// </summary>
    private static List<ToolKind> CollapseSelectFamily(List<ToolKind> tools)
    {
        var seen = false;
        var result = new List<ToolKind>(tools.Count);
        foreach (var tool in tools)
        {
            // Tools outside the selection family pass through unchanged; only the first family
            // member kept holds the family's place in the order.
            if (Array.IndexOf(SelectFamily, tool) < 0) { result.Add(tool); continue; }
            if (seen) continue;
            seen = true;
            result.Add(tool);
        }
        return result;
    }

    private bool IsRepresented(ToolKind tool)
    {
        // Any shape counts as shown when the Shapes slot, keyed by Rectangle, is on the strip; any
        // selection tool counts when one family member is.
        if (_shown.Contains(tool) || (Shapes.Contains(tool) && _shown.Contains(ToolKind.Rectangle)))
            return true;
        return Array.IndexOf(SelectFamily, tool) >= 0 && _shown.Any(t => Array.IndexOf(SelectFamily, t) >= 0);
    }

    /// <summary>
    /// Only a pinned selection tool becomes the folded Select shape slot; the check is against the
    /// layout, not the displayed list.
    /// </summary>
    private bool IsCompoundSlot(ToolKind tool) => Array.IndexOf(SelectFamily, tool) >= 0 && _layout.Contains(tool);

    /// <summary>Rebuilds the row when the displayed set of tools has changed; skipped while a drag is in
    /// flight.</summary>
    private void FitPinnedTools()
    {
        if (_dragging) return; // rebuilding here would clear the dragged button
        if (Displayed().SequenceEqual(_shown)) return;
        BuildStrip();
        Refresh();
    }

    private static double Pitch => 80;       // slot stride
    private static double RowPitch => 64;    // row height
    private int PerRow => Math.Max(1, (int)Math.Floor(_strip.Bounds.Width / Pitch));

    // The slot under a point, or -1 outside the strip's displayed buttons.
    private int SlotAt(Avalonia.Point at)
    {
        if (at.X < 0 || at.Y < 0) return -1;
        var column = (int)Math.Floor(at.X / Pitch);
        // A column past the last full slot is treated as outside, since the strip may be wider
        // than PerRow slots; anything past the last child also yields -1.
        if (column >= PerRow) return -1;
        // Slots are counted row by row: with PerRow 3, a point at (100, 70) is column 1 of row 1,
        // so index 4.
        var index = (int)Math.Floor(at.Y / RowPitch) * PerRow + column;
        return index >= 0 && index < _strip.Children.Count ? index : -1;
    }

    // A press that lands on a favourite arms the drag but changes nothing until the pointer has clearly moved.
    private void OnStripPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Each press clears any previous armed drag first, so a press outside the favourites
        // leaves nothing armed.
        _dragButton = null;
        _dragging = false;
        if (!e.GetCurrentPoint(_strip).Properties.IsLeftButtonPressed) return;
        var at = e.GetPosition(_strip);
        var slot = SlotAt(at);
        // Slots past the shown list, such as the drop marker region, never arm a drag.
        if (slot < 0 || slot >= _shown.Count) return;
        _dragOriginX = at.X;
        _dragTool = _shown[slot];
        _dragButton = _strip.Children[slot] as Button;
    }

    // The insertion index for a drop at the given point along the strip.
    private int InsertionAt(Avalonia.Point at) => Math.Clamp((int)Math.Floor((at.X + Pitch / 2) / Pitch), 0, _shown.Count);

    // Positions the drop marker at the prospective slot.
    private void ShowDropMarker(Avalonia.Point at)
    {
        var slot = InsertionAt(at);
        // The marker is clamped 3 short of the strip's right edge so it stays visible at the end
        // position; positions are translated into this control because the marker lives in the
        // overlay panel, not in the strip.
        if (_strip.TranslatePoint(new Avalonia.Point(Math.Min(slot * Pitch, _strip.Bounds.Width - 3), 0), this) is not { } origin) return;
        _dropCaret.Margin = new Thickness(origin.X, 0, 0, 0);
        _dropCaret.Background = _palette.Accent;
        _dropCaret.IsVisible = true;
    }

    // Moves or pins a palette tool so it lands before the displayed slot at the given index.
    internal void PlaceTool(ToolKind tool, int displayedIndex)
    {
        if (!ToolRegistry.Palette.Contains(tool)) return;
        var order = _layout.Strip.ToList();
        // Displayed indices are mapped back to positions in the full layout order, since the strip
        // may show fewer tools than the layout holds and the selection family is folded to one
        // entry. Dropping past the last shown slot lands just after that tool in the layout, not
        // at the layout's end.
        var before = displayedIndex >= _shown.Count
            ? (_shown.Count == 0 ? 0 : order.IndexOf(_shown[^1]) + 1)
            : order.IndexOf(_shown[displayedIndex]);
        // A displayed tool missing from the layout order appends instead.
        if (before < 0) before = order.Count;
        var existing = order.IndexOf(tool);
        // Removing a tool from ahead of the target shifts the target down by one: moving the tool
        // at 1 to before 4 ends at 3.
        if (existing >= 0) _layout.MoveTo(tool, existing < before ? before - 1 : before);
        else _layout.PinAt(tool, before);
    }

    // Below the threshold a move is an ordinary hover; once past it the press has become a drag until release.
    private void OnStripPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (_dragButton == null) return;
        var at = e.GetPosition(_strip);
        if (!_dragging)
        {
            // Only horizontal travel counts toward the threshold, since reordering is along the
            // row.
            if (Math.Abs(at.X - _dragOriginX) < DragThreshold) return;
            _dragging = true;
            // Once a drag starts, a pending press and hold must not open a flyout mid-drag.
            _holdTimer?.Stop();
            _dragButton.Opacity = 0.55;
            _dragPointer = e.Pointer;
            // Keeps the gesture alive wherever the cursor goes.
            e.Pointer.Capture(_strip);
        }
        _dropCaret.IsVisible = false; // recomputed below, never left at a stale offset
        // The marker only shows while the pointer is inside the strip; outside, a release drops
        // nothing.
        if (new Avalonia.Rect(_strip.Bounds.Size).Contains(at)) ShowDropMarker(at);
        e.Handled = true;
    }

    private void CancelReorder()
    {
        _dragging = false;
        if (_dragButton != null) _dragButton.Opacity = 1;
        _dragButton = null;
        _dropCaret.IsVisible = false;
        var pointer = _dragPointer;
        _dragPointer = null;
        pointer?.Capture(null);
        _dragFlyout?.Hide();
        _dragFlyout = null;
        // Refitting is skipped while dragging, so a resize during a drag is applied here once it
        // ends.
        FitPinnedTools();
    }

    private void OnStripPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        // The drag state and tool are read before CancelReorder clears them.
        var dragged = _dragging;
        var tool = _dragTool;
        var at = e.GetPosition(_strip);
        // Cancelling first restores the button and releases capture whether or not the release
        // completes a drag.
        CancelReorder();
        if (!dragged) return;
        e.Handled = true; // the release that ends the drag never also reads as a tool activation
        if (new Avalonia.Rect(_strip.Bounds.Size).Contains(at)) PlaceTool(tool, InsertionAt(at));
    }

    internal void DetachFromSharedStyles()
    {
        // Unhooking from the shared styles lets the strip be discarded without the session still
        // calling Refresh on it.
        _session.Styles.Changed -= _stylesChanged;
        _allTools.DetachFromSharedStyles();
    }

    // Repaints every surface the strip owns, including the Select shape flyout and chevron.
    public void ApplyPalette(EditorAccessibility.Palette palette)
    {
        _palette = palette;
        _allTools.ApplyPalette(palette);
        _flyoutSurface.Background = palette.Panel;
        _flyoutSurface.BorderBrush = palette.Border;
        _divider.Background = palette.Border;
        if (_familyFlyoutSurface != null) { _familyFlyoutSurface.Background = palette.Panel; _familyFlyoutSurface.BorderBrush = palette.Border; }
        if (_familyChevron != null) _familyChevron.Child = ToolIcons.For(UiIcon.ChevronDown, 12, palette.FieldText);
        Refresh();
    }

    /// <summary>Whether a favourite button stands for the active tool: its own tool normally, any shape for the
    /// Shapes slot, or any selection tool for the Select shape slot.</summary>
    private bool IsActiveForButton(ToolKind buttonTool)
    {
        if (IsCompoundSlot(buttonTool)) return Array.IndexOf(SelectFamily, _session.ActiveTool) >= 0;
        return buttonTool == ToolKind.Rectangle ? Shapes.Contains(_session.ActiveTool) : buttonTool == _session.ActiveTool;
    }

    private void SetHover(ToolButtonVisual visual, ToolKind tool)
    {
        // Active buttons keep their active background on hover instead of taking the hover colour.
        if (!IsActiveForButton(tool)) visual.Button.Background = _palette.Hover;
    }

    private void ClearHover(ToolButtonVisual visual, ToolKind tool)
    {
        if (!IsActiveForButton(tool)) visual.Button.Background = Brushes.Transparent;
    }

    // Repaints every favourite and flyout button against the active tool, and updates Undo/Redo enablement.
    private void Refresh()
    {
        foreach (var (tool, visual) in _favourites)
        {
            // Compound slots are painted with the variant or shape they would activate, so the
            // icon shows what a click will pick.
            var representsActive = IsCompoundSlot(tool)
                ? _lastSelectVariant : tool == ToolKind.Rectangle ? _lastShape : tool;
            ToolButtonFactory.Paint(visual, representsActive, _palette, IsActiveForButton(tool), _session.Styles.Active(representsActive));
        }
        foreach (var (tool, visual) in _familyChoices)
            ToolButtonFactory.Paint(visual, tool, _palette, tool == _session.ActiveTool, _session.Styles.Active(tool));
        // More lights up when the active tool has no slot of its own on the strip, so the active
        // tool is always visibly marked somewhere.
        var moreActive = !IsRepresented(_session.ActiveTool);
        ToolButtonFactory.PaintCommand(_more, UiIcon.More, _palette, moreActive);
        ToolButtonFactory.PaintCommand(_customise, UiIcon.Settings, _palette, false);
        ToolButtonFactory.PaintCommand(_undo, UiIcon.Undo, _palette, false);
        ToolButtonFactory.PaintCommand(_redo, UiIcon.Redo, _palette, false);
        // Undo only while there is something to take back, Redo only while something is undone.
        _undo.Button.IsEnabled = _session.Document.History.CanUndo;
        _redo.Button.IsEnabled = _session.Document.History.CanRedo;
    }
}
