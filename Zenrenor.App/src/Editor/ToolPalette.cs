using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Zenrenor.App.Design;
using Zenrenor.Core.Input;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.Editor;

/// <summary>Builds the toolbar's buttons and repaints them when the selection or
/// the theme changes.</summary>
internal static class ToolButtonFactory
{
    /// <summary>The glyph and the words under it, with a selection underline reserved
    /// for the active tool.</summary>
    public static ToolButtonVisual Build(ToolKind tool, Action onClick, ToolbarLayout? layout = null)
    {
        Border iconHost = new()
        {
            Width = Tokens.ToolStripIcon, Height = Tokens.ToolStripIcon,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        TextBlock label = new()
        {
            Text = tool.DisplayName(),
            FontSize = 13,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 68,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center,
            // Full line height either way, so one-line and two-line labels sit
            // their icons at the same height.
            LineHeight = 16
        };
        Border underline = new()
        {
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Margin = new Thickness(12, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = Brushes.Transparent
        };
        // The stack hugs its own content and the panel stacks it over the bar, so
        // the glyph and label sit block-centred together instead of the label
        // hanging below a glyph placed flush with the button's top.
        StackPanel stack = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { iconHost, label }
        };
        // The underline shares the panel with the stack and is aligned to the bottom, so it
        // overlays the bottom edge of the button without moving the glyph or the label.
        Panel frame = new() { Children = { stack, underline } };
        Button button = new()
        {
            Content = frame.Decorative(),
            Width = Tokens.ToolStripButton, Height = Tokens.ToolStripButtonHeight,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        button.Label(tool.DisplayName(),
            tool.Shortcut() is { } shortcut ? $"{tool.DisplayName()} tool ({shortcut})" : $"{tool.DisplayName()} tool");
        button.Click += (_, _) => onClick();
        AttachDefaultsMenu(button, tool, layout);
        return new ToolButtonVisual { Button = button, IconHost = iconHost, Label = label, Underline = underline };
    }

    private static void AttachDefaultsMenu(Button button, ToolKind tool, ToolbarLayout? layout)
    {
        // The items are built each time the menu opens, so they reflect the
        // current defaults.
        ContextMenu menu = new();
        // The style library is read when the menu opens, not when it is built, so the reset item's
        // enabled state follows defaults saved since.
        menu.Opening += (_, _) =>
        {
            StyleLibrary styles = EditorLauncher.Styles;
            MenuItem save = new()
            {
                Header = $"Save this look as the default for {tool.DisplayName()}"
            };
            // The save action records the look and scale that are active at the moment of the
            // click, so changes made while the menu is open are included.
            save.Click += (_, _) => EditorLauncher.SaveToolDefault(tool, styles.Active(tool), styles.ScaleOf(tool));

            MenuItem reset = new()
            {
                Header = $"Reset {tool.DisplayName()} to the original look",
                IsEnabled = styles.HasDefault(tool)
            };
            reset.Click += (_, _) => EditorLauncher.ResetToolDefault(tool);

            List<Control> items = [save, reset];
            // Without a layout the toolbar cannot be rearranged, so the menu offers only save and
            // reset.
            if (layout is not null)
            {
                // Only the tools you selected are on the toolbar, so the way back
                // to the rest stays reachable from any of them.
                items.Add(new Separator());
                items.AddRange(LayoutItems(tool, layout));
            }

            menu.ItemsSource = items;
        };
        button.ContextMenu = menu;
    }

    /// <summary>Where this button may go, and a way back from one where it cannot.</summary>
    private static IEnumerable<Control> LayoutItems(ToolKind tool, ToolbarLayout layout)
    {
        string name = tool.DisplayName();
        // The index is taken when the menu opens, and the menu is rebuilt on every opening, so the
        // left and right moves below start from where the tool stands now; -1 means the tool is
        // not on the strip.
        var position = layout.Strip.ToList().IndexOf(tool);
        if (position < 0)
        {
            MenuItem pin = new() { Header = $"Put {name} on the toolbar" };
            pin.Click += (_, _) => layout.Pin(tool);
            yield return pin;
        }
        else
        {
            MenuItem remove = new() { Header = $"Move {name} into More" };
            remove.Click += (_, _) => layout.Hide(tool);
            yield return remove;

            // Left is disabled at index 0, and right is disabled at the last index, so MoveTo is
            // never given a position off either end.
            MenuItem left = new() { Header = $"Move {name} left", IsEnabled = position > 0 };
            left.Click += (_, _) => layout.MoveTo(tool, position - 1);
            yield return left;

            MenuItem right = new() { Header = $"Move {name} right", IsEnabled = position < layout.Strip.Count - 1 };
            right.Click += (_, _) => layout.MoveTo(tool, position + 1);
            yield return right;
        }

        // This item is offered whether or not the tool is pinned, so it is reachable from a tool
        // in More as well as from one on the strip.
        MenuItem reset = new() { Header = "Reset the toolbar to the standard tools" };
        reset.Click += (_, _) => layout.Reset();
        yield return reset;
    }

    /// <summary>A toolbar button for something that acts rather than draws, so the
    /// same affordance that reaches the tools reaches what you do to the capture.</summary>
    public static ToolButtonVisual BuildCommand(string text, Action onClick, string help)
    {
        Border iconHost = new()
        {
            Width = Tokens.ToolStripIcon, Height = Tokens.ToolStripIcon,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Unlike a tool label, this has no MaxWidth, so it is bounded only by the 76-wide button
        // it sits in.
        TextBlock label = new()
        {
            Text = text,
            FontSize = 13,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center,
            LineHeight = 16
        };
        Border underline = new()
        {
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Margin = new Thickness(12, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = Brushes.Transparent
        };
        StackPanel stack = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { iconHost, label }
        };
        Panel frame = new() { Children = { stack, underline } };
        Button button = new()
        {
            Content = frame.Decorative(),
            Width = Tokens.ToolStripButton, Height = Tokens.ToolStripButtonHeight,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        button.Label(text, help);
        button.Click += (_, _) => onClick();
        return new ToolButtonVisual { Button = button, IconHost = iconHost, Label = label, Underline = underline };
    }

    /// <summary>A command's only state is whether what it opens is open; that state
    /// is painted with the same accent and underline as an active tool.</summary>
    public static void PaintCommand(
        ToolButtonVisual visual, UiIcon icon, EditorAccessibility.Palette palette, bool selected)
    {
        ArgumentNullException.ThrowIfNull(visual);
        ArgumentNullException.ThrowIfNull(palette);
        // High contrast draws the glyph in the on-accent colour against the selected background;
        // otherwise the accent text colour is used.
        IBrush glyph = selected
            ? (palette.IsHighContrast ? palette.OnAccent : palette.AccentText)
            : palette.FieldText;
        visual.Button.Background = selected ? palette.AccentSoft : Brushes.Transparent;
        visual.Underline.Background = selected ? palette.Accent : Brushes.Transparent;
        visual.Label.Foreground = glyph;
        // Unlike a tool, a command's glyph is drawn without a chrome plate.
        visual.IconHost.Child = Design.ToolIcons.For(icon, Tokens.ToolStripIcon, glyph);
    }

    /// <summary>Accent marks the active tool, and the glyph is drawn with
    /// <paramref name="activeStyle"/> - the tool's own current look - over a
    /// chrome plate.</summary>
    public static void Paint(
        ToolButtonVisual visual, ToolKind tool, EditorAccessibility.Palette palette, bool selected,
        AnnotationStyle? activeStyle = null)
    {
        ArgumentNullException.ThrowIfNull(visual);
        ArgumentNullException.ThrowIfNull(palette);
        IBrush glyph = selected
            ? (palette.IsHighContrast ? palette.OnAccent : palette.AccentText)
            : palette.FieldText;
        visual.Button.Background = selected ? palette.AccentSoft : Brushes.Transparent;
        visual.Underline.Background = selected ? palette.Accent : Brushes.Transparent;
        visual.Label.Foreground = glyph;
        // The tool's glyph is drawn over a plate that matches the button's background, the soft
        // accent when the tool is selected and chrome otherwise, so the plate blends into the
        // button.
        visual.IconHost.Child = Design.ToolIcons.For(
            tool, Tokens.ToolStripIcon, glyph, activeStyle,
            selected ? palette.AccentSoft : palette.Chrome);
    }
}

public sealed class ToolPalette : UserControl
{
    private const int Columns = 6;
    private readonly EditorSession _session;
    private readonly EventHandler _stylesChanged;

    /// <summary>A press on a tool's button escalates to a drag once the pointer has
    /// travelled far enough: the tool rides the pointer out as the drag's payload,
    /// and resolves against the toolbar at release. A press that never reaches the
    /// threshold stays an ordinary click and selects the tool.</summary>
    public event Action<ToolKind, PointerEventArgs>? DragStarting;
    public event Action<PointerEventArgs>? DragMoved;
    public event Action<PointerReleasedEventArgs>? DragReleased;
    /// <summary>The drag was abandoned - pointer capture lost or Escape pressed -
    /// with the tool left exactly where it was.</summary>
    public event Action? DragCancelled;

    public ToolPalette(EditorSession session)
        : this(session, null)
    {
    }

    public ToolPalette(EditorSession session, ToolbarLayout? layout)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;

        var column = new StackPanel { Orientation = Orientation.Vertical, Spacing = 12 };
        foreach (ToolGroup group in ToolRegistry.Groups)
        {
            TextBlock heading = new()
            {
                Text = group.Label.ToUpperInvariant(),
                FontSize = 11,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // Headings are kept so Refresh can recolour them when the palette changes.
            _headings.Add(heading);
            WrapPanel row = new()
            {
                Orientation = Orientation.Horizontal,
                MaxWidth = Columns * Tokens.ToolStripButton
            };
            foreach (ToolKind tool in group.Tools)
            {
                // Each button's handlers close over their own copy of the tool, so every click,
                // drag and hover refers to that button's tool.
                var captured = tool;
                ToolButtonVisual visual = ToolButtonFactory.Build(
                    tool, () => _session.SetTool(captured), layout);
                if (layout is not null)
                {
                    // The drag is escalated by hand rather than by dragging outright:
                    // the press selects the tool, and only a pointer that actually
                    // travels re-homes it - so a tool you merely mean to switch to
                    // still comes to you at a plain click.
                    Point? dragOrigin = null;
                    var dragging = false;
                    visual.Button.AddHandler(
                        InputElement.PointerPressedEvent,
                        (_, args) =>
                        {
                            // The origin is recorded on the tunnel pass, before the button handles
                            // the press, so the click that selects the tool still goes through.
                            if (args.GetCurrentPoint(visual.Button).Properties.IsLeftButtonPressed)
                                dragOrigin = args.GetPosition(visual.Button);
                        },
                        RoutingStrategies.Tunnel);
                    void resolveDrag(PointerReleasedEventArgs args)
                    {
                        // The origin is cleared on every release, so a press that never reached
                        // the threshold cannot arm a drag for a later move without a new press.
                        dragOrigin = null;
                        if (!dragging)
                            return;
                        dragging = false;
                        // Marking the release handled keeps the button from also reading it as a
                        // click, so finishing a drag does not select the tool as well.
                        args.Handled = true;
                        DragReleased?.Invoke(args);
                    }
                    visual.Button.AddHandler(
                        InputElement.PointerReleasedEvent,
                        (_, args) => resolveDrag(args), RoutingStrategies.Tunnel);
                    void cancelDrag()
                    {
                        // Capture can be lost after a normal click, too; the flag check means the
                        // owner hears DragCancelled only when a drag was actually in progress.
                        dragOrigin = null;
                        if (!dragging)
                            return;
                        dragging = false;
                        DragCancelled?.Invoke();
                    }
                    visual.Button.PointerCaptureLost += (_, _) => cancelDrag();
                    // Escape abandons a drag in progress, leaving the tool where it was.
                    visual.Button.AddHandler(
                        InputElement.KeyDownEvent,
                        (_, args) =>
                        {
                            // Escape with no drag in progress passes through untouched, so other
                            // keyboard handling on the button keeps working.
                            if (args.Key != Avalonia.Input.Key.Escape || !dragging)
                                return;
                            dragging = false;
                            dragOrigin = null;
                            args.Handled = true;
                            DragCancelled?.Invoke();
                        },
                        RoutingStrategies.Tunnel);
                    visual.Button.AddHandler(
                        InputElement.PointerMovedEvent,
                        (_, args) =>
                        {
                            // Once dragging, every move is handled here and reported to the owner,
                            // so the button itself sees no movement while the tool rides the
                            // pointer.
                            if (dragging)
                            {
                                args.Handled = true;
                                DragMoved?.Invoke(args);
                                return;
                            }
                            // Only a press that began on this button with the left button arms a
                            // drag; a move with no recorded origin, or with the left button
                            // already up, is an ordinary hover and leaves the button alone.
                            if (dragOrigin is not { } origin
                                || !args.GetCurrentPoint(visual.Button).Properties.IsLeftButtonPressed)
                                return;
                            Point delta = args.GetPosition(visual.Button) - origin;
                            // The drag starts once the pointer has travelled 6 or more along
                            // either axis. A move of (5, 5) stays a click, while (6, 0) or (0, -7)
                            // starts a drag; this threshold keeps a slightly shaky click from
                            // re-homing the tool.
                            if (Math.Abs(delta.X) < 6
                                && Math.Abs(delta.Y) < 6)
                                return;
                            // The origin is cleared before the flag is set, so the threshold test
                            // never runs again in this gesture; every later move takes the
                            // dragging branch above instead.
                            dragOrigin = null;
                            dragging = true;
                            args.Handled = true;
                            DragStarting?.Invoke(captured, args);
                        },
                        RoutingStrategies.Tunnel);
                }
                visual.Button.PointerEntered += (_, _) => SetHover(captured, true);
                visual.Button.PointerExited += (_, _) => SetHover(captured, false);
                _buttons[tool] = visual;
                row.Children.Add(visual.Button);
            }
            column.Children.Add(new StackPanel
            {
                Orientation = Orientation.Vertical, Spacing = 4,
                Children = { heading, row }
            });
        }
        // The pane reads as one toolbar - an unlabelled run of buttons is otherwise
        // nothing a screen reader can find its way through.
        column.AsToolbarGroup("Tools");
        Content = column;
        // The session goes with this palette's shell, so its handler is never
        // detached; the shared style library can outlive the palette, so its
        // handler is kept to be detached.
        session.ToolChanged += (_, _) => Refresh();
        // The handler is held in a field so that DetachFromSharedStyles can remove this exact
        // delegate; a new lambda there would not match it.
        _stylesChanged = (_, _) => Refresh();
        session.Styles.Changed += _stylesChanged;
        // The first paint happens here, so buttons show the standard palette and the current
        // tool's look even before ApplyPalette is called.
        Refresh();
    }

    /// <summary>Called by whoever owns the shell before dropping the strip for one
    /// keeping the same session, or the old shell's strip leaks on StyleLibrary for
    /// the rest of the process.</summary>
    internal void DetachFromSharedStyles() => _session.Styles.Changed -= _stylesChanged;

    public void ApplyPalette(EditorAccessibility.Palette palette)
    {
        // The palette is stored before repainting because Refresh and SetHover both read it from
        // the field.
        _palette = palette;
        Refresh();
    }

    private readonly Dictionary<ToolKind, ToolButtonVisual> _buttons = new();
    private readonly List<TextBlock> _headings = new();
    private EditorAccessibility.Palette _palette = EditorAccessibility.Palette.Standard;

    private void SetHover(ToolKind tool, bool hovering)
    {
        // The active tool keeps its accent background; hovering over it or leaving it must not
        // reset that background to transparent.
        if (tool == _session.ActiveTool)
            return;
        _buttons[tool].Button.Background = hovering ? _palette.Hover : Brushes.Transparent;
    }

    private void Refresh()
    {
        foreach (TextBlock heading in _headings)
            heading.Foreground = _palette.MutedText;
        // Every button is repainted, not only the previous and the new one, because a style change
        // can alter any tool's glyph as well as which tool is active.
        foreach ((ToolKind tool, ToolButtonVisual visual) in _buttons)
            ToolButtonFactory.Paint(visual, tool, _palette, tool == _session.ActiveTool,
                _session.Styles.Active(tool));
    }
}
