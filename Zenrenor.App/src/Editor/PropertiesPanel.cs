/*
 * Builds the editor's inspector: a heading, Style and Arrange tabs, a quick-style tray, and a
 * stack of controls that Rebuild throws away and recreates whenever the session's tool, object
 * selection, pixel selection or shared style library changes, or the palette is switched. Each
 * control's handler does one of two things. It can pass a modified AnnotationStyle through Apply
 * to the session, or it can change one property of a specific object through
 * EditorSession.EditProperty; many handlers then call Rebuild to show the new state. The _updating
 * flag stops the panel's own style writes from triggering a second rebuild. Sliders group a drag
 * into one history batch, and edits that touch several properties use History.Batch so a single
 * undo reverses them together. Stamp search, category and choice, the failed-paste flag and a
 * one-shot scroll request live in fields so they survive rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zenrenor.Capture;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;
using Tokens = Zenrenor.App.Design.Tokens;

namespace Zenrenor.App.Editor;

/// <summary>
/// Inspector control for one EditorSession. It must be detached from the shared style library
/// through DetachFromSharedStyles when its window closes.
/// </summary>
public sealed class PropertiesPanel : UserControl
{
    /// <summary>
    /// The session whose selection, active tool and style library drive every rebuild. Every edit
    /// made from the panel is sent back through it.
    /// </summary>
    private readonly EditorSession _session;
    /// <summary>
    /// Main column of style and tool controls. It is emptied at the start of each Rebuild and
    /// refilled.
    /// </summary>
    private readonly StackPanel _fields;
    /// <summary>
    /// Colour swatch rows, kept above the other fields. A Fill row is inserted at index 0, so it
    /// comes before the Colour row when a tool has both.
    /// </summary>
    private readonly StackPanel _pinned;
    /// <summary>
    /// True only while Apply is writing a style. The Styles.Changed handler reads it to skip the
    /// rebuild that the panel's own write would otherwise cause.
    /// </summary>
    private bool _updating;
    private readonly TextBlock _title;
    private readonly TextBlock _selectionCaption;
    /// <summary>
    /// Content of the Arrange tab: rotation, snapping and stacking order. It is only filled when
    /// the current capabilities include Rotation, and it is shown in place of _styleContent.
    /// </summary>
    private readonly StackPanel _arrange;
    private readonly StackPanel _styleContent;
    private readonly Button _styleTab;
    private readonly Button _arrangeTab;
    /// <summary>
    /// Source of every brush the panel uses. Brushes are copied into controls when they are built,
    /// so a palette change has to rebuild them.
    /// </summary>
    private EditorAccessibility.Palette _palette = EditorAccessibility.Palette.Standard;
    /// <summary>
    /// Held in a field so that DetachFromSharedStyles can unsubscribe the very delegate instance
    /// that was added. Removing a newly written lambda would leave the original subscribed.
    /// </summary>
    private readonly EventHandler _stylesChanged;

    public QuickStyleTray QuickStyles { get; }

    /// <summary>
    /// Final block of the scroll content, after the arrange panel. Nothing in this class adds
    /// children to it.
    /// </summary>
    public StackPanel Sections { get; } = new StackPanel();

    /// <summary>
    /// Builds the fixed parts once: heading, tabs, tray and the empty field stacks. It then
    /// subscribes to the session's events and fills the stacks through Rebuild.
    /// </summary>
    public PropertiesPanel(EditorSession session)
    {
        _session = session;
        _title = new TextBlock();
        _selectionCaption = new TextBlock();
        _styleTab = new Button { Content = "Style" };
        _arrangeTab = new Button { Content = "Arrange" };
        _styleTab.HorizontalAlignment = HorizontalAlignment.Stretch;
        _styleTab.HorizontalContentAlignment = HorizontalAlignment.Center;
        _arrangeTab.HorizontalAlignment = HorizontalAlignment.Stretch;
        _arrangeTab.HorizontalContentAlignment = HorizontalAlignment.Center;
        EditorAccessibility.Label(_styleTab, "Style", "Colour, text and appearance of the selected object or tool");
        EditorAccessibility.Label(_arrangeTab, "Arrange", "Rotation, stacking order and snapping");
        // The Style tab hides the arrange content and the Arrange tab shows it. Both go through
        // ShowArrange, which also restyles the two tabs.
        _styleTab.Click += (_, _) => ShowArrange(false);
        _arrangeTab.Click += (_, _) => ShowArrange(true);
        // Two equal star columns, so the tabs split the panel's width in half.
        var tabs = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        tabs.Children.Add(_styleTab);
        Grid.SetColumn(_arrangeTab, 1);
        tabs.Children.Add(_arrangeTab);
        _title.FontSize = 22;
        _title.FontWeight = FontWeight.SemiBold;
        _selectionCaption.FontSize = 12;
        var heading = new StackPanel { Margin = new Thickness(16), Spacing = 4, Children = { _title, _selectionCaption } };
        _arrange = new StackPanel { Margin = new Thickness(16), Spacing = 12, IsVisible = false };
        _fields = new StackPanel { Margin = new Thickness(12), Spacing = 12 };
        _pinned = new StackPanel { Margin = new Thickness(12, 12, 12, 0), Spacing = 8 };
        QuickStyles = new QuickStyleTray(session);
        _styleContent = new StackPanel
        {
            Children = { QuickStyles, _pinned, _fields },
        };
        // Horizontal scrolling is disabled, so wrap panels further down are measured against the
        // panel's width and wrap instead of growing sideways.
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Children = { heading, tabs, _styleContent, _arrange, Sections } },
        };
        // Applies the initial tab styling before the first Rebuild. Rebuild may call
        // ShowArrange(false) again if the Arrange tab ends up disabled.
        ShowArrange(false);
        Width = Tokens.InspectorWidth;
        Background = _palette.Chrome;

        // A tool change sets the scroll request before rebuilding, so that rebuild is the one that
        // brings the new tool's card into view.
        session.ToolChanged += (_, _) =>
        {
            _scrollToToolCard = true;
            Rebuild();
        };
        // Selection and pixel-selection changes rebuild without a scroll request, so the scroll
        // position stays where it was.
        session.SelectionChanged += (_, _) => Rebuild();
        session.PixelSelectionChanged += (_, _) => Rebuild();
        // A default changed elsewhere must never be written back from what this panel last built.
        _stylesChanged = (_, _) => { if (!_updating) Rebuild(); };
        // The library is shared, so this subscription outlives the panel unless
        // DetachFromSharedStyles removes it.
        session.Styles.Changed += _stylesChanged;
        Rebuild();
    }

    // The panel closes when the single editor window does. The shared library does not, and would
    // otherwise keep this session's whole document reachable through the handler it captured.
    internal void DetachFromSharedStyles()
    {
        // The tray holds its own subscription to the shared styles, so it is detached along with
        // the panel's handler.
        QuickStyles.DetachFromSharedStyles();
        _session.Styles.Changed -= _stylesChanged;
    }

    /// <summary>
    /// Stores the palette and repaints the background and the tray. ShowArrange is re-run with the
    /// current visibility so the tabs are recoloured without switching, and Rebuild recreates every
    /// field with the new brushes.
    /// </summary>
    public void ApplyPalette(EditorAccessibility.Palette palette)
    {
        _palette = palette;
        Background = _palette.Chrome;
        QuickStyles.ApplyPalette(palette);
        ShowArrange(_arrange.IsVisible);
        Rebuild();
    }

    // With exactly one object selected these controls change that object; otherwise they change
    // the next-annotation defaults.
    private AnnotationStyle CurrentStyle =>
        _session.Selection.Count == 1 ? _session.Selection[0].Style : _session.ActiveStyle;

    /// <summary>
    /// Follows the same rule as CurrentStyle: the tool of the single selected object, or the
    /// session's active tool when zero or several objects are selected.
    /// </summary>
    private ToolKind CurrentTool =>
        _session.Selection.Count == 1 ? _session.Selection[0].Tool : _session.ActiveTool;

    /// <summary>
    /// Capabilities offered when several objects are selected. Text, corner radius and the other
    /// tool-specific flags are left out, so only controls that make sense across a mixed selection
    /// appear.
    /// </summary>
    private const StyleCapabilities MultiSelection = StyleCapabilities.Stroke | StyleCapabilities.Fill
        | StyleCapabilities.Width | StyleCapabilities.Opacity
        | StyleCapabilities.Shadow | StyleCapabilities.Rotation;

    /// <summary>
    /// Reads CurrentStyle, applies the caller's change and passes the result to SetActiveStyle,
    /// with _updating set for the duration. The finally block clears the flag even if the write
    /// throws; without it, later library changes would never rebuild the panel again.
    /// </summary>
    private void Apply(System.Func<AnnotationStyle, AnnotationStyle> change)
    {
        _updating = true;
        try { _session.SetActiveStyle(change(CurrentStyle)); }
        finally { _updating = false; }
    }

    // Rebuilt rather than patched: there are dozens of fields.
    private void Rebuild()
    {
        _fields.Children.Clear();
        _pinned.Children.Clear();
        _arrange.Children.Clear();
        ToolKind tool = CurrentTool;
        var style = CurrentStyle;
        _title.Text = _session.Selection.Count > 1 ? "Selection" : tool.DisplayName();
        _title.Foreground = _palette.Text;
        // The caption depends only on the count. For example, three objects gives "3 objects
        // selected", and none gives the next-annotation wording.
        _selectionCaption.Text = _session.Selection.Count switch
        {
            0 => "Settings for the next annotation",
            1 => "1 object selected",
            _ => $"{_session.Selection.Count} objects selected",
        };
        _selectionCaption.Foreground = _palette.MutedText;
        // Several selected objects always use MultiSelection, which has no TextColour flag. So for
        // two text objects selected together, textual is false and no font controls appear.
        var capabilities = _session.Selection.Count > 1 ? MultiSelection : tool.Styling();
        bool drawsNothing = capabilities == StyleCapabilities.None;
        QuickStyles.IsVisible = !drawsNothing;
        // The Arrange tab is usable only when rotation is. Switching back to Style when it is
        // disabled keeps the panel from staying on an empty, disabled tab.
        _arrangeTab.IsEnabled = capabilities.HasFlag(StyleCapabilities.Rotation);
        if (!_arrangeTab.IsEnabled) ShowArrange(false);
        // Applies only when nothing is selected: a tool with no styling gets an explanation and
        // its hints. A selected object whose tool draws nothing gets neither.
        if (drawsNothing && _session.Selection.Count == 0)
        {
            _fields.Children.Add(Note(NoStyleReason(tool)));
            var hints = ToolHints(tool);
            if (hints.Count > 0)
            {
                var hintRows = new System.Collections.Generic.List<Control>();
                foreach (var hint in hints) hintRows.Add(Note(hint));
                _fields.Children.Add(Card("What you can do", hintRows));
            }
            if (tool == ToolKind.ColorPicker) _fields.Children.Add(PickedColoursCard());
        }
        // Text tools reuse the Stroke capability for their colour row, but that row writes
        // TextColour instead. This flag also moves the tool rows into a collapsed card further
        // down.
        bool textual = capabilities.HasFlag(StyleCapabilities.TextColour);
        // The next-watermark card edits defaults, so it is only shown while no object is selected.
        if (tool == ToolKind.Watermark && _session.Selection.Count == 0)
            _fields.Children.Add(NextWatermarkCard());
        var toolRows = new System.Collections.Generic.List<Control>();
        AddToolSpecific(tool, toolRows);
        if (toolRows.Count > 0)
        {
            // For textual tools no card is made here. Their rows go into the collapsed "More
            // settings" card after the shared rows, so there is no card here to scroll to.
            Border? toolCard = textual ? null : Card(ToolCardTitle(tool), toolRows);
            if (toolCard is not null) _fields.Children.Add(toolCard);
            // Only on a tool change, and once, so a rebuild caused by anything else cannot drag
            // the page back down.
            if (_scrollToToolCard && toolCard is not null)
            {
                _scrollToToolCard = false;
                // Posted at Loaded priority so the card has been laid out before BringIntoView
                // measures where it is.
                Dispatcher.UIThread.Post(() => toolCard.BringIntoView(), DispatcherPriority.Loaded);
            }
        }
        // Tools with no styling stop here: no swatches, sliders or Arrange content.
        if (drawsNothing) return;

        // For textual tools this row is labelled Text, shows TextColour and changes only
        // TextColour, leaving Stroke alone. For other tools it changes Stroke, and for the Stamp
        // tool it sets Fill to the same colour.
        if (capabilities.HasFlag(StyleCapabilities.Stroke))
            _pinned.Children.Add(PropertyRow(textual ? "Text" : "Colour",
                Swatches(textual ? style.TextColour : style.Stroke, colour => Apply(s => s with
                {
                    Stroke = textual ? s.Stroke : ToSk(colour),
                    TextColour = textual ? ToSk(colour) : s.TextColour,
                    // A stamp's body colour is its Fill, so the swatch row sets that too.
                    Fill = tool == ToolKind.Stamp ? ToSk(colour) : s.Fill,
                }))));
        if (capabilities.HasFlag(StyleCapabilities.Fill))
        {
            // When a tool has Fill but no Stroke, the fill is its only colour. It is labelled
            // Colour, appended, and offered without the transparent swatch. With both flags it is
            // labelled Fill, has a none option and is inserted above the Colour row.
            bool only = !capabilities.HasFlag(StyleCapabilities.Stroke);
            var row = Swatches(style.Fill, colour => Apply(s => s with { Fill = ToSk(colour) }), includeNone: !only);
            if (only) _pinned.Children.Add(PropertyRow("Colour", row));
            else _pinned.Children.Insert(0, PropertyRow("Fill", row));
        }

        var shared = new System.Collections.Generic.List<Control>();
        if (textual)
        {
            // The font choice is limited to the fixed FontNames list. The current family is
            // preselected only if it is one of those names.
            shared.Add(PropertyRow("Font", Choices(FontNames, style.FontFamily,
                name => Apply(s => s with { FontFamily = name }), name: "Font")));
            shared.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children =
            {
                Toggle("Bold", style.Bold, on => Apply(s => s with { Bold = on })),
                Toggle("Italic", style.Italic, on => Apply(s => s with { Italic = on })),
            }});
        }
        // The Step tool keeps Font, Bold and Italic but not Font size; its marker size slider is
        // in the tool rows instead.
        if (textual && tool != ToolKind.Step)
            shared.Add(Slider("Font size", style.FontSize, 8, 96, value => Apply(s => s with { FontSize = (float)value })));
        // Blur and Pixelate are left out because for them StrokeWidth is the strength or
        // block-size slider that AddToolStyleFields already adds.
        if (capabilities.HasFlag(StyleCapabilities.Width)
            && tool is not (ToolKind.Blur or ToolKind.Pixelate))
        {
            // The upper bound comes from ToolSizing using the document size, the view zoom and the
            // current width. It is recalculated on every rebuild.
            float maxWidth = ToolSizing.StrokeWidthMaximum(_session.Document.Width,
                _session.Document.Height, _session.ViewZoom, style.StrokeWidth);
            shared.Add(Slider("Width", style.StrokeWidth, 0, maxWidth,
                value => Apply(s => s with { StrokeWidth = (float)value })));
        }
        if (capabilities.HasFlag(StyleCapabilities.Opacity))
            shared.Add(Slider("Opacity", style.Opacity * 100, 5, 100, value => Apply(s => s with { Opacity = (float)(value / 100) })));
        if (capabilities.HasFlag(StyleCapabilities.CornerRadius))
            shared.Add(Slider("Corner radius", style.CornerRadius, 0, 60, value => Apply(s => s with { CornerRadius = (float)value })));
        if (capabilities.HasFlag(StyleCapabilities.Shadow))
        {
            shared.Add(Toggle("Shadow", style.Shadow.Enabled, on => Apply(s => s with { Shadow = s.Shadow with { Enabled = on } })));
            // The direction grid starts collapsed, while the on/off toggle above it stays visible.
            shared.Add(Card("Shadow direction", new System.Collections.Generic.List<Control> { ShadowGrid(style.Shadow) }, startCollapsed: true));
        }

        foreach (var row in shared) _fields.Children.Add(row);
        // Textual tools get their tool rows here, after the shared font and size rows, in a card
        // that starts closed.
        if (textual && toolRows.Count > 0) _fields.Children.Add(Card("More settings", toolRows, startCollapsed: true));

        // Without Rotation, the Arrange stack stays empty after being cleared at the top, and the
        // tab was disabled above.
        if (!capabilities.HasFlag(StyleCapabilities.Rotation)) return;
        var arrangeRows = new System.Collections.Generic.List<Control>();
        AddRotation(arrangeRows);
        // Snapping is a session setting, not part of any style, so it is written directly instead
        // of through Apply.
        arrangeRows.Add(Toggle("Snap to guides", _session.SnappingEnabled, on => _session.SnappingEnabled = on));
        AddOrdering(arrangeRows);
        foreach (var row in arrangeRows) _arrange.Children.Add(row);
    }

    /// <summary>
    /// Shows exactly one of the two content panels. The active tab gets the soft accent background,
    /// accent text and a 2-pixel bottom border; the other gets a transparent background and no
    /// border.
    /// </summary>
    private void ShowArrange(bool arrange)
    {
        _arrange.IsVisible = arrange;
        _styleContent.IsVisible = !arrange;
        foreach (var (tab, active) in new[] { (_styleTab, !arrange), (_arrangeTab, arrange) })
        {
            tab.Background = active ? _palette.AccentSoft : Brushes.Transparent;
            tab.Foreground = active ? new SolidColorBrush(Tokens.AccentText) : _palette.Text;
            // The line under the active tab is what survives a monochrome screen: colour alone
            // cannot be what says which tab you are on.
            tab.BorderThickness = new Thickness(0, 0, 0, active ? 2 : 0);
            tab.BorderBrush = _palette.Accent;
            tab.CornerRadius = new CornerRadius(0);
        }
    }

    /// <summary>
    /// Saves CurrentStyle as the default for CurrentTool. With one object selected, that is the
    /// object's own style under the object's tool. A session using the launcher's shared library
    /// goes through EditorLauncher.SaveToolDefault, and any other session writes straight to its
    /// own library. Both paths pass the session's SizingScale.
    /// </summary>
    internal void SaveCurrentAsDefault()
    {
        ToolKind tool = CurrentTool;
        var style = CurrentStyle;
        if (ReferenceEquals(_session.Styles, EditorLauncher.Styles))
            EditorLauncher.SaveToolDefault(tool, style, _session.SizingScale);
        else _session.Styles.SetDefault(tool, style, _session.SizingScale);
    }

    /// <summary>
    /// The four marking tools share the card title "Selection"; every other tool uses its display
    /// name.
    /// </summary>
    private static string ToolCardTitle(ToolKind tool) =>
        tool is ToolKind.Marquee or ToolKind.OvalMarquee or ToolKind.Freehand or ToolKind.SelectRegion
            ? "Selection"
            : tool.DisplayName();

    /// <summary>
    /// Adds style fields keyed by tool first, then marking actions for selection tools, then
    /// controls for the single selected object chosen by its runtime type. The object controls do
    /// not use Apply; each change goes through EditProperty with the old value, the new value, a
    /// setter and an undo label.
    /// </summary>
    private void AddToolSpecific(ToolKind tool, System.Collections.Generic.List<Control> into)
    {
        AddToolStyleFields(tool, into);
        if (tool.IsSelection()) AddPixelSelectionActions(into);

        var selected = _session.Selection.Count == 1 ? _session.Selection[0] : null;
        switch (selected)
        {
            case BlurObject blur:
                // A BlurObject shows one strength slider, chosen by its mode: cell size when it
                // pixelates, radius otherwise. Both range from 2 to 60.
                if (blur.Mode == ObscureMode.Pixelate)
                {
                    into.Add(Slider("Cell size", blur.CellSize, 2, 60, value => _session.EditProperty(blur.CellSize, (float)value, v => blur.CellSize = v, "Cell size")));
                }
                else
                {
                    into.Add(Slider("Blur radius", blur.Radius, 2, 60, value => _session.EditProperty(blur.Radius, (float)value, v => blur.Radius = v, "Blur radius")));
                }
                break;
            case MagnifyObject magnifier:
                into.Add(Slider("Zoom", magnifier.Zoom, 1.2, 8, value => _session.EditProperty(magnifier.Zoom, (float)value, v => magnifier.Zoom = v, "Zoom")));
                into.Add(Toggle("Circular", magnifier.Circular, on => _session.EditProperty(magnifier.Circular, on, v => magnifier.Circular = v, "Circular")));
                into.Add(Toggle("Connector lines", magnifier.ShowConnectors, on => _session.EditProperty(magnifier.ShowConnectors, on, v => magnifier.ShowConnectors = v, "Connector lines")));
                break;
            case SimplifyObject simplify:
                into.Add(Label("Style"));
                // The chosen swatch's border marks the current palette, so a choice is followed by
                // Rebuild to move that border.
                into.Add(SwatchRow(Enum.GetValues<SimplifyPalette>(), simplify.Palette,
                    palette => PaintSimplifySwatch(palette, simplify.Style),
                    chosen => { _session.EditProperty(simplify.Palette, chosen, v => simplify.Palette = v, "Simplify style"); Rebuild(); },
                    name: "Style"));
                into.Add(Toggle("Fill the background", simplify.FillBackground, on => _session.EditProperty(simplify.FillBackground, on, v => simplify.FillBackground = v, "Fill background")));
                // Sensitivity and Re-detect apply only to an object in automatic mode; a manual
                // one just gets the palette and background toggle.
                if (simplify.Automatic)
                {
                    into.Add(Slider("Sensitivity", simplify.Tolerance, 5, 120, value => _session.EditProperty(simplify.Tolerance, (int)value, v => simplify.Tolerance = v, "Simplify sensitivity")));
                    var redetect = new Button { Content = "Re-detect", FontSize = 12 };
                    EditorAccessibility.Label(redetect, "Re-detect blocks", "Scans the region again at the current sensitivity.");
                    redetect.Click += (_, _) =>
                    {
                        // Runs detection again against the current document at the stored
                        // tolerance. ToList takes a fresh block list, which replaces the old one
                        // as a single property edit.
                        _session.EditProperty<System.Collections.Generic.List<SimplifiedBlock>>(
                            simplify.Blocks,
                            simplify.DetectFor(_session.Document, simplify.Tolerance).ToList(),
                            v => simplify.Blocks = v,
                            "Re-detect simplified blocks");
                        Rebuild();
                    };
                    into.Add(redetect);
                }
                break;
            case StepObject step:
                // The marker size ranges from 18 up to a maximum that StepObject.MarkerSizeMaximum
                // computes from the document size and the marker's current diameter.
                into.Add(Slider("Marker size", step.Diameter, 18, StepObject.MarkerSizeMaximum(
                    _session.Document.Width, _session.Document.Height, step.Diameter),
                    value => _session.EditProperty(step.Diameter, (float)value, v => step.Diameter = v, "Marker size")));
                into.Add(Label("Shape"));
                into.Add(SwatchRow(Enum.GetValues<StepShape>(), step.Shape,
                    shape => PaintStepSwatch(shape, step.Label, step.Style),
                    chosen => { _session.EditProperty(step.Shape, chosen, v => step.Shape = v, "Step shape"); Rebuild(); },
                    name: "Shape"));
                // The flip button is offered only for shapes that StepObject.Points reports as
                // pointing. Flipping toggles the stored flag and rebuilds.
                if (StepObject.Points(step.Shape))
                {
                    var flip = new Button { Content = "Flip pointer", FontSize = 12 };
                    EditorAccessibility.Label(flip, "Flip pointer", "Points the marker the other way, left to right.");
                    flip.Click += (_, _) => { _session.EditProperty(step.Flipped, !step.Flipped, v => step.Flipped = v, "Flip pointer"); Rebuild(); };
                    into.Add(flip);
                }
                // Numbering is a property of the sequence, not of one marker.
                AddStepNumbering(step, into);
                break;
            case WatermarkObject watermark:
            {
                // Only when there is something to clear.
                if (watermark.Text.Length > 0 || !string.IsNullOrWhiteSpace(watermark.ImagePath))
                {
                    var clear = new Button { Content = "Clear watermark", FontSize = 12 };
                    EditorAccessibility.Label(clear, "Clear the watermark", "Removes the words and the picture, leaving it blank.");
                    clear.Click += (_, _) =>
                    {
                        // Both edits run inside one batch, so a single undo brings back the words
                        // and the picture together.
                        using (_session.Document.History.Batch("Clear watermark"))
                        {
                            _session.EditProperty(watermark.Text, string.Empty, v => watermark.Text = v, "Watermark words");
                            _session.EditProperty(watermark.ImagePath, null, v => watermark.ImagePath = v, "Watermark picture");
                        }
                        Rebuild();
                    };
                    into.Add(clear);
                }
                into.Add(Label("Words"));
                into.Add(TextField("Watermark words", watermark.Text,
                    value => _session.EditProperty(watermark.Text, value, v => watermark.Text = v, "Watermark words")));
                into.Add(Label("Picture"));
                into.Add(WatermarkPictureRow(watermark));
                into.Add(Label("Position"));
                into.Add(AnchorGrid(watermark));
                into.Add(Slider("Angle", watermark.Angle, -90, 90, value => _session.EditProperty(watermark.Angle, (float)value, v => watermark.Angle = v, "Watermark angle")));
                into.Add(Slider("Size", watermark.Scale, 0.25, 4, value => _session.EditProperty(watermark.Scale, (float)value, v => watermark.Scale = v, "Watermark size")));
                into.Add(Toggle("Repeat across the picture", watermark.Tiled, on => _session.EditProperty(watermark.Tiled, on, v => watermark.Tiled = v, "Watermark tiling")));
                AddWatermarkTemplates(watermark, into);
                break;
            }
            case SpotlightObject spotlight:
                into.Add(Slider("Outside blur", spotlight.OutsideBlur, 0, 30, value => _session.EditProperty(spotlight.OutsideBlur, (float)value, v => spotlight.OutsideBlur = v, "Outside blur")));
                break;
            case CalloutObject callout:
                into.Add(Label("Shape"));
                // ArrowCallout is filtered out, so that shape cannot be chosen from this row.
                into.Add(SwatchRow(Enum.GetValues<CalloutShape>().Where(s => s != CalloutShape.ArrowCallout).ToArray(), callout.Shape,
                    shape => PaintCalloutSwatch(shape, callout.Style),
                    chosen => { _session.EditProperty(callout.Shape, chosen, v => callout.Shape = v, "Shape"); Rebuild(); },
                    name: "Shape"));
                break;
            case ArrowObject arrow:
                into.Add(Toggle("Bezier curve", arrow.Curved, on =>
                {
                    // When the curve is turned on and the control point is still the default
                    // value, a starting point is computed from the arrow's ends. Otherwise the
                    // stored point is kept, so turning the curve off and on again brings back the
                    // earlier bend.
                    var control = on && arrow.Control == default
                        ? ArrowObject.DefaultControl(arrow.Start, arrow.End) : arrow.Control;
                    // The flag and the control point are recorded in one batch, so undo
                    // straightens or re-curves the arrow in one step.
                    using (_session.Document.History.Batch("Bezier curve"))
                    {
                        _session.EditProperty(arrow.Curved, on, v => arrow.Curved = v, "Bezier curve");
                        _session.EditProperty(arrow.Control, control, v => arrow.Control = v, "Bezier curve");
                    }
                }));
                break;
            case MoveRegionObject move:
                // Rebuilds after toggling because the gap-fill choice below is shown only when the
                // region is moved rather than copied.
                into.Add(Toggle("Copy it, leave the original", move.CopySource, on =>
                {
                    _session.EditProperty(move.CopySource, on, v => move.CopySource = v, "Copy it, leave the original");
                    Rebuild();
                }));
                if (!move.CopySource)
                {
                    into.Add(Label("Fill the gap with"));
                    // The enum names are shown as they are and parsed back with Enum.Parse, so the
                    // displayed strings must stay equal to the member names.
                    into.Add(Choices(Enum.GetValues<VacatedFill>().Select(v => v.ToString()).ToArray(), move.Fill.ToString(),
                        chosen => _session.EditProperty(move.Fill, Enum.Parse<VacatedFill>(chosen), v => move.Fill = v, "Fill the gap with"), "Fill the gap with"));
                }
                break;
            case CursorObject cursor:
                into.Add(Slider("Size", cursor.Size, 12, 240, value => _session.EditProperty(cursor.Size, (float)value, v => cursor.Size = v, "Size")));
                into.Add(Label("Shape"));
                into.Add(Choices(Enum.GetValues<CursorShape>().Select(s => s.ToString()).ToArray(), cursor.Shape.ToString(),
                    chosen => _session.EditProperty(cursor.Shape, Enum.Parse<CursorShape>(chosen), v => cursor.Shape = v, "Shape"), "Shape"));
                into.Add(Toggle("Highlight ring", cursor.Highlight, on => _session.EditProperty(cursor.Highlight, on, v => cursor.Highlight = v, "Highlight ring")));
                // The ring size slider depends on Highlight as it was when the panel was built.
                // Toggling Highlight does not rebuild.
                if (cursor.Highlight)
                    into.Add(Slider("Ring size", cursor.HighlightRadius, 12, 160, value => _session.EditProperty(cursor.HighlightRadius, (float)value, v => cursor.HighlightRadius = v, "Ring size")));
                break;
            case CutOutObject cut:
                into.Add(Label("Seam"));
                into.Add(Choices(Enum.GetValues<SeamStyle>().Select(s => s.ToString()).ToArray(), cut.Seam.ToString(),
                    chosen => _session.EditProperty(cut.Seam, Enum.Parse<SeamStyle>(chosen), v => cut.Seam = v, "Seam"), "Seam"));
                break;
            default:
                // Any selected object not matched above gets nothing. With no single object
                // selected (none or several) and the Step tool active, the active sequence's
                // numbering is shown.
                if (tool == ToolKind.Step && selected is null) AddStepNumbering(null, into);
                break;
        }
    }

    /// <summary>
    /// Shows a status note and six actions in a three-by-two grid. Every button is disabled while
    /// nothing is marked.
    /// </summary>
    private void AddPixelSelectionActions(System.Collections.Generic.List<Control> into)
    {
        bool hasSelection = _session.HasPixelSelection;
        into.Add(Note(hasSelection
            ? "Marked. Copy, cut or apply an effect to just this area."
            : "Nothing marked yet."));
        var grid = new Avalonia.Controls.Primitives.UniformGrid { Columns = 3, Rows = 2 };
        grid.Children.Add(SelectionButton("Copy", SelectionAction.Copy, hasSelection));
        grid.Children.Add(SelectionButton("Cut", SelectionAction.Cut, hasSelection));
        grid.Children.Add(SelectionButton("Deselect", SelectionAction.Deselect, hasSelection));
        grid.Children.Add(SelectionButton("Blur", SelectionAction.Blur, hasSelection));
        grid.Children.Add(SelectionButton("Pixelate", SelectionAction.Pixelate, hasSelection));
        grid.Children.Add(SelectionButton("Redact", SelectionAction.Redact, hasSelection));
        into.Add(grid);
    }

    // The editor window owns the document, so the panel hands the request up rather than touching
    // the session itself.
    public event EventHandler<SelectionAction>? SelectionActionRequested;

    /// <summary>
    /// Builds one action button. A click only raises SelectionActionRequested with the action; the
    /// handler that subscribes does the work.
    /// </summary>
    private Button SelectionButton(string text, SelectionAction action, bool enabled)
    {
        var button = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = text, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center }),
            Margin = new Thickness(2),
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            Background = _palette.Field,
            Foreground = _palette.FieldText,
            IsEnabled = enabled,
        };
        EditorAccessibility.Label(button, text, SelectionActionHelp(action));
        button.Click += (_, _) => SelectionActionRequested?.Invoke(this, action);
        return button;
    }

    /// <summary>
    /// Deselect has no arm of its own and uses the default text.
    /// </summary>
    private static string SelectionActionHelp(SelectionAction action) => action switch
    {
        SelectionAction.Copy => "Copy the marked pixels to the clipboard",
        SelectionAction.Cut => "Copy the marked pixels to the clipboard and remove them",
        SelectionAction.Blur => "Blur the marked pixels",
        SelectionAction.Pixelate => "Pixelate the marked pixels",
        SelectionAction.Redact => "Replace the marked pixels with a solid colour",
        _ => "Clear the marked area",
    };

    /// <summary>
    /// These fields depend on the tool, not on the selected object, and write through Apply. With
    /// one object selected they restyle that object; otherwise they change the defaults.
    /// </summary>
    private void AddToolStyleFields(ToolKind tool, System.Collections.Generic.List<Control> into)
    {
        var style = CurrentStyle;
        switch (tool)
        {
            // Blur and Pixelate store their strength in StrokeWidth. The slider starts at 4 for
            // block size and at 6 for blur strength, and both stop at 60.
            case ToolKind.Blur or ToolKind.Pixelate:
                bool pixelate = tool == ToolKind.Pixelate;
                into.Add(Slider(pixelate ? "Block size" : "Blur strength", style.StrokeWidth,
                    pixelate ? 4 : 6, 60, value => Apply(s => s with { StrokeWidth = (float)value })));
                break;
            case ToolKind.Line or ToolKind.Arrow:
                into.Add(Label("End style"));
                // Both ends share the EndNames list. The chosen string is parsed back into
                // ArrowEnd for Head or Tail.
                into.Add(Choices(EndNames, style.Head.ToString(), chosen => Apply(s => s with { Head = Enum.Parse<ArrowEnd>(chosen) }), name: "End style"));
                into.Add(Label("Start style"));
                into.Add(Choices(EndNames, style.Tail.ToString(), chosen => Apply(s => s with { Tail = Enum.Parse<ArrowEnd>(chosen) }), name: "Start style"));
                into.Add(Slider("Head size", style.HeadScale, 1.2, 6, value => Apply(s => s with { HeadScale = (float)value })));
                break;
        }

        switch (tool)
        {
            // Only the stroke-drawing tools listed here get a dash choice.
            case ToolKind.Pen or ToolKind.Line or ToolKind.Rectangle
                or ToolKind.SolidRectangle or ToolKind.Oval or ToolKind.RoundedSquare
                or ToolKind.RoundedRectangle or ToolKind.Heart or ToolKind.Callout
                or ToolKind.Arrow or ToolKind.MoveRegion:
                into.Add(Label("Line style"));
                into.Add(Choices(Enum.GetValues<StrokeDash>().Select(d => d.ToString()).ToArray(), style.Dash.ToString(),
                    chosen => Apply(s => s with { Dash = Enum.Parse<StrokeDash>(chosen) }), name: "Line style"));
                break;
        }

        // Text layout controls for the tools that lay out text blocks: alignment, padding and an
        // outline with its own colour and width.
        if (tool is ToolKind.Text or ToolKind.Note or ToolKind.Watermark or ToolKind.SpeechBubble or ToolKind.TableTool)
        {
            into.Add(Label("Alignment"));
            into.Add(Choices(Enum.GetValues<TextAlign>().Select(a => a.ToString()).ToArray(), style.Align.ToString(),
                chosen => Apply(s => s with { Align = Enum.Parse<TextAlign>(chosen) }), name: "Alignment"));
            into.Add(Slider("Padding", style.Padding, 0, 40, value => Apply(s => s with { Padding = (float)value })));
            into.Add(Label("Text outline"));
            // The outline row includes the transparent swatch, so an outline can be removed by
            // colour as well as by setting its size to zero.
            into.Add(Swatches(style.TextOutline, colour => Apply(s => s with { TextOutline = ToSk(colour) }), includeNone: true));
            into.Add(Slider("Outline size", style.TextOutlineWidth, 0, 12, value => Apply(s => s with { TextOutlineWidth = (float)value })));
        }

        if (tool == ToolKind.Stamp) AddStampPicker(into);

        if (tool == ToolKind.Cursor)
        {
            into.Add(Slider("Size", style.CursorSize, 12, 240, value => Apply(s => s with { CursorSize = (float)value })));
            into.Add(Label("Shape"));
            // The shapes are shown through Spaced. On selection the spaces are removed and the
            // name is parsed ignoring case, because Spaced lowercases every word after the first.
            // A name like ArrowOutline would be shown as "Arrow outline" and read back as
            // "Arrowoutline", which still matches.
            into.Add(Choices(Enum.GetValues<CursorShape>().Select(Spaced).ToArray(), Spaced(style.CursorShape),
                chosen => Apply(s => s with { CursorShape = Enum.Parse<CursorShape>(chosen.Replace(" ", ""), ignoreCase: true) }), name: "Shape"));
        }

        if (tool == ToolKind.Fill)
            into.Add(Slider("Tolerance", style.FillTolerance, 0, 100, value => Apply(s => s with { FillTolerance = (float)value })));

        // Region selection reuses the fill tool's FillTolerance field and range, so both tools
        // share one tolerance value.
        if (tool == ToolKind.SelectRegion)
            into.Add(Slider("Tolerance", style.FillTolerance, 0, 100,
                value => Apply(s => s with { FillTolerance = (float)value })));

        if (tool == ToolKind.Pen)
        {
            into.Add(Toggle("Smooth", style.PenSmoothing, on => Apply(s => s with { PenSmoothing = on })));
            // PenPressure is stored from 0 to 1 and shown from 0 to 100, so a slider at 25 writes
            // 0.25.
            into.Add(Slider("Calligraphy", style.PenPressure * 100, 0, 100, value => Apply(s => s with { PenPressure = (float)(value / 100) })));
        }
    }

    private static string Spaced(CursorShape shape)
    {
        // Enum names cannot carry spaces, so the label is built at the UI boundary only and
        // round-trips back through the enum on selection.
        string pretty = System.Text.RegularExpressions.Regex.Replace(shape.ToString(), "(?<!^)([A-Z])", " $1");
        return pretty[0] + pretty[1..].ToLowerInvariant();
    }

    /// <summary>
    /// Set by the host to supply the stamps folder. When it is unset or returns null, StampFolder
    /// passes an empty string to StampCatalogue.Load.
    /// </summary>
    public Func<string>? StampFolderPath { get; set; }
    private string StampFolder() => StampFolderPath?.Invoke() ?? string.Empty;

    private void AddStampPicker(System.Collections.Generic.List<Control> into)
    {
        // The catalogue is loaded on first use and kept for the panel's lifetime, so later
        // rebuilds reuse it instead of reading the folder again.
        _stamps ??= StampCatalogue.Load(StampFolder());
        var catalogue = _stamps;
        // "All" is placed in front of the real categories as a pseudo-entry; the search maps it to
        // a null category.
        var categories = new System.Collections.Generic.List<string> { AllCategories };
        categories.AddRange(catalogue.Categories);
        var category = new ComboBox
        {
            ItemsSource = categories,
            SelectedItem = _stampCategory,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 13,
        };
        var search = new TextBox { Text = _stampSearch, Watermark = "Search stamps", FontSize = 13 };
        var grid = new WrapPanel { Orientation = Orientation.Horizontal };
        var scroll = new ScrollViewer
        {
            Content = grid,
            MaxHeight = 260,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        var count = new TextBlock { FontSize = 13, Foreground = _palette.MutedText, Margin = new Thickness(0, 4, 0, 0) };
        var empty = new TextBlock { FontSize = 13, Foreground = _palette.MutedText, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };

        // This local Rebuild hides the panel's Rebuild inside the method. It refreshes only the
        // stamp grid, the empty message and the count, so typing or changing category does not
        // recreate the search box or the combo box.
        void Rebuild()
        {
            grid.Children.Clear();
            string? chosenCategory = _stampCategory == AllCategories ? null : _stampCategory;
            var matches = catalogue.Search(_stampSearch, chosenCategory);
            foreach (var entry in matches) grid.Children.Add(StampButton(entry));
            empty.IsVisible = matches.Count == 0;
            // The empty message quotes the search text and, when a category is chosen, names it
            // too.
            empty.Text = "Nothing matches “" + _stampSearch + "”"
                + (chosenCategory is null ? "." : $" in {chosenCategory}.")
                + " Put your own PNGs in the stamps folder to add more.";
            int total = catalogue.All.Count;
            // When every stamp matches, this shows "80 stamps"; when a filter narrows the results
            // it shows something like "12 of 80 stamps".
            count.Text = matches.Count == total ? $"{total} stamps" : $"{matches.Count} of {total} stamps";
        }

        category.SelectionChanged += (_, _) =>
        {
            // A cleared selection falls back to "All". The stored value survives full rebuilds, so
            // the filter is kept.
            _stampCategory = category.SelectedItem as string ?? AllCategories;
            Rebuild();
        };
        search.TextChanged += (_, _) => { _stampSearch = search.Text ?? string.Empty; Rebuild(); };
        EditorAccessibility.Label(category, "Stamp category", "Show only stamps in one category");
        EditorAccessibility.Label(search, "Search stamps", "Type any word for the stamp you want, not only its name");
        into.Add(Label("Category"));
        into.Add(category);
        into.Add(search);
        into.Add(scroll);
        into.Add(empty);
        into.Add(count);
        Rebuild();
    }

    /// <summary>
    /// A stamp button outlined thicker with the accent when its Id is the remembered choice. A
    /// click records the choice and the art for the next stamp placed. If one StampObject is
    /// selected, its art is also replaced in place and the document is marked changed. A full
    /// Rebuild then moves the outline.
    /// </summary>
    private Control StampButton(StampEntry entry)
    {
        bool chosen = _stampChoice == entry.Id;
        var button = new Button
        {
            // A button per stamp rather than a grid of pictures, so each one can be found by how it
            // is read aloud and marked on its own.
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 4, 4),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Background = _palette.Field,
            BorderBrush = chosen ? _palette.Accent : _palette.Border,
            BorderThickness = new Thickness(chosen ? 2 : 1),
            Content = StampPreview(entry),
        };
        EditorAccessibility.Label(button, entry.Name + " stamp", entry.Name + ", from " + entry.Category);
        button.Click += (_, _) =>
        {
            _stampChoice = entry.Id;
            _session.ActiveStampArtId = entry.ArtId;
            // These properties are set directly, not through EditProperty. The glyph is only
            // replaced when the entry has one.
            if (_session.Selection.Count == 1 && _session.Selection[0] is StampObject chosenStamp)
            {
                if (entry.Glyph is { } glyph) chosenStamp.Glyph = glyph;
                chosenStamp.ArtId = entry.ArtId;
                chosenStamp.ImagePath = entry.ImagePath;
                chosenStamp.SetName = entry.Category;
                _session.Document.Touch();
            }
            Rebuild();
        };
        return button;
    }

    private Control StampPreview(StampEntry entry)
    {
        // Built-in entries are served from the static cache by Id. Anything else is drawn fresh
        // every time.
        if (PreviewCache.TryGetValue(entry.Id, out var cached))
            return new Image { Source = cached, Width = 30, Height = 30, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        // The same drawing path as the marker on the canvas, so the button cannot
        // promise something the picture does not deliver.
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(30, 30, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
        using (var sk = new SkiaSharp.SKCanvas(bitmap))
        {
            sk.Clear(SkiaSharp.SKColors.Transparent);
            var stamp = new StampObject
            {
                Rect = SkiaSharp.SKRect.Create(2, 2, 26, 26),
                Glyph = entry.Glyph.GetValueOrDefault(),
                ArtId = entry.ArtId,
                ImagePath = entry.ImagePath,
                Style = ToolDefaults.For(ToolKind.Stamp) with { Shadow = ShadowStyle.None, StrokeWidth = 2 },
            };
            stamp.Render(sk);
            sk.Flush();
        }
        // The Skia bitmap is encoded to PNG and decoded into an Avalonia bitmap. The Skia bitmap
        // is disposed after the stream has been read.
        using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        using var avaloniaData = new System.IO.MemoryStream(data.ToArray());
        var preview = new Avalonia.Media.Imaging.Bitmap(avaloniaData);
        bitmap.Dispose();
        // Built-in previews never change, so caching them saves a decode on every panel rebuild.
        // User stamps are left out so a replaced file is not shown stale.
        if (entry.IsBuiltIn) PreviewCache[entry.Id] = preview;
        return new Image { Source = preview, Width = 30, Height = 30, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }

    // Shared by a selected marker and the Step tool's defaults.
    private void AddStepNumbering(StepObject? step, System.Collections.Generic.List<Control> into)
    {
        string? id = step?.SequenceId;
        var sequence = id is null
            ? _session.Document.ActiveSequence
            : _session.Document.StepSequences.FirstOrDefault(s => s.Id == id);
        if (sequence is null) return;
        var swatchStyle = step?.Style ?? ToolDefaults.For(ToolKind.Step);
        var swatchShape = step?.Shape ?? sequence.PendingShape ?? sequence.Members.LastOrDefault()?.Shape ?? _session.Styles.Active(ToolKind.Step).StepShape;

        into.Add(Label("Numbering"));
        into.Add(SwatchRow(Enum.GetValues<StepNumbering>(), sequence.Numbering,
            numbering => PaintStepSwatch(swatchShape, FirstLabelFor(numbering), swatchStyle),
            chosen =>
            {
                // Changing the numbering edits the sequence directly, renumbers its existing
                // members and marks the document changed. It does not go through EditProperty.
                sequence.Numbering = chosen;
                sequence.Renumber();
                _session.Document.Touch();
                Rebuild();
            }, name: "Numbering"));
        into.Add(Label("Next three"));
        // The preview starts after the last marker: with four markers it shows the labels for 5, 6
        // and 7, formatted by StepSequence.FormatAs in the current numbering.
        into.Add(NextThreeMarkers(swatchShape, sequence.Numbering, swatchStyle, sequence.Count + 1));

        var restart = new Button
        {
            Content = new TextBlock { Text = "Restart numbering here", FontSize = 12 },
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Background = _palette.Field,
            Foreground = _palette.FieldText,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        EditorAccessibility.Label(restart, "Restart numbering here");
        restart.Click += (_, _) =>
        {
            // Starts a new sequence with the current numbering style, then rebuilds so the panel
            // shows that new sequence's state.
            _session.Document.StartNewSequence(sequence.Numbering);
            Rebuild();
        };
        into.Add(restart);
    }

    // A miniature of the real element rather than a bare diamond, so a shape reads as the marker it
    // will place.
    private static Control PaintStepSwatch(StepShape shape, string label, AnnotationStyle style)
    {
        // Draws a real StepObject on a 64-pixel transparent canvas. FitInSquare supplies the
        // centre and diameter for that square given the stroke width, and the image is scaled down
        // to 28 pixels.
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(64, 64, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(SkiaSharp.SKColors.Transparent);
            var (centre, diameter) = StepObject.FitInSquare(shape, 64, 6, style.StrokeWidth);
            var marker = new StepObject { Shape = shape, Label = label, Centre = centre, Diameter = diameter, Style = style };
            marker.Render(canvas);
            canvas.Flush();
        }
        return new Image
        {
            Source = QuickAnnotate.QuickAnnotateCanvas.ToAvalonia(bitmap),
            Width = 28,
            Height = 28,
            Stretch = Avalonia.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private static Control PaintCalloutSwatch(CalloutShape shape, AnnotationStyle style)
    {
        // A drawn sample is the way to tell the callout shapes apart on sight.
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(64, 64, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(SkiaSharp.SKColors.Transparent);
            // An empty-text callout filling most of the 64-pixel square, drawn in the current
            // style and shown at 28 pixels.
            var sample = new CalloutObject { Shape = shape, Text = string.Empty, Rect = new SkiaSharp.SKRect(6, 14, 58, 50) };
            sample.Style = style;
            sample.Render(canvas);
            canvas.Flush();
        }
        return new Image
        {
            Source = QuickAnnotate.QuickAnnotateCanvas.ToAvalonia(bitmap),
            Width = 28,
            Height = 28,
            Stretch = Avalonia.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    // Each palette gets three distinguishable bands so the row reads as a choice of look rather
    // than three duplicates.
    private static Control PaintSimplifySwatch(SimplifyPalette palette, AnnotationStyle style)
    {
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(64, 64, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(SkiaSharp.SKColors.Transparent);
            // Three fixed blocks stand in for detected content. FillBackground is off, so only the
            // palette's treatment of the blocks shows.
            var frame = new SimplifyObject
            {
                Rect = new SkiaSharp.SKRect(2, 2, 62, 62),
                Style = style,
                Palette = palette,
                FillBackground = false,
                Blocks =
                [
                    new() { Rect = new SkiaSharp.SKRect( 8, 10, 56, 22), Colour = SkiaSharp.SKColors.SlateGray },
                    new() { Rect = new SkiaSharp.SKRect( 8, 30, 40, 42), Colour = SkiaSharp.SKColors.CadetBlue },
                    new() { Rect = new SkiaSharp.SKRect( 8, 46, 48, 58), Colour = SkiaSharp.SKColors.IndianRed },
                ],
            };
            frame.Render(canvas);
            canvas.Flush();
        }
        return new Image
        {
            Source = QuickAnnotate.QuickAnnotateCanvas.ToAvalonia(bitmap),
            Width = 28,
            Height = 28,
            Stretch = Avalonia.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// The label the first marker gets under each numbering. Numeric and any numbering not listed
    /// start at "1".
    /// </summary>
    internal static string FirstLabelFor(StepNumbering numbering) => numbering switch
    {
        StepNumbering.UpperAlpha => "A",
        StepNumbering.LowerAlpha => "a",
        StepNumbering.UpperRoman => "I",
        StepNumbering.LowerRoman => "i",
        _ => "1",
    };

    // A button per entry rather than a ComboBox, sized and spaced as a thumb. Rows wrap so that
    // no swatch draws past the panel's edge.
    private Control SwatchRow<T>(System.Collections.Generic.IReadOnlyList<T> options, T current,
        Func<T, Control> draw, Action<T> chosen, string name)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal, ItemWidth = 38, ItemHeight = 38 };
        foreach (var option in options)
        {
            bool isChosen = EqualityComparer<T>.Default.Equals(option, current);
            var button = new Button
            {
                Width = StepSwatchSize,
                Height = StepSwatchSize,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                Background = _palette.Field,
                BorderThickness = new Thickness(isChosen ? 2 : 1),
                BorderBrush = isChosen ? _palette.Accent : _palette.Border,
                Content = draw(option),
            };
            // Friendly names read better than enum names, and a swatch must be identifiable
            // without its colour.
            EditorAccessibility.Label(button, name + ": " + Friendly(option?.ToString() ?? ""));
            T picked = option;
            button.Click += (_, _) => chosen(picked);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Turns the enum names used for labels into readable words. Names not listed pass through
    /// unchanged, so an anchor such as TopLeft is labelled "Watermark TopLeft".
    /// </summary>
    internal static string Friendly(string enumName) => enumName switch
    {
        "RoundedSquare" => "Rounded square",
        "RoundedRectangle" => "Rounded rectangle",
        "SpeechBubble" => "Speech bubble",
        "ThoughtBubble" => "Thought bubble",
        "ArrowCallout" => "Arrow",
        "Numeric" => "Numbers",
        "UpperAlpha" => "Capital letters",
        "LowerAlpha" => "Small letters",
        "UpperRoman" => "Roman numerals",
        "LowerRoman" => "Small roman numerals",
        _ => enumName,
    };

    // The next three labels the marker will place, drawn rather than worded.
    private Control NextThreeMarkers(StepShape shape, StepNumbering numbering, AnnotationStyle style, int startingAt)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Spacing = 4 };
        // Formats three consecutive labels starting at startingAt and draws each one with the same
        // shape and style.
        for (int i = 0; i < 3; i++)
        {
            string label = StepSequence.FormatAs(numbering, startingAt + i);
            row.Children.Add(PaintStepSwatch(shape, label, style));
        }
        return row;
    }

    /// <summary>
    /// Nine buttons in row-major order, so the three-column UniformGrid lays them out as they sit
    /// on the canvas. The current anchor's cell is filled with the accent colour.
    /// </summary>
    private Control AnchorGrid(WatermarkObject watermark)
    {
        var order = new[] { CanvasAnchor.TopLeft, CanvasAnchor.TopCenter, CanvasAnchor.TopRight, CanvasAnchor.MiddleLeft, CanvasAnchor.Center, CanvasAnchor.MiddleRight, CanvasAnchor.BottomLeft, CanvasAnchor.BottomCenter, CanvasAnchor.BottomRight };
        var grid = new Avalonia.Controls.Primitives.UniformGrid { Columns = 3, Rows = 3, Width = 84, Height = 84, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var here in order)
        {
            bool chosen = watermark.Anchor == here;
            var cell = new Button
            {
                Margin = new Thickness(1),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                Background = chosen ? _palette.Accent : _palette.Field,
                BorderBrush = _palette.Border,
                BorderThickness = new Thickness(1),
                Content = EditorAccessibility.Decorative(new TextBlock { Text = "■", FontSize = 9, Foreground = chosen ? _palette.Chrome : _palette.MutedText, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }),
            };
            EditorAccessibility.Label(cell, "Watermark " + Friendly(here.ToString()));
            cell.Click += (_, _) =>
            {
                // The anchor change and both offset resets share one batch. The watermark sits
                // exactly on the new anchor, and one undo restores the old position and offsets.
                using (_session.Document.History.Batch("Watermark position"))
                {
                    _session.EditProperty(watermark.Anchor, here, v => watermark.Anchor = v, "Watermark position");
                    _session.EditProperty(watermark.OffsetX, 0f, v => watermark.OffsetX = v, "Watermark offset");
                    _session.EditProperty(watermark.OffsetY, 0f, v => watermark.OffsetY = v, "Watermark offset");
                }
                Rebuild();
            };
            grid.Children.Add(cell);
        }
        return grid;
    }

    // Same shape as the watermark's anchor grid, but the middle cell is a real choice: it turns the
    // shadow off instead of placing it.
    private Control ShadowGrid(ShadowStyle current)
    {
        // The cells run over y and then x from -1 to 1, each step worth 3 units of offset. For
        // example, x=1, y=-1 gives OffsetX 3 and OffsetY -3, labelled "up and right".
        var grid = new Avalonia.Controls.Primitives.UniformGrid { Columns = 3, Rows = 3, Width = 84, Height = 84, HorizontalAlignment = HorizontalAlignment.Left };
        for (int y = -1; y <= 1; y++)
        {
            for (int x = -1; x <= 1; x++)
            {
                float offsetX = x * 3, offsetY = y * 3;
                bool isOff = x == 0 && y == 0;
                // A direction cell counts as chosen only when the shadow is enabled and both
                // offsets are within 0.01 of its own. A shadow at other offsets, say 5 and 5,
                // highlights no cell.
                bool chosen = isOff
                    ? !current.Enabled
                    : current.Enabled && MathF.Abs(current.OffsetX - offsetX) < 0.01f && MathF.Abs(current.OffsetY - offsetY) < 0.01f;
                string name = isOff ? "No shadow" : "Shadow " + Compass(x, y);
                var cell = new Button
                {
                    Margin = new Thickness(1),
                    Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(4),
                    Background = chosen ? _palette.Accent : _palette.Field,
                    BorderBrush = _palette.Border,
                    BorderThickness = new Thickness(1),
                    // The middle cell is shown as ∅ so the off choice reads differently from a
                    // direction rather than being a silent blank.
                    Content = new TextBlock { Text = isOff ? "∅" : "■", FontSize = isOff ? 12 : 9, Foreground = chosen ? _palette.Chrome : _palette.MutedText, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                };
                EditorAccessibility.Label(cell, name, isOff ? "Removes the shadow." : "Casts the shadow " + Compass(x, y) + ".");
                cell.Click += (_, _) => Apply(s =>
                {
                    // Copies the style with an empty with-expression, then assigns Shadow on the
                    // copy. The off cell replaces the shadow with ShadowStyle.None; a direction
                    // keeps the other shadow settings, turns it on and sets both offsets.
                    AnnotationStyle next = s with { };
                    next.Shadow = isOff ? ShadowStyle.None : s.Shadow with { Enabled = true, OffsetX = offsetX, OffsetY = offsetY };
                    return next;
                });
                grid.Children.Add(cell);
            }
        }
        return grid;
    }

    /// <summary>
    /// Direction words for the grid cells. The (0, 0) arm is never used for a label, because the
    /// middle cell is named "No shadow" instead.
    /// </summary>
    private static string Compass(int column, int row) => (column, row) switch
    {
        (-1, -1) => "up and left",
        (0, -1) => "up",
        (1, -1) => "up and right",
        (-1, 0) => "left",
        (1, 0) => "right",
        (-1, 1) => "down and left",
        (0, 1) => "down",
        (1, 1) => "down and right",
        _ => "nowhere",
    };

    /// <summary>
    /// Only a single selected object can be rotated. The slider writes the new transform itself and
    /// reports the old and new values to RecordTransform. The slider's drag batch collects those
    /// reports into one undo step.
    /// </summary>
    private void AddRotation(System.Collections.Generic.List<Control> into)
    {
        if (_session.Selection.Count != 1) return;
        var single = _session.Selection[0];
        into.Add(Slider("Rotation", single.Transform.Rotation, -180, 180, value =>
        {
            var old = single.Transform;
            single.Transform = old with { Rotation = (float)value };
            _session.RecordTransform(single, old, single.Transform);
        }));
        var reset = new Button
        {
            Content = new TextBlock { Text = "Straighten", FontSize = 12 },
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Background = _palette.Field,
            Foreground = _palette.FieldText,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        EditorAccessibility.Label(reset, "Straighten", "Puts the rotation back to zero.");
        reset.Click += (_, _) =>
        {
            // Straighten goes through EditProperty with the rotation set to zero. It rebuilds so
            // the slider shows 0 again.
            _session.EditProperty(single.Transform, single.Transform with { Rotation = 0 }, v => single.Transform = v, "Straighten");
            Rebuild();
        };
        into.Add(reset);
    }

    private void AddOrdering(System.Collections.Generic.List<Control> into)
    {
        // Stacking buttons appear for any non-empty selection; each calls the matching session
        // method on whatever is selected.
        if (_session.Selection.Count == 0) return;
        var row = new Avalonia.Controls.Primitives.UniformGrid { Columns = 4, Height = 32 };
        row.Children.Add(OrderButton("⤒", "Bring to front", _session.BringToFront));
        row.Children.Add(OrderButton("↑", "Bring forward", _session.BringForward));
        row.Children.Add(OrderButton("↓", "Send backward", _session.SendBackward));
        row.Children.Add(OrderButton("⤓", "Send to back", _session.SendToBack));
        into.Add(row);
    }

    private Button OrderButton(string glyph, string tip, Action action)
    {
        var button = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = glyph, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center }),
            Margin = new Thickness(2),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            Background = _palette.Field,
            Foreground = _palette.FieldText,
        };
        EditorAccessibility.Label(button, tip);
        button.Click += (_, _) => action();
        return button;
    }

    // `startCollapsed` keeps settings that are not needed every time out of the way until the
    // header is clicked.
    private Border Card(string title, System.Collections.Generic.IReadOnlyList<Control> children,
        bool startCollapsed = false)
    {
        var box = new StackPanel { Spacing = 4 };
        var content = new StackPanel { Spacing = 4, IsVisible = !startCollapsed };
        foreach (var child in children) content.Children.Add(child);
        var chevron = EditorAccessibility.Decorative(new TextBlock
        {
            Text = startCollapsed ? "▸" : "▾",
            FontSize = 11,
            Foreground = _palette.MutedText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        });
        var header = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { chevron, SectionLabel(title) } },
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        EditorAccessibility.Label(header, title, content.IsVisible ? "Hide the " + title + " settings" : "Show the " + title + " settings");
        header.Click += (_, _) =>
        {
            content.IsVisible = !content.IsVisible;
            chevron.Text = content.IsVisible ? "▾" : "▸";
            EditorAccessibility.Label(header, title, content.IsVisible ? "Hide the " + title + " settings" : "Show the " + title + " settings");
        };
        box.Children.Add(header);
        box.Children.Add(content);
        return new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = _palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(0, 8, 0, 0),
            Child = box,
        };
    }

    private TextBlock SectionLabel(string text) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
        LetterSpacing = 0,
        Foreground = _palette.MutedText,
    };

    private TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 16,
        FontWeight = FontWeight.SemiBold,
        Foreground = _palette.Text,
        Margin = new Thickness(4, 0),
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
    };

    private TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 13,
        Foreground = _palette.MutedText,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
    };

    /// <summary>
    /// Short usage hints for tools that have no styling. Any other tool gets an empty list, and
    /// Rebuild adds the hint card only when the list is not empty.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<string> ToolHints(ToolKind tool) => tool switch
    {
        ToolKind.Select =>
        [
            "Drag a box around several things to select them together.",
            "Hold Shift while clicking to add something to the selection.",
            "Press Delete to remove whatever is selected.",
        ],
        ToolKind.Crop =>
        [
            "Drag the corners to adjust before you commit.",
            "Press Enter to crop, or Escape to leave the picture alone.",
            "Undo puts the cropped-off part back.",
        ],
        ToolKind.ColorPicker =>
        [
            "The magnifier shows the exact pixel and its hex value.",
            "The colour goes to whichever tool you were using before.",
        ],
        ToolKind.Fill => ["Tolerance decides how close a colour has to be to count as the same area."],
        ToolKind.Marquee =>
        [
            "Drag a box around anything to mark it.",
            "Copy, Cut and Blur/Pixelate/Redact act on the marked area only.",
        ],
        ToolKind.OvalMarquee =>
        [
            "Drag an oval around anything to mark it.",
            "Copy, Cut and Blur/Pixelate/Redact act on the marked area only.",
        ],
        ToolKind.Freehand =>
        [
            "Drag freehand around anything to mark it.",
            "Copy, Cut and Blur/Pixelate/Redact act on the marked area only.",
        ],
        ToolKind.SelectRegion =>
        [
            "Click a colour to mark every pixel like it that touches where you clicked.",
            "Tolerance decides how close a colour has to be to count as the same area.",
            "Copy, Cut and Blur/Pixelate/Redact act on the marked area only.",
        ],
        _ => [],
    };

    /// <summary>
    /// The sentence Rebuild shows first for a tool with no styling while nothing is selected.
    /// </summary>
    internal static string NoStyleReason(ToolKind tool) => tool switch
    {
        ToolKind.Select =>
            "Click something on the picture to select it, then its own settings appear here.",
        ToolKind.Crop =>
            "Drag a rectangle on the picture, then press Crop to keep only that part.",
        ToolKind.ColorPicker =>
            "Click any pixel to pick up its colour. The tool you were using takes that colour.",
        ToolKind.Fill =>
            "Click an area to flood it with the fill colour.",
        ToolKind.Marquee =>
            "Drag a box around anything to mark it, then Copy, Cut or apply an effect to just that area.",
        ToolKind.OvalMarquee =>
            "Drag an oval around anything to mark it, then Copy, Cut or apply an effect to just that area.",
        ToolKind.Freehand =>
            "Drag freehand around anything to mark it, then Copy, Cut or apply an effect to just that area.",
        ToolKind.SelectRegion =>
            "Click a colour region to mark it, then Copy, Cut or apply an effect to just that area.",
        _ => "This tool has no settings of its own.",
    };

    /// <summary>
    /// A label column 64 pixels wide beside the field. The grid is named after the label, for
    /// example "ColourProperty".
    /// </summary>
    private Control PropertyRow(string label, Control field)
    {
        var header = Label(label);
        header.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid { Name = label + "Property", ColumnDefinitions = new ColumnDefinitions("64,*") };
        grid.Children.Add(header);
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
        return grid;
    }

    private TextBlock Label(string text) => new()
    {
        Text = text,
        FontSize = 13,
        Foreground = _palette.MutedText,
    };

    /// <summary>
    /// The eight fixed swatches shared by every colour row. Picked colours equal to one of these
    /// are not shown a second time.
    /// </summary>
    private static readonly Avalonia.Media.Color[] Palette =
    [
        Avalonia.Media.Color.FromRgb(0xE5, 0x48, 0x4A), Avalonia.Media.Color.FromRgb(0xF5, 0x9E, 0x0B), Avalonia.Media.Color.FromRgb(0xF5, 0xC2, 0x42), Avalonia.Media.Color.FromRgb(0x3F, 0xA9, 0x6B), Avalonia.Media.Color.FromRgb(0x1F, 0x6F, 0xEB), Avalonia.Media.Color.FromRgb(0x8B, 0x5C, 0xF6), Avalonia.Media.Colors.White, Avalonia.Media.Colors.Black,
    ];

    /// <summary>
    /// Builds an optional transparent swatch, the fixed palette, and then any picked colours not
    /// already in the palette after a thin divider. A swatch is marked chosen only on an exact
    /// match with the current colour, alpha included, and the none swatch is marked when the alpha
    /// is zero.
    /// </summary>
    private Control Swatches(SkiaSharp.SKColor current, Action<Avalonia.Media.Color> chosen,
        bool includeNone = false)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        if (includeNone)
        {
            bool isChosen = current.Alpha == 0;
            var none = new Button
            {
                Width = SwatchSize,
                Height = SwatchSize,
                Margin = new Thickness(1),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                BorderBrush = isChosen ? _palette.Accent : _palette.Border,
                BorderThickness = new Thickness(isChosen ? 2 : 1),
                Background = _palette.Field,
                Foreground = _palette.FieldText,
                Content = new TextBlock { Text = "∅", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center },
            };
            EditorAccessibility.Label(none, "No fill");
            // The none swatch passes fully transparent, which ToSk turns into a colour with zero
            // alpha.
            none.Click += (_, _) => chosen(Avalonia.Media.Colors.Transparent);
            row.Children.Add(none);
        }

        foreach (var colour in Palette)
        {
            bool isChosen = ToSk(colour) == current;
            var button = new Button
            {
                Width = SwatchSize,
                Height = SwatchSize,
                Margin = new Thickness(1),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                BorderBrush = isChosen ? _palette.Accent : _palette.Border,
                BorderThickness = new Thickness(isChosen ? 2 : 1),
                Background = _palette.Panel,
                Content = EditorAccessibility.Decorative(new Rectangle
                {
                    Width = 16,
                    Height = 16,
                    Fill = new Avalonia.Media.SolidColorBrush(colour),
                    RadiusX = 2,
                    RadiusY = 2,
                }),
            };
            EditorAccessibility.Label(button, ColourName(colour));
            var captured = colour;
            button.Click += (_, _) => chosen(captured);
            row.Children.Add(button);
        }

        // Picked colours sit after the palette, separated from it.
        var picked = EditorLauncher.PickedColours.All
            .Where(p => !Palette.Contains(FromSk(p.ToColour()))).ToList();
        if (picked.Count > 0)
        {
            row.Children.Add(EditorAccessibility.Decorative(new Rectangle
            {
                Width = 1, Height = 16, Margin = new Thickness(4, 3), Fill = _palette.Border,
            }));
        }
        foreach (var p in picked)
        {
            SkiaSharp.SKColor colour = p.ToColour();
            // Converting to Avalonia and back preserves all four channels, so this compares the
            // picked colour itself with the current one.
            bool isChosen = ToSk(FromSk(colour)) == current;
            var button = new Button
            {
                Width = SwatchSize,
                Height = SwatchSize,
                Margin = new Thickness(1),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                BorderBrush = isChosen ? _palette.Accent : _palette.Border,
                BorderThickness = new Thickness(isChosen ? 2 : 1),
                Background = _palette.Panel,
                Content = EditorAccessibility.Decorative(new Rectangle
                {
                    Width = 16, Height = 16, Fill = new Avalonia.Media.SolidColorBrush(FromSk(colour)),
                    RadiusX = 2, RadiusY = 2,
                }),
            };
            EditorAccessibility.Label(button, p.IsSaved ? p.Name : p.Hex);
            var captured = FromSk(colour);
            button.Click += (_, _) => chosen(captured);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// A label, slider and readout in one row. The starting value is clamped into the slider's
    /// range and set before the change handler is attached, so building the row never calls the
    /// callback.
    /// </summary>
    private Control Slider(string label, double value, double min, double max, Action<double> changed)
    {
        var readout = new TextBlock
        {
            Text = FormatReadout(value),
            FontSize = 13,
            Foreground = _palette.Text,
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 24,
            TextAlignment = TextAlignment.Right,
        };
        var slider = new Avalonia.Controls.Slider
        {
            Minimum = min,
            Maximum = max,
            Value = Math.Clamp(value, min, max),
            Height = 32,
        };
        EditorAccessibility.Label(slider, label, $"{label}, {min:0.#} to {max:0.#}");
        slider.PropertyChanged += (_, e) =>
        {
            // Every other property change on the slider is ignored. Only a value change updates
            // the readout and reports the new value.
            if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty) return;
            readout.Text = FormatReadout(slider.Value);
            changed(slider.Value);
        };
        // One undo entry per drag rather than one for every step the thumb moved.
        IDisposable? dragBatch = null;
        // Registered for tunnelling as well as bubbling, so the press is seen before the slider's
        // own parts can mark it handled. ??= keeps a second press without a release from opening a
        // nested batch.
        slider.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, _) =>
        {
            dragBatch ??= _session.Document.History.Batch(label);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble);
        slider.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) =>
        {
            // Ending the batch on release turns all the value changes of one drag into a single
            // history entry under the slider's label.
            dragBatch?.Dispose();
            dragBatch = null;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Height = 32 };
        var header = Label(label);
        header.VerticalAlignment = VerticalAlignment.Center;
        header.Margin = new Thickness(0, 0, 8, 0);
        readout.VerticalAlignment = VerticalAlignment.Center;
        readout.Margin = new Thickness(8, 0, 0, 0);
        slider.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(header, 0);
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(readout, 2);
        grid.Children.Add(header);
        grid.Children.Add(slider);
        grid.Children.Add(readout);
        return grid;
    }

    /// <summary>
    /// Values below 10 keep at most one decimal, so 2.34 shows "2.3" and 4.0 shows "4"; from 10
    /// upwards the value is rounded to a whole number, so 12.6 shows "13". The negated comparison
    /// sends NaN to the first branch.
    /// </summary>
    internal static string FormatReadout(double value)
    {
        if (!(value >= 10)) return value.ToString("0.#");
        return ((int)Math.Round(value)).ToString();
    }

    /// <summary>
    /// A single-line box capped at LongestTypedValue characters. Every text change calls the
    /// callback with the full text, with null read as empty.
    /// </summary>
    private static Control TextField(string label, string value, Action<string> changed)
    {
        var box = new TextBox
        {
            Text = value,
            FontSize = 13,
            MaxLength = LongestTypedValue,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Watermark = "Type the words to stamp on the picture",
        };
        EditorAccessibility.Label(box, label);
        box.TextChanged += (_, _) => changed(box.Text ?? string.Empty);
        return box;
    }

    // Save asks for a name rather than pre-filling one: a colour's hex is already its identifier.
    private Control PickedColoursCard()
    {
        var book = EditorLauncher.PickedColours;
        var all = book.All;
        var children = new System.Collections.Generic.List<Control>();

        if (all.Count == 0)
        {
            children.Add(Note("No colours picked yet. Click any pixel on the picture and it will appear here."));
            return Card("Picked colours", children);
        }

        var swatches = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var picked in all)
        {
            SkiaSharp.SKColor colour = picked.ToColour();
            var captured = picked;
            var swatch = new Button
            {
                Width = StepSwatchSize,
                Height = StepSwatchSize,
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                // Saved colours are outlined heavier so they stand out from the ones recorded in
                // passing, without relying on colour alone.
                BorderThickness = new Thickness(picked.IsSaved ? 2 : 1),
                BorderBrush = picked.IsSaved ? _palette.Accent : _palette.Border,
                Background = Tokens.SwatchBrush(colour),
            };
            EditorAccessibility.Label(swatch, picked.IsSaved ? $"{picked.Name} ({picked.Hex})" : picked.Hex,
                PickedColour.ToRgb(colour) + ". Click to use it, right-click for more.");
            swatch.Click += (_, _) => ApplyPickedColour(colour);
            swatch.ContextMenu = PickedColourMenu(captured, colour);
            swatches.Children.Add(swatch);
        }
        children.Add(swatches);

        // The hex and RGB codes of the newest colour are what someone writes into a document or
        // sends to a developer.
        var newest = all[0];
        SkiaSharp.SKColor newestColour = newest.ToColour();
        children.Add(Label("Codes"));
        children.Add(CopyRow(PickedColour.ToHex(newestColour)));
        children.Add(CopyRow(PickedColour.ToRgb(newestColour)));

        var nameBox = new TextBox { FontSize = 13, MaxLength = 60, Watermark = "Name this colour to keep it", HorizontalAlignment = HorizontalAlignment.Stretch };
        EditorAccessibility.Label(nameBox, "Name for the newest colour");
        var save = new Button { Content = "Save", FontSize = 12 };
        EditorAccessibility.Label(save, "Save this colour under that name");
        save.Click += (_, _) =>
        {
            // A blank name does nothing, so Save never stores an unnamed colour.
            if (string.IsNullOrWhiteSpace(nameBox.Text)) return;
            book.Save(newestColour, nameBox.Text);
            Rebuild();
        };
        var saveRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(nameBox, 0);
        Grid.SetColumn(save, 1);
        save.Margin = new Thickness(8, 0, 0, 0);
        saveRow.Children.Add(nameBox);
        saveRow.Children.Add(save);
        children.Add(Label("Keep it"));
        children.Add(saveRow);

        // The clear button appears only when there are recent colours, and its text gives their
        // count.
        if (book.Recent.Count > 0)
        {
            var clear = new Button { Content = $"Clear the {book.Recent.Count} recent colours", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Stretch };
            EditorAccessibility.Label(clear, "Clear the recent colours", "Removes the colours you have picked. Any you named are kept.");
            clear.Click += (_, _) => { book.ClearRecent(); Rebuild(); };
            children.Add(clear);
        }
        return Card("Picked colours", children);
    }

    private Control CopyRow(string code)
    {
        var text = new TextBlock { Text = code, FontSize = 13, Foreground = _palette.Text, VerticalAlignment = VerticalAlignment.Center };
        var copy = new Button { Content = "Copy", FontSize = 12 };
        EditorAccessibility.Label(copy, "Copy " + code);
        copy.Click += (_, _) => CopyText(code);
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(text, 0);
        Grid.SetColumn(copy, 1);
        row.Children.Add(text);
        row.Children.Add(copy);
        return row;
    }

    /// <summary>
    /// Puts the text on the shell's clipboard. If there is no shell or clipboard, the null checks
    /// make this do nothing.
    /// </summary>
    private static void CopyText(string code) => SnapApplication.Shell?.Clipboard?.SetText(code);

    private Avalonia.Controls.ContextMenu PickedColourMenu(PickedColour picked, SkiaSharp.SKColor colour)
    {
        var menu = new Avalonia.Controls.ContextMenu();
        // The items are created each time the menu opens. They act on the colour and entry
        // captured when the swatch was built.
        menu.Opening += (_, _) =>
        {
            var use = new Avalonia.Controls.MenuItem { Header = "Use this colour" };
            use.Click += (_, _) => ApplyPickedColour(colour);
            var copyHex = new Avalonia.Controls.MenuItem { Header = "Copy " + PickedColour.ToHex(colour) };
            copyHex.Click += (_, _) => CopyText(PickedColour.ToHex(colour));
            var copyRgb = new Avalonia.Controls.MenuItem { Header = "Copy " + PickedColour.ToRgb(colour) };
            copyRgb.Click += (_, _) => CopyText(PickedColour.ToRgb(colour));
            var remove = new Avalonia.Controls.MenuItem { Header = picked.IsSaved ? "Remove this saved colour" : "Remove this colour" };
            // Removes the entry by its hex code from the launcher's shared book, then rebuilds to
            // drop its swatch.
            remove.Click += (_, _) => { EditorLauncher.PickedColours.Forget(picked.Hex); Rebuild(); };
            menu.ItemsSource = new System.Collections.Generic.List<Avalonia.Controls.Control>
            {
                use, new Avalonia.Controls.Separator(), copyHex, copyRgb,
                new Avalonia.Controls.Separator(), remove,
            };
        };
        return menu;
    }

    private void ApplyPickedColour(SkiaSharp.SKColor colour)
    {
        // A tool that draws nothing, the colour picker for example, passes the colour to the Arrow
        // tool instead of being selected with it.
        ToolKind tool = CurrentTool.Styling() != StyleCapabilities.None ? CurrentTool : ToolKind.Arrow;
        // Posted, not run here: a context menu's own popup may still be open at this moment.
        Dispatcher.UIThread.Post(() =>
        {
            // Takes the tool's active style at the current document size and zoom and replaces
            // Stroke. Fill and TextColour are replaced only when they are not fully transparent.
            // The result is stored for that tool, and the tool is then made active.
            AnnotationStyle baseStyle = _session.Styles.Active(tool, _session.Document.Size, _session.ViewZoom);
            _session.Styles.SetActive(tool, baseStyle with
            {
                Stroke = colour,
                // Keep an open shape open: recolouring it does not decide to close it.
                Fill = baseStyle.Fill.Alpha == 0 ? baseStyle.Fill : colour,
                TextColour = baseStyle.TextColour.Alpha == 0 ? baseStyle.TextColour : colour,
            }, _session.SizingScale);
            _session.SetTool(tool);
        });
    }

    private static Control Toggle(string label, bool value, Action<bool> changed)
    {
        var toggle = new CheckBox
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 12 }),
            IsChecked = value,
        };
        EditorAccessibility.Label(toggle, label);
        // An indeterminate check state, read as null, is passed on as false.
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked ?? false);
        return toggle;
    }

    private static Control Choices(string[] options, string selected, Action<string> changed, string name = "Choice")
    {
        var box = new ComboBox { ItemsSource = options, SelectedItem = selected, HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 13 };
        EditorAccessibility.Label(box, name);
        // Only a string selection is forwarded. The preselected item is set before the handler is
        // attached, so building the box fires nothing.
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is string chosen) changed(chosen); };
        return box;
    }

    /// <summary>
    /// Both conversions copy each channel as it is, so a colour passed through both comes back
    /// unchanged.
    /// </summary>
    private static SkiaSharp.SKColor ToSk(Avalonia.Media.Color colour) => new(colour.R, colour.G, colour.B, colour.A);
    private static Avalonia.Media.Color FromSk(SkiaSharp.SKColor colour) => Avalonia.Media.Color.FromArgb(colour.Alpha, colour.Red, colour.Green, colour.Blue);

    // One name per colour, so a swatch is never told apart by hue alone.
    private static string ColourName(Avalonia.Media.Color colour)
    {
        if (colour == Avalonia.Media.Colors.White) return "White";
        if (colour == Avalonia.Media.Colors.Black) return "Black";
        // The first match wins, so the order of these tests matters. 0xE5484A passes the red test;
        // 0xF59E0B is orange and 0xF5C242, too green for orange, is yellow; 0x3FA96B fails the red,
        // orange and yellow tests and is named green. Anything unmatched is named by its hex code.
        return colour.R > 200 && colour.G < 110 && colour.B < 110 ? "Red"
            : colour.R > 220 && colour.G is > 140 and <= 180 && colour.B < 80 ? "Orange"
            : colour.R > 220 && colour.G > 180 && colour.B < 110 ? "Yellow"
            : colour.G > 140 && colour.R < 120 ? "Green"
            : colour.B > 180 && colour.R < 120 ? "Blue"
            : colour.B > 180 && colour.R > 120 ? "Purple"
            : $"Colour {colour.R:X2}{colour.G:X2}{colour.B:X2}";
    }

    /// <summary>
    /// Shared by every panel and keyed by stamp Id. Only built-in previews are stored.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Avalonia.Media.Imaging.Bitmap> PreviewCache = new();
    private static readonly string[] EndNames = Enum.GetValues<ArrowEnd>().Select(e => e.ToString()).ToArray();
    private static readonly string[] FontNames = ["Segoe UI", "Arial", "Calibri", "Consolas"];
    private const string AllCategories = "All";
    /// <summary>
    /// Set by ToolChanged and cleared once a tool card has been brought into view.
    /// </summary>
    private bool _scrollToToolCard;
    /// <summary>
    /// The stamp catalogue, loaded on first use, and the filter and choice state. All of these
    /// survive full rebuilds, which recreate the picker controls.
    /// </summary>
    private StampCatalogue? _stamps;
    private string _stampCategory = AllCategories;
    private string _stampSearch = string.Empty;
    private string? _stampChoice;
    private const double StepSwatchSize = 34;
    private const double SwatchSize = 20;
    private const double SwatchGap = 1;

    private const int LongestTypedValue = 2000;
    /// <summary>
    /// Set when a paste finds no image and cleared by any successful choose or paste.
    /// WatermarkPictureRow reads it to decide whether to show the clipboard note.
    /// </summary>
    private bool _pasteFoundNoPicture;

    /// <summary>
    /// Opens a single-file image picker on this panel's top level. It returns without changes when
    /// there is no storage provider, when the picker is cancelled, or when the file has no local
    /// path; otherwise it records the local path as the picture.
    /// </summary>
    private async System.Threading.Tasks.Task ChooseWatermarkPictureAsync(WatermarkObject watermark)
    {
        var top = Avalonia.Controls.TopLevel.GetTopLevel(this);
        var provider = top?.StorageProvider;
        if (provider is null) return;
        var files = await provider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            // Nothing in the picker says what a watermark is for, so the title has to.
            Title = "Choose a watermark image",
            AllowMultiple = false,
            FileTypeFilter = [Avalonia.Platform.Storage.FilePickerFileTypes.ImageAll],
        });
        string? file = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (string.IsNullOrWhiteSpace(file)) return;
        _pasteFoundNoPicture = false;
        _session.EditProperty(watermark.ImagePath, file, v => watermark.ImagePath = v, "Watermark picture");
        Rebuild();
    }

    // Saving a copy of the clipboard picture makes the watermark survive the clipboard moving on.
    private void PasteWatermarkPicture(WatermarkObject watermark)
    {
        // An override set on EditorWindow takes precedence over the shell's clipboard. If neither
        // is present, the snapshot is null and this counts as a failed paste.
        var clipboard = EditorWindow.ClipboardServiceOverride ?? SnapApplication.Shell?.Clipboard;
        using var snapshot = clipboard?.GetImage();
        if (snapshot is null)
        {
            // Said on screen, so the user knows why nothing happened.
            _pasteFoundNoPicture = true;
            Rebuild();
            return;
        }
        // Stores a copy of the clipboard image and records the path that WatermarkImageStore
        // returns, not the clipboard data.
        string kept = WatermarkImageStore.Save(snapshot);
        _pasteFoundNoPicture = false;
        _session.EditProperty(watermark.ImagePath, kept, v => watermark.ImagePath = v, "Watermark picture");
        Rebuild();
    }

    // While a picture is chosen it is what the watermark draws; the words are kept but not shown.
    private Control WatermarkPictureRow(WatermarkObject watermark)
    {
        var row = new StackPanel { Spacing = 4 };
        if (!string.IsNullOrWhiteSpace(watermark.ImagePath))
        {
            bool missing = !System.IO.File.Exists(watermark.ImagePath);
            var note = Note(missing
                ? "\"" + System.IO.Path.GetFileName(watermark.ImagePath) + "\" is missing - nothing will draw until you choose it again."
                : "Using \"" + System.IO.Path.GetFileName(watermark.ImagePath) + "\" as the watermark. The words above are kept but not shown while a picture is chosen.");
            // Colour only adds to this - the sentence above already says what is wrong.
            if (missing) note.Foreground = _palette.Danger;
            row.Children.Add(note);
            var remove = new Button { Content = "Remove picture, use words instead", FontSize = 12 };
            EditorAccessibility.Label(remove, "Remove the watermark picture", "Goes back to drawing the words typed above.");
            remove.Click += (_, _) =>
            {
                _session.EditProperty(watermark.ImagePath, null, v => watermark.ImagePath = v, "Watermark picture");
                Rebuild();
            };
            row.Children.Add(remove);
        }
        else
        {
            row.Children.Add(Note("No picture chosen - the words above are what draws."));
            var picks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var open = new Button { Content = "Choose an image…", FontSize = 12 };
            EditorAccessibility.Label(open, "Choose a watermark image", "A logo or stamp to draw instead of the words above.");
            // The handler awaits the picker. The panel rebuilds inside ChooseWatermarkPictureAsync
            // once a file has been recorded.
            open.Click += async (_, _) => await ChooseWatermarkPictureAsync(watermark);
            picks.Children.Add(open);
            // Copy a picture anywhere, then paste it here.
            var paste = new Button { Content = "Paste image", FontSize = 12 };
            EditorAccessibility.Label(paste, "Paste a watermark image from the clipboard", "Uses whatever picture you last copied.");
            paste.Click += (_, _) => PasteWatermarkPicture(watermark);
            picks.Children.Add(paste);
            row.Children.Add(picks);
            // Only after a paste has failed, where it says why nothing happened.
            if (_pasteFoundNoPicture) row.Children.Add(Note("Nothing on the clipboard was a picture."));
        }
        return row;
    }

    /// <summary>
    /// Lists saved watermarks as buttons that apply them, each with a menu to rename, reorder or
    /// remove it, followed by a field that saves the current watermark under a new name. Every
    /// change to the book rebuilds the panel.
    /// </summary>
    private void AddWatermarkTemplates(WatermarkObject watermark, System.Collections.Generic.IList<Control> into)
    {
        var book = EditorLauncher.WatermarkTemplates;

        into.Add(Label("Saved watermarks"));
        if (book.Count == 0)
        {
            into.Add(Note("None yet. Set the words and look above, then name it below to use it again on any picture."));
        }
        else
        {
            var list = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var template in book.All)
            {
                var chosen = template;
                var apply = new Button { Content = chosen.Name, FontSize = 13, Margin = new Thickness(0, 0, 4, 4) };
                EditorAccessibility.Label(apply, "Use the watermark called " + chosen.Name, chosen.Describe());
                apply.Click += (_, _) => { ApplyWatermarkTemplate(chosen, watermark); Rebuild(); };
                // Rename and Remove sit on the button's menu rather than beside it.
                var renameBox = new TextBox { Text = chosen.Name, FontSize = 13, MaxLength = 60, MinWidth = 120, IsVisible = false };
                EditorAccessibility.Label(renameBox, "New name for " + chosen.Name);
                // A trimmed, non-empty name that the book accepts triggers a full rebuild. An
                // empty name, or one the book's Rename rejects, hides the box and shows the button
                // again with the old name.
                void CommitRename()
                {
                    string typed = renameBox.Text?.Trim() ?? string.Empty;
                    if (typed.Length > 0 && book.Rename(chosen.Name, typed)) { Rebuild(); return; }
                    renameBox.IsVisible = false;
                    apply.IsVisible = true;
                }
                renameBox.KeyDown += (_, e) =>
                {
                    if (e.Key == Avalonia.Input.Key.Enter) CommitRename();
                    else if (e.Key == Avalonia.Input.Key.Escape) { renameBox.IsVisible = false; apply.IsVisible = true; }
                };
                // Clicking anywhere else is the same as pressing Enter: what was typed is the
                // name the control is showing now, and discarding it silently lost work.
                renameBox.LostFocus += (_, _) => { if (renameBox.IsVisible) CommitRename(); };
                var rename = new MenuItem { Header = "Rename " + chosen.Name + "…" };
                rename.Click += (_, _) =>
                {
                    renameBox.Text = chosen.Name;
                    apply.IsVisible = false;
                    renameBox.IsVisible = true;
                    renameBox.SelectAll();
                    renameBox.Focus();
                };
                // The template's position in the current list enables the menu items: "Move
                // earlier" is disabled at the front and "Move later" at the end.
                int at = book.All.ToList().IndexOf(chosen);
                // Reordered from the menu rather than by drag-and-drop.
                var earlier = new MenuItem { Header = "Move earlier", IsEnabled = at > 0 };
                earlier.Click += (_, _) => { book.MoveEarlier(chosen.Name); Rebuild(); };
                var later = new MenuItem { Header = "Move later", IsEnabled = at < book.Count - 1 };
                later.Click += (_, _) => { book.MoveLater(chosen.Name); Rebuild(); };
                var remove = new MenuItem { Header = "Remove " + chosen.Name };
                remove.Click += (_, _) => { book.Remove(chosen.Name); Rebuild(); };
                apply.ContextMenu = new Avalonia.Controls.ContextMenu { ItemsSource = new[] { rename, earlier, later, remove } };
                list.Children.Add(apply);
                list.Children.Add(renameBox);
            }
            into.Add(list);
        }

        // Typed, not inferred, so Save never offers a name the user did not choose.
        var nameBox = new TextBox { FontSize = 13, MaxLength = 60, Watermark = "Name this watermark to keep it", HorizontalAlignment = HorizontalAlignment.Stretch };
        EditorAccessibility.Label(nameBox, "Name for this watermark");
        var save = new Button { Content = "Save", FontSize = 12 };
        EditorAccessibility.Label(save, "Keep this watermark under that name");
        save.Click += (_, _) =>
        {
            // A blank name is ignored. Otherwise the book stores the current watermark under that
            // name, and the panel rebuilds to list it.
            if (string.IsNullOrWhiteSpace(nameBox.Text)) return;
            book.Save(nameBox.Text, watermark);
            Rebuild();
        };
        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(nameBox, 0);
        Grid.SetColumn(save, 1);
        save.Margin = new Thickness(8, 0, 0, 0);
        nameRow.Children.Add(nameBox);
        nameRow.Children.Add(save);
        into.Add(nameRow);
    }

    /// <summary>
    /// Copies every stored field onto the watermark. A blank stored picture path becomes null, the
    /// opacity is clamped to the range 0 to 1, and the template's colour is used for both
    /// TextColour and Stroke.
    /// </summary>
    private void ApplyWatermarkTemplate(WatermarkTemplate template, WatermarkObject watermark)
    {
        // One undo entry, so Ctrl+Z restores the watermark as it was rather than walking back
        // through each property.
        using (_session.Document.History.Batch("Use watermark " + template.Name))
        {
            // A stored template keeps the words it was saved with.
            _session.EditProperty(watermark.Text, template.Watermark.Text, v => watermark.Text = v, "Watermark words");
            _session.EditProperty(watermark.ImagePath, string.IsNullOrWhiteSpace(template.Watermark.ImagePath) ? null : template.Watermark.ImagePath,
                v => watermark.ImagePath = v, "Watermark picture");
            _session.EditProperty(watermark.Anchor, template.Watermark.Anchor, v => watermark.Anchor = v, "Watermark position");
            _session.EditProperty(watermark.Margin, template.Watermark.Margin, v => watermark.Margin = v, "Watermark margin");
            _session.EditProperty(watermark.Scale, template.Watermark.Scale, v => watermark.Scale = v, "Watermark size");
            _session.EditProperty(watermark.Angle, template.Watermark.Angle, v => watermark.Angle = v, "Watermark angle");
            _session.EditProperty(watermark.Tiled, template.Watermark.Tiled, v => watermark.Tiled = v, "Watermark tiling");
            _session.EditProperty(watermark.Style, watermark.Style with
            {
                Opacity = Math.Clamp(template.Watermark.Opacity, 0f, 1f), TextColour = template.Watermark.Colour,
                Stroke = template.Watermark.Colour, FontSize = template.Watermark.FontSize, Bold = template.Watermark.Bold,
            }, v => watermark.Style = v, "Watermark look");
        }
    }

    /// <summary>
    /// Default settings for the next watermark, written through Apply. This card is only built
    /// while nothing is selected, so Apply changes the active style.
    /// </summary>
    private Control NextWatermarkCard()
    {
        var rows = new System.Collections.Generic.List<Control>
        {
            Note("These apply to the next watermark you place. Drag one out to change it after."),
            Label("Words"),
        };
        rows.Add(TextField("Watermark words", _session.ActiveStyle.WatermarkText,
            value => Apply(style => style with { WatermarkText = value })));

        var book = EditorLauncher.WatermarkTemplates;
        if (book.Count > 0)
        {
            rows.Add(Label("Saved watermarks"));
            // A new watermark's starting point is whichever saved one is chosen here.
            var picks = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var template in book.All)
            {
                var chosen = template;
                var button = new Button { Content = chosen.Name, FontSize = 13, Margin = new Thickness(0, 0, 4, 4) };
                EditorAccessibility.Label(button, "Use the watermark called " + chosen.Name, chosen.Describe());
                button.Click += (_, _) =>
                {
                    // A saved watermark seeds only the style fields: words, opacity, colour, font
                    // size and weight. Its picture, position, size, angle and tiling are not part
                    // of the style and are not carried over.
                    Apply(style => style with
                    {
                        WatermarkText = chosen.Watermark.Text, Opacity = Math.Clamp(chosen.Watermark.Opacity, 0f, 1f),
                        TextColour = chosen.Watermark.Colour, Stroke = chosen.Watermark.Colour,
                        FontSize = chosen.Watermark.FontSize, Bold = chosen.Watermark.Bold,
                    });
                    Rebuild();
                };
                picks.Children.Add(button);
            }
            rows.Add(picks);
        }
        return Card("Watermark words", rows);
    }
}
