using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Design;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Tools;
using Tokens = Zenrenor.App.Design.Tokens;

namespace Zenrenor.App.Editor;

/// <summary>
/// Every annotation in the editor's own words — showing, hiding and reordering what has been drawn.
/// It reads the order the document already paints in.
/// </summary>
/// <remarks>
/// <para>
/// The panel is a list over the document, not a second model: each row reads its annotation for
/// what it is, and a show/hide or a forward/backward click goes straight to the document.
/// </para>
/// <para>
/// Top of list is the top of the canvas, because a layers panel that stacks top to bottom the other
/// way reads as the reverse of what the visitor sees.
/// </para>
/// </remarks>
public sealed class LayersPanel : UserControl
{
    /// <summary>The name of the show/hide button in each row.</summary>
    internal const string VisibilityButtonName = "LayerVisibility";

    /// <summary>The name of the button that is the row itself.</summary>
    internal const string RowButtonName = "LayerRow";

    private readonly EditorSession _session;
    private readonly StackPanel _rows;
    private readonly TextBlock _empty;

    /// <summary>Builds a panel over a session and keeps up with its document.</summary>
    public LayersPanel(EditorSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));

        _rows = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        _empty = new TextBlock
        {
            Text = "Anything you draw appears here",
            FontSize = 11,
            Foreground = Tokens.TextMutedBrush,
            Margin = new Thickness(8, 4),
            IsHitTestVisible = false
        };

        Content = new Border
        {
            Padding = new Thickness(8),
            Child = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        Text = "LAYERS",
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Tokens.TextMutedBrush,
                        Margin = new Thickness(4, 0, 0, 4)
                    },
                    new ScrollViewer
                    {
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                        MaxHeight = 220,
                        // The hint and the rows share one cell; the hint ignores the pointer, so the
                        // rows under it stay clickable.
                        Content = new Panel { Children = { _rows, _empty } }
                    }
                }
            }
        };

        // Changes, a whole new document and a new selection all rebuild, since each one alters
        // what a row shows.
        _session.DocumentChanged += (_, _) => Rebuild();
        _session.DocumentReplaced += (_, _) => Rebuild();
        _session.SelectionChanged += (_, _) => Rebuild();

        Rebuild();
    }

    /// <summary>The annotations in the order a person reads them on screen — top of the canvas first.</summary>
    internal IReadOnlyList<AnnotationObject> Order
    {
        get
        {
            // The document's list runs bottom to top in paint order; a copy is reversed so the
            // document's own list is never changed here. With annotations A, B, C painted in that
            // order, the panel shows C, B, A.
            var annotations = new List<AnnotationObject>(_session.Document.Annotations);
            annotations.Reverse();
            return annotations;
        }
    }

    /// <summary>
    /// Every row is thrown away and built again on each change, so no row ever holds a stale
    /// selected or hidden look.
    /// </summary>
    private void Rebuild()
    {
        _rows.Children.Clear();

        var annotations = Order;
        // The hint only shows when there are no rows; it sits in the same cell as the rows, so it
        // must be hidden once any exist.
        _empty.IsVisible = annotations.Count == 0;

        foreach (var annotation in annotations)
        {
            _rows.Children.Add(BuildRow(annotation));
        }
    }

    private Control BuildRow(AnnotationObject annotation)
    {
        // Read once while the row is built; a later change of selection is picked up because
        // SelectionChanged rebuilds the panel.
        var selected = _session.Selection.Contains(annotation);
        var name = annotation.Tool.DisplayName();

        var visibility = new Button
        {
            Name = VisibilityButtonName,
            Content = new TextBlock
            {
                Text = annotation.Hidden ? "✕" : "◉",
                FontSize = 12,
                Foreground = annotation.Hidden ? Tokens.TextMutedBrush : Tokens.TextBrush
            },
            Width = 26,
            Height = 24,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The spoken name follows the state, so a screen reader says what a click will do, not
        // what is true now.
        AutomationProperties.SetName(visibility, annotation.Hidden ? $"Show the {name}" : $"Hide the {name}");
        ToolTip.SetTip(visibility, annotation.Hidden ? "Show this again. It was never deleted." : "Hide this without deleting it.");
        visibility.Click += (_, _) =>
        {
            annotation.Hidden = !annotation.Hidden;
            // Flipping Hidden alone raises no event; Touch lets the document announce the change
            // so the canvas repaints and this panel rebuilds.
            _session.Document.Touch();

            // Hiding an annotation also lets go of the selection.
            if (annotation.Hidden)
            {
                // A hidden annotation cannot stay selected, since it cannot be seen or clicked on
                // the canvas.
                _session.ClearSelection();
            }
        };

        var icon = ToolIcons.For(
            annotation.Tool,
            12.6,
            annotation.Hidden ? Tokens.TextMutedBrush : Tokens.TextBrush);
        icon.VerticalAlignment = VerticalAlignment.Center;

        var label = new TextBlock
        {
            Text = name,
            FontSize = 12,
            Foreground = annotation.Hidden ? Tokens.TextMutedBrush : Tokens.TextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        var row = new Button
        {
            Name = RowButtonName,
            Padding = new Thickness(4, 0),
            BorderThickness = selected ? new Thickness(2, 0, 0, 0) : new Thickness(0),
            BorderBrush = selected ? Tokens.AccentBrush : Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            Background = selected ? Tokens.ControlFillBrush : Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        // Columns are the show/hide button, the icon and name taking the spare width, then the
        // forward and backward buttons.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };
        grid.Children.Add(PlaceColumn(visibility, 0));

        var center = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { icon, label }
        };
        grid.Children.Add(PlaceColumn(center, 1));

        // Forward is shown first because the list runs top first: moving an annotation forward
        // moves its row up.
        grid.Children.Add(PlaceColumn(BuildNudge(annotation, up: true, name), 2));
        grid.Children.Add(PlaceColumn(BuildNudge(annotation, up: false, name), 3));

        row.Content = grid;
        AutomationProperties.SetName(row, $"Select the {name}");

        row.Click += (_, _) =>
        {
            // A click on a hidden annotation's row selects nothing, matching the selection being
            // cleared when it was hidden.
            if (annotation.Hidden)
            {
                return;
            }

            _session.Select(annotation);
        };

        return row;
    }

    private Control BuildNudge(AnnotationObject annotation, bool up, string what)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = up ? "▲" : "▼",
                FontSize = 11,
                Foreground = Tokens.TextMutedBrush
            },
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center
        };

        AutomationProperties.SetName(button, up ? $"Bring the {what} forward" : $"Send the {what} backward");
        button.Click += (_, _) =>
        {
            if (up)
            {
                // Only the document is reordered; the panel catches up through DocumentChanged,
                // assuming the document raises it on reorder.
                _session.Document.BringForward(annotation);
            }
            else
            {
                _session.Document.SendBackward(annotation);
            }
        };

        return button;
    }

    /// <summary>
    /// Sets the column and returns the same control, so a child can be placed and added in one
    /// expression.
    /// </summary>
    private static Control PlaceColumn(Control control, int column)
    {
        Grid.SetColumn(control, column);
        return control;
    }
}
