/*
 * Builds the editor's quick-style panel: a live preview of the style now in use, a scrolling grid
 * of saved styles for the current tool, a star on each swatch for marking a tool's default, and a
 * flyout for picking a built-in theme or saving a named style. The constructor wires the controls
 * and subscribes to the session's tool, selection and style-collection events. Each of these
 * events calls Refresh, which throws away and rebuilds every swatch from the session's current
 * state. Swatches are de-duplicated by PreviewSignature, a string built only from the style
 * properties the preview for that tool draws. The static colour helpers at the end compare colours
 * by a weighted luminance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.Editor;

/// <summary>
/// "Quick styles": named snapshots of a tool's annotation style, previewed as swatches and
/// applied with one click. Quick styles are kept per tool, and one of them can be marked as the
/// style a tool starts with.
/// </summary>
public sealed class QuickStyleTray : UserControl
{
    /// <summary>
    /// Each swatch slot is 96 by 56 with an 8px right and bottom margin, so a grid row takes 64px
    /// of height and 104px of width.
    /// </summary>
    private const double PresetWidth = 96, PresetHeight = 56;
    private const int Columns = 3;
    private const int RowsVisible = 3;
    /// <summary>
    /// The expanded maximum height of the scroll viewer; with 64px rows it shows three full rows
    /// before scrolling.
    /// </summary>
    private const double GridHeight = 200;

    /// <summary>
    /// The most saved swatches Refresh puts in the grid. The cap drops to 11 when the current style
    /// matches no saved one.
    /// </summary>
    public const int MaxPresets = 12;

    private readonly EditorSession _session;
    private readonly WrapPanel _swatches = new()
    {
        Orientation = Orientation.Horizontal,
        Width = (PresetWidth + 8) * Columns, // exactly three across, each slot with its 8px margin
    };
    private readonly ComboBox _theme;
    private readonly TextBox _name;
    private readonly Button _save;
    private readonly Button _setDefault;
    private readonly Button _moreStyles;
    private readonly TextBlock _heading = new() { Text = "Quick styles", FontSize = 13, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _themeLabel;
    private readonly Border _surface;
    /// <summary>
    /// These four are reassigned only in the constructor. Refresh and the collapse button read them
    /// afterwards.
    /// </summary>
    private ScrollViewer _grid;
    private Grid _saveRow;
    private TextBlock _unstyleable;
    private ContentControl _livePreview;

    /// <summary>
    /// The handler subscribed to the session's shared style collection, held so that
    /// <see cref="DetachFromSharedStyles"/> can remove it when the editor closes.
    /// </summary>
    private readonly EventHandler _stylesChanged;

    /// <summary>
    /// Used by Refresh and the builders until ApplyPalette supplies the real palette.
    /// </summary>
    private EditorAccessibility.Palette _palette = EditorAccessibility.Palette.Standard;

    public QuickStyleTray(EditorSession session)
    {
        // Rejected here because every handler and computed property below reads the session.
        ArgumentNullException.ThrowIfNull(session);
        _session = session;

        // Item names come from Theme.BuiltIn in the same order, so the selection handler can index
        // BuiltIn with SelectedIndex directly.
        _theme = new ComboBox
        {
            ItemsSource = Zenrenor.Core.Styles.Theme.BuiltIn.Select(t => t.Name).ToList(),
            SelectedIndex = 0,
            FontSize = 12,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        EditorAccessibility.Label(_theme, "Theme", "Applies a whole palette and style set to every tool");
        // Subscribed after SelectedIndex is set to 0 in the initializer, so building the tray does
        // not apply a theme by itself.
        _theme.SelectionChanged += (_, _) =>
        {
            // Guards the -1 index a ComboBox reports when nothing is selected.
            if (_theme.SelectedIndex < 0) return;
            var theme = Zenrenor.Core.Styles.Theme.BuiltIn[_theme.SelectedIndex];
            _session.ApplyTheme(theme);
            Refresh();
        };

        _name = new TextBox { Watermark = "Style name", FontSize = 12, Height = 32, VerticalAlignment = VerticalAlignment.Center };
        _save = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = "Save", FontSize = 12 }),
            Padding = new Avalonia.Thickness(12, 0),
            Height = 32,
            CornerRadius = new Avalonia.CornerRadius(8),
            BorderThickness = new Avalonia.Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _setDefault = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = "Set as default", FontSize = 12 }),
            Padding = new Avalonia.Thickness(12, 0),
            Height = 32,
            CornerRadius = new Avalonia.CornerRadius(8),
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };

        EditorAccessibility.Label(_name, "Style name", "Name for the style you are about to save");
        EditorAccessibility.Label(_save, "Save style", "Saves the current tool configuration as a named quick style");
        EditorAccessibility.AsToolbarGroup(_swatches, "Saved styles for the active tool");

        _save.Click += (_, _) =>
        {
            var tool = CurrentTool;
            // A blank name becomes the tool's display name plus one more than its saved count. A
            // tool with two quick styles gets a name ending in " 3". The count comes from the raw
            // collection, before duplicates are folded.
            var name = string.IsNullOrWhiteSpace(_name.Text) ? $"{tool.DisplayName()} {session.Styles.For(tool).Count + 1}" : _name.Text.Trim();
            session.Styles.Save(name, tool, CurrentStyle);
            // The field is cleared so the next save falls back to an automatic name again unless
            // the user types one.
            _name.Text = string.Empty;
            Refresh();
        };
        _setDefault.Click += (_, _) =>
        {
            var tool = CurrentTool;
            // This path passes the session's sizing scale. The star's SetDefault call passes only
            // tool and style.
            session.Styles.SetDefault(tool, CurrentStyle, session.SizingScale);
            Refresh();
        };

        var saveRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Avalonia.Thickness(0, 4, 0, 0)
        };
        // Kept in a field so Refresh can hide the save controls when the tool cannot be styled,
        // even though they sit inside the flyout.
        _saveRow = saveRow;
        Grid.SetColumn(_name, 0);
        Grid.SetColumn(_save, 1);
        _save.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        saveRow.Children.Add(_name);
        saveRow.Children.Add(_save);
        _setDefault.IsVisible = true;

        var themeLabel = new TextBlock { Text = "Theme", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        _themeLabel = themeLabel;
        var themeRow = new StackPanel { Orientation = Orientation.Horizontal };
        themeRow.Children.Add(_themeLabel);
        themeRow.Children.Add(_theme);

        _livePreview = new ContentControl { HorizontalAlignment = HorizontalAlignment.Left };
        _grid = new ScrollViewer
        {
            Content = _swatches,
            MaxHeight = GridHeight,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        _unstyleable = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        // Collapses the swatch grid to a single row without taking it out of the panel.
        _moreStyles = new Button { Content = "Fewer styles", FontSize = 12, Background = Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0) };
        EditorAccessibility.Label(_moreStyles, "Fewer styles", "Collapse the saved style choices");
        _moreStyles.Click += (_, _) =>
        {
            // The expanded and collapsed states are told apart by the current MaxHeight. 64 is one
            // 56px swatch plus its 8px bottom margin, so the collapsed grid shows exactly one row.
            var expanded = _grid.MaxHeight > 64;
            _grid.MaxHeight = expanded ? 64 : GridHeight;
            _moreStyles.Content = expanded ? "All styles" : "Fewer styles";
            // The accessible name is updated along with the visible text, so assistive technology
            // announces the action the next click performs.
            EditorAccessibility.Label(_moreStyles, expanded ? "All styles" : "Fewer styles", "Expand or collapse the saved style choices");
        };

        var header = new DockPanel();
        // Docked before the heading is added. DockPanel fills its remaining space with the last
        // child, so the heading takes the width left of the button.
        DockPanel.SetDock(_moreStyles, Dock.Right);
        header.Children.Add(_moreStyles);
        header.Children.Add(_heading);

        var manage = new Button
        {
            Content = "Manage styles…",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Avalonia.Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
        };
        EditorAccessibility.Label(manage, "Manage styles", "Choose a theme or save a named style");

        // Themes and saving named styles live in a flyout behind the "Manage styles" button.
        var all = manage;
        // The flyout holds the same themeRow and _saveRow instances, so hiding _saveRow in Refresh
        // also hides it inside the flyout.
        var bar = new Flyout
        {
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    themeRow,
                    _saveRow,
                },
            },
        };
        // Attached to the button so that ShowAttachedFlyout, called on click, can find and open
        // it.
        FlyoutBase.SetAttachedFlyout(all, bar);
        manage.Click += (_, _) => FlyoutBase.ShowAttachedFlyout(manage);

        var end = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        end.Children.Add(header);
        end.Children.Add(_livePreview);
        end.Children.Add(_grid);
        end.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                _setDefault,
                manage,
            },
        });
        end.Children.Add(_unstyleable);

        _surface = new Border { Padding = new Avalonia.Thickness(12), BorderThickness = new Avalonia.Thickness(0, 0, 0, 1), Child = end };
        // The width comes from the shared design tokens, and the swatch panel inside is fixed at
        // 312px (104 × 3).
        Width = Design.Tokens.InspectorWidth;
        Content = _surface;

        // The swatches preview the active tool, so they follow tool and selection changes.
        session.ToolChanged += (_, _) => Refresh();
        session.SelectionChanged += (_, _) => Refresh();
        // Remembered so it can be removed again when the editor closes.
        _stylesChanged = (_, _) => Refresh();
        // Only this handler is kept in a field. The tool and selection handlers above are
        // anonymous and stay attached.
        session.Styles.Changed += _stylesChanged;
        // Fills the preview and grid once, so the tray is populated before any session event
        // fires.
        Refresh();
    }

    /// <summary>
    /// Unhooks this tray from the session-owned style collection when the editor closes.
    /// </summary>
    internal void DetachFromSharedStyles()
        => _session.Styles.Changed -= _stylesChanged;

    /// <summary>The tool of the single selected annotation, otherwise the active tool.</summary>
    private ToolKind CurrentTool => _session.Selection.Count == 1 ? _session.Selection[0].Tool : _session.ActiveTool;

    /// <summary>
    /// The style the user is looking at: the single selected annotation's style, including its
    /// object-specific options, otherwise the session's active style.
    /// </summary>
    private AnnotationStyle CurrentStyle
    {
        get
        {
            // Starts from the selected annotation's own style when exactly one is selected. With
            // zero or several selected, it uses the session's active style.
            var style = _session.Selection.Count == 1 ? _session.Selection[0].Style : _session.ActiveStyle;
            if (_session.Selection.Count == 1 && _session.Selection[0] is StepObject stepObject)
            {
                // Finds the step's own numbering sequence by id and falls back to the document's
                // active sequence. If neither exists, numbering defaults to Numeric in the next
                // statement.
                var sequence = _session.Document.StepSequences.FirstOrDefault(s => s.Id == stepObject.SequenceId)
                               ?? _session.Document.ActiveSequence;
                style = style with { StepShape = stepObject.Shape, StepNumbering = sequence?.Numbering ?? StepNumbering.Numeric };
            }
            // Copies object-level settings into the style record, so a quick style saved from a
            // selected magnifier, cursor or watermark keeps its zoom, shape, size or text.
            // Watermark text is copied only when it is non-blank.
            if (_session.Selection.Count == 1)
                style = _session.Selection[0] switch
                {
                    MagnifyObject magnify => style with { MagnifyZoom = magnify.Zoom },
                    CursorObject cursor => style with { CursorShape = cursor.Shape, CursorSize = cursor.Size },
                    WatermarkObject mark when !string.IsNullOrWhiteSpace(mark.Text) => style with { WatermarkText = mark.Text },
                    _ => style,
                };
            return style;
        }
    }

    /// <summary>
    /// Themes the tray and redraws the swatches.
    /// </summary>
    public void ApplyPalette(EditorAccessibility.Palette palette)
    {
        // The palette is stored before any brush is assigned, because the Refresh at the end reads
        // _palette.
        ArgumentNullException.ThrowIfNull(palette);
        _palette = palette;

        _surface.Background = palette.Chrome;
        _surface.BorderBrush = palette.Border;
        _heading.Foreground = palette.Text;
        _moreStyles.Foreground = palette.MutedText;
        _themeLabel.Foreground = palette.MutedText;
        _theme.Background = palette.Field;
        _theme.Foreground = palette.FieldText;
        _theme.BorderBrush = palette.Border;
        _save.Background = palette.Field;
        _save.Foreground = palette.FieldText;
        _setDefault.Background = Brushes.Transparent;
        _setDefault.Foreground = palette.FieldText;
        // Only recoloured when the button's content is a TextBlock. The label turns to the star
        // brush when the tool's stored default equals the current style by record equality.
        if (_setDefault.Content is TextBlock defaultLabel)
            defaultLabel.Foreground = _session.Styles.Default(CurrentTool) == CurrentStyle ? Design.Tokens.StarBrush : palette.FieldText;
        Refresh();
    }

    /// <summary>
    /// Whether the tray offers its style controls for the current tool.
    /// </summary>
    internal bool ShowsStyleControls => CurrentTool.Styling() != StyleCapabilities.None;

    private void Refresh()
    {
        // Runs first so the default button's label and description match the current tool even
        // when the tool cannot be styled and the method returns early.
        RefreshDefaultButton();

        // A tool that has no visual style gets an explanation instead of controls that cannot do anything.
        var styleable = ShowsStyleControls;
        _livePreview.IsVisible = styleable;
        _grid.IsVisible = styleable;
        _setDefault.IsVisible = styleable;
        _moreStyles.IsVisible = styleable;
        _saveRow.IsVisible = styleable;
        _unstyleable.IsVisible = !styleable;
        _unstyleable.Foreground = _palette.MutedText;
        _unstyleable.Text = $"{CurrentTool.DisplayName()} has no visual style, so there is nothing to save here.";

        // Swatches are always rebuilt from scratch. Stale buttons, with their captured styles and
        // default flags, are dropped on every refresh.
        _swatches.Children.Clear();
        if (!styleable) return;
        // Keep one swatch per configuration that the preview actually draws differently.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var styles = new List<QuickStyle>();
        foreach (var style in _session.Styles.For(CurrentTool))
            if (seen.Add(PreviewSignature(CurrentTool, style.Style)))
                styles.Add(style);

        var activeSignature = PreviewSignature(CurrentTool, CurrentStyle);
        // Finds the saved style, if any, whose preview matches the style in use. That match
        // decides both the swatch cap and whether the live preview is highlighted.
        var active = styles.FirstOrDefault(s => PreviewSignature(CurrentTool, s.Style) == activeSignature);
        // Fifteen distinct saved styles with no match give 11 swatches. With a match, 12 are
        // shown.
        var presets = active is null ? MaxPresets - 1 : MaxPresets;
        foreach (var style in styles.Take(presets)) _swatches.Children.Add(BuildPreset(style));
        var activeStyle = active is null
            ? QuickStyle.Create("Current style", CurrentTool, CurrentStyle)
            : active with { Style = CurrentStyle };
        _livePreview.Content = BuildLivePreview(activeStyle, active is null);
        // Width is pinned to the panel width so the message wraps inside the 312px column instead
        // of stretching the WrapPanel.
        if (_swatches.Children.Count == 0)
            _swatches.Children.Add(new TextBlock
            {
                Text = "No saved styles for this tool yet",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Width = _swatches.Width,
                Foreground = _palette.MutedText,
            });
    }

    private void RefreshDefaultButton()
    {
        var tool = CurrentTool;
        var name = tool.DisplayName();
        // Record equality against the stored default, not a signature comparison, so any differing
        // property, even one the preview ignores, counts as not the default.
        var isDefault = _session.Styles.Default(tool) == CurrentStyle;
        // The star carries the on/off meaning visually; the words are what assistive technology reads out.
        var label = isDefault ? "★ Saved as default" : "☆ Save as default";
        // The visible star text changes, while the accessible name stays "Save as default". The
        // description below states which state applies.
        if (_setDefault.Content is TextBlock labeled) labeled.Text = label;
        EditorAccessibility.Label(_setDefault, "Save as default", isDefault
            ? $"This look is already the saved default for {name}. Select another style to change it."
            : $"Makes the current colour and thickness what {name} starts with, including after a restart.");
    }

    private Button BuildPresetButton(QuickStyle style)
    {
        // A swatch gets the 2px accent border when its tool is the current tool and its preview
        // signature matches the current style's.
        var selected = style.Tool == CurrentTool && PreviewSignature(style.Tool, style.Style) == PreviewSignature(CurrentTool, CurrentStyle);
        var isDefault = _session.Styles.Default(style.Tool) == style.Style;
        var button = new Button
        {
            Content = BuildPreview(style),
            Width = PresetWidth,
            Height = PresetHeight,
            Padding = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(4),
            Background = _palette.Panel,
            BorderBrush = selected ? _palette.Accent : _palette.Border,
            BorderThickness = new Avalonia.Thickness(selected ? 2 : 1),
        };
        var name = style.Name;
        EditorAccessibility.Label(button, isDefault ? name + " (default)" : name, isDefault
            ? $"Apply the {name} style. This is what {style.Tool.DisplayName()} starts with."
            : $"Apply the {name} style to {style.Tool.DisplayName()}");
        // Each button captures its own QuickStyle, so clicking it applies that snapshot through
        // the session.
        button.Click += (_, _) => _session.ApplyQuickStyle(style);
        return button;
    }

    private Control BuildPreset(QuickStyle style)
    {
        var isDefault = _session.Styles.Default(style.Tool) == style.Style;

        // The star is its own control in the slot, next to the preview button rather than inside it.
        var slot = new Panel { Width = PresetWidth, Height = PresetHeight, Margin = new Avalonia.Thickness(0, 0, 8, 8) };
        slot.Children.Add(BuildPresetButton(style));
        slot.Children.Add(BuildStar(style, isDefault));
        return slot;
    }

    private Control BuildLivePreview(QuickStyle label, bool highlighted)
    {
        // Reuses the swatch button, including its click handler. Clicking the live preview applies
        // the style it shows.
        var preview = BuildPresetButton(label);
        if (preview.Content is Border surface) surface.Name = "CurrentStylePreview";
        // Overrides the border from BuildPresetButton. The live preview is accented only when the
        // current style matches no saved swatch, and gets a plain border when it does match.
        preview.BorderBrush = highlighted ? _palette.Accent : _palette.Border;
        preview.BorderThickness = new Avalonia.Thickness(highlighted ? 2 : 1);
        return preview;
    }

    /// <summary>
    /// The mark for the style a tool starts with. Clicking it makes the style the tool's default,
    /// or clears the default when it already is.
    /// </summary>
    private Control BuildStar(QuickStyle style, bool isDefault)
    {
        var star = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock
            {
                Text = isDefault ? "★" : "☆",
                FontSize = 13,
                Foreground = isDefault ? Design.Tokens.StarBrush : _palette.MutedText,
            }),
            Width = 18,
            Height = 18,
            Padding = new Avalonia.Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 1, 0),
        };
        var tool = style.Tool.DisplayName();
        EditorAccessibility.Label(star, isDefault ? $"{style.Name} is the default for {tool}" : $"Make {style.Name} the default for {tool}", isDefault
            ? $"{tool} starts with this style. Click to go back to the factory setting."
            : $"Makes this what {tool} starts with, including after a restart.");
        // isDefault is captured when the star is built. A click toggles between clearing and
        // setting the default, and Refresh rebuilds the stars with the new state.
        star.Click += (_, _) =>
        {
            if (isDefault) _session.Styles.ClearDefault(style.Tool);
            else _session.Styles.SetDefault(style.Tool, style.Style);
            Refresh();
        };
        return star;
    }

    /// <summary>The swatch rendered by the engine itself: exactly what applying the style draws.</summary>
    private Control BuildPreview(QuickStyle style)
    {
        // The name marks the preview built for an unsaved "Current style". BuildLivePreview also
        // sets the same name on a matched saved style.
        var surface = new Border { Name = style.Name == "Current style" ? "CurrentStylePreview" : null, Child = StylePreview.Build(style.Tool, style.Style, _palette) };
        return surface;
    }

    /// <summary>The tools that obscure part of the image rather than draw a shape.</summary>
    internal static bool IsObscuring(ToolKind tool) => tool is ToolKind.Blur or ToolKind.Pixelate or ToolKind.Erase
        or ToolKind.Spotlight or ToolKind.Cutout;

    /// <summary>
    /// The drag tools drawn as a shape: ellipse, rectangle, filled rectangle, rounded rectangle,
    /// callout and speech balloon.
    /// </summary>
    internal static bool IsShapeLike(ToolKind tool) => tool is ToolKind.Ellipse or ToolKind.Rectangle
        or ToolKind.FilledRectangle or ToolKind.RoundedRectangle or ToolKind.Callout or ToolKind.Balloon;

    /// <summary>
    /// A configuration's identity as the swatch will actually draw it, built only from the
    /// properties the preview for that kind of tool reads.
    /// </summary>
    internal static string PreviewSignature(ToolKind tool, AnnotationStyle s)
    {
        // Rounded so float noise cannot keep near-identical swatches apart.
        string R(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // Each branch adds a tag prefix such as "line", "pen" or "shape", so equal property values
        // from different kinds of tool never compare equal.
        string signature;
        if (tool.IsDragLine())
        {
            // Mirrors the preview's clamped line width. StrokeWidth 8 gives 4, 20 gives 6, and 2
            // and 4 both give 2, so the last two collapse to one swatch.
            var lineWidth = Math.Clamp(s.StrokeWidth / 2, 2, 6);
            signature = $"line|{s.Stroke}|{R(lineWidth)}|{s.Head}|{s.Tail}|{s.Dash}|{R(s.Opacity)}";
            // Only arrows add head scale and shadow. A disabled shadow is replaced by
            // ShadowStyle.None, so disabled shadows with different settings still match.
            if (tool is ToolKind.Arrow or ToolKind.DoubleArrow)
                signature += $"|{R(s.HeadScale)}|{(s.Shadow.Enabled ? s.Shadow : ShadowStyle.None)}";
        }
        else if (tool == ToolKind.Step)
            signature = $"step|{s.Fill}|{s.Stroke}|{s.TextColour}|{s.Bold}|{s.HasFill}|{s.HasStroke}|{R(s.Opacity)}|{s.StepShape}|{s.StepNumbering}|{R(s.StrokeWidth)}|{s.Shadow.Enabled}";
        else if (tool == ToolKind.Pen)
            signature = $"pen|{s.Stroke}|{R(Math.Clamp(s.StrokeWidth / 2, 1.5, 7))}|{s.Dash}|{R(s.Opacity)}";
        else if (tool == ToolKind.Magnify)
            signature = $"magnify|{s.Stroke}|{s.HasStroke}|{R(StylePreview.MagnifyRing(s))}|{s.Dash}|{R(s.Opacity)}";
        else if (tool == ToolKind.Cursor)
            signature = $"cursor|{s.Fill}|{s.HasFill}|{s.Stroke}|{s.HasStroke}|{R(StylePreview.CursorOutline(s))}|{R(s.Opacity)}|{s.Shadow.Enabled}|{s.CursorShape}|{R(StylePreview.CursorSwatchScale(s))}";
        else if (IsObscuring(tool))
            signature = $"obscure|{tool}|{s.Fill}|{s.Stroke}|{s.HasFill}|{s.HasStroke}|{R(s.Opacity)}|{R(s.CornerRadius)}|{R(s.StrokeWidth)}";
        else if (tool == ToolKind.Highlight)
            signature = $"highlight|{s.Fill}|{s.Stroke}|{s.HasFill}|{R(s.Opacity)}";
        else if (tool == ToolKind.Simplify)
            signature = $"simplify|{s.Fill}|{s.HasFill}|{R(s.Opacity)}";
        else if (tool == ToolKind.Fill)
            signature = $"fill|{s.Fill}|{s.Stroke}|{s.HasFill}|{R(s.Opacity)}";
        else if (tool is ToolKind.Text or ToolKind.Watermark or ToolKind.Revision or ToolKind.Redaction
                 or ToolKind.Label or ToolKind.Caption)
            signature = $"text|{s.Fill}|{s.Stroke}|{s.TextColour}|{s.Bold}|{s.HasFill}|{s.HasStroke}|{R(s.Opacity)}";
        else if (IsShapeLike(tool))
            signature = $"shape|{tool}|{s.Fill}|{s.Stroke}|{s.HasFill}|{s.HasStroke}|{R(s.StrokeWidth)}|{R(s.Opacity)}|{R(s.CornerRadius)}|{s.Dash}";
        else
            signature = $"icon|{tool}";
        // Any tool not matched above gets only its kind in the signature. All of its saved styles
        // fold into one swatch.
        return signature;
    }

    // Chip surfaces for the preset swatches.
    internal static readonly SKColor DarkChip = new(43, 47, 54);   // #2B2F36
    internal static readonly SKColor LightChip = new(242, 243, 245); // #F2F3F5

    /// <summary>
    /// Copies the four channels as they are into an Avalonia colour, with alpha first as FromArgb
    /// expects.
    /// </summary>
    private static IBrush ToBrush(SKColor colour) => new SolidColorBrush(Color.FromArgb(colour.Alpha, colour.Red, colour.Green, colour.Blue));

    // Relative luminance (Rec.709).
    internal static bool IsLight(SKColor colour) => Luminance(colour) > 0.55;

    private static double Luminance(SKColor colour)
    {
        if (colour.Alpha == 0) return 1.0; // fully transparent counts as light
        // Weights on 0–255 channels, divided by 255, give a value from 0 to 1. Pure green scores
        // 0.7152.
        return (0.2126 * colour.Red + 0.7152 * colour.Green + 0.0722 * colour.Blue) / 255.0;
    }

    /// <summary>
    /// Whether an ink colour is distinguishable from the colour behind it, by relative luminance.
    /// </summary>
    internal static bool Distinguishable(SKColor ink, SKColor behind)
        => Math.Abs(Luminance(ink) - Luminance(behind)) >= 0.25;
}
