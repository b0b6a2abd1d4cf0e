/*
 * Builds and runs the capture library window. The constructor creates a toolbar, a sidebar of
 * filter rows, a grid or list body, an action bar shown only while something is selected, and a
 * status line, and binds them all to one GalleryViewModel. User input becomes calls on the model:
 * search text after a 160 ms pause, sort, filter clicks, the size slider, and pointer and key
 * presses. The model's Changed and SelectionChanged events are posted back to the UI thread to
 * refresh the status line, the preview button and the action bar. Sidebar counts and maintenance
 * jobs run through the LibraryIndex inside Task.Run, and afterwards the filters are rebuilt and
 * the model reloaded. Every tile and list row subscribes to its item's PropertyChanged and
 * unsubscribes when it leaves the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Diff;
using Zenrenor.Core.Export;
using Zenrenor.Core.Library;
using Zenrenor.Core.Storage;
using Zenrenor.App.Design;
using Zenrenor.App.Editor;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.App.Sharing;
using Zenrenor.App.Views;
using System.ComponentModel;
using SkiaSharp;

namespace Zenrenor.App.Gallery;

/// <summary>The capture library.</summary>
/// <remarks>
/// <para>
/// A window title and a toolbar (search, view, thumbnail size, preview mode, sort and library
/// maintenance), a sidebar of filters, and the body that switches between a thumbnail grid and a
/// detail list. Below it, an action bar that only appears while something is selected, and a status line.
/// </para>
/// <para>
/// <see cref="OpenCapture"/> is how the gallery and the editor are joined: the shell supplies it, the
/// gallery just hands over a path.
/// </para>
/// </remarks>
public sealed class GalleryWindow : Window
{
    /// <summary>
    /// The library index used directly for sidebar counts, tags, collections, retention and
    /// maintenance, while listing, selection and bulk edits go through _model, which is built over
    /// the same index.
    /// </summary>
    private readonly LibraryIndex _index;
    /// <summary>
    /// Owns the query, the loaded items, the grid rows, the list items and the selection. It is
    /// created in the constructor and disposed when the window closes, after both event handlers
    /// have been removed.
    /// </summary>
    private readonly GalleryViewModel _model;
    /// <summary>
    /// Wraps the ThumbnailStore passed to the constructor. Abandon is called before every query,
    /// sort, search or view change, and the loader is disposed on Closed.
    /// </summary>
    private readonly ThumbnailLoader _thumbnails;
    private readonly TextBox _search;
    private readonly TextBlock _status;
    private readonly Slider _sizeSlider;
    private readonly TextBlock _sizeValue;
    private readonly ListBox _grid;
    private readonly ListBox _list;
    private readonly StackPanel _filters;
    private readonly Border _actions;
    private readonly TextBlock _selectionSummary;
    private readonly AutoCompleteBox _tagBox;
    /// <summary>
    /// Assigned inside BuildActionBar, which the constructor calls. UpdateSelectionUi casts its
    /// Content to a TextBlock, which holds because Action always builds a TextBlock as the button's
    /// content.
    /// </summary>
    private Button _favouriteButton = null!;
    /// <summary>
    /// Assigned in BuildPreviewModeControl, reached from the constructor through BuildLayout and
    /// BuildToolbar. The model-changed handler that refreshes this button is attached only after
    /// Content is built, so the button exists before that handler can run.
    /// </summary>
    private Button _previewModeButton = null!;
    private readonly Control _emptyState;
    /// <summary>
    /// Both empty-state texts are assigned by BuildEmptyState and rewritten by UpdateStatus
    /// whenever the total drops to zero.
    /// </summary>
    private TextBlock _emptyHeading = null!;
    private TextBlock _emptySubtext = null!;
    /// <summary>
    /// Created on the first keystroke in the search box and reused afterwards; it stays null until
    /// the person types.
    /// </summary>
    private DispatcherTimer? _searchDebounce;
    private readonly string _captureFolder;
    private readonly BulkOperations _bulk;
    private readonly RetentionPolicy _retention;
    /// <summary>
    /// Kept as fields so the Closed handler can unsubscribe the same delegate instances that were
    /// subscribed. A fresh lambda there would not match and would leave the model holding the
    /// window.
    /// </summary>
    private readonly EventHandler _modelChangedHandler;
    private readonly EventHandler _selectionChangedHandler;
    /// <summary>
    /// Every button FilterButton has made since the last RebuildFiltersAsync cleared the list;
    /// SetActiveFilter walks it to move the highlight.
    /// </summary>
    private readonly List<Button> _filterButtons = [];
    /// <summary>
    /// The key of the exclusive sidebar row last clicked. It outlives sidebar rebuilds, so the
    /// rebuilt row reclaims its highlight. UpdateStatus also reads it: only "everything" with an
    /// empty search gets the "No captures yet" wording.
    /// </summary>
    private string _activeFilterKey = "everything";
    // A maintenance summary and the query it was shown under; the count does not replace it.
    private (string Text, LibraryQuery Query)? _summary;
    /// <summary>
    /// Every tag row's key starts with this. For example, a tag named work gets the key "tag:work",
    /// and IsRowHighlighted strips the prefix to get "work" back and compare it with the tags in
    /// the search text.
    /// </summary>
    private const string TagRowPrefix = "tag:";
    /// <summary>
    /// Shared by the context menu item's header and its accessible label so the two cannot drift
    /// apart.
    /// </summary>
    private const string DuplicateHeader = "Duplicate";

    /// <summary>Opens a capture; supplied by the shell.</summary>
    public Action<string>? OpenCapture { get; init; }
    /// <summary>
    /// Opens a capture in its own editor window, so it can be looked at next to others. Falls back
    /// to <see cref="OpenCapture"/> when the shell does not supply it.
    /// </summary>
    public Action<string>? OpenCaptureInNewWindow { get; init; }

    /// <summary>
    /// Builds every control before the window opens and wires the model events. Steps run in this
    /// order because later ones read earlier fields: the model must exist before the grid and list
    /// bind to its collections, and the tag box before the action bar adopts it.
    /// </summary>
    public GalleryWindow(LibraryIndex index, ThumbnailStore thumbnails, string? captureFolder = null, BulkOperations? bulk = null)
    {
        // Both arguments are checked before any field is set, so a null fails here rather than
        // later inside the model or thumbnail loader.
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(thumbnails);
        // With no folder given, the default root is used, and the same folder then serves
        // re-indexing, orphan repair and tag backup and restore.
        _captureFolder = captureFolder ?? CaptureStore.DefaultRootFolder();
        // When no bulk operations object is supplied, one is built over a CaptureStore at the
        // chosen folder and the same index. Its Can flags decide which optional buttons the action
        // bar gets.
        _bulk = bulk ?? GalleryBulkOperations.Create(new CaptureStore(_captureFolder), index);
        _retention = new RetentionPolicy(index);
        _index = index;
        _model = new GalleryViewModel(index);
        _thumbnails = new ThumbnailLoader(thumbnails);

        var theme = GalleryTheme.Resolve();
        Title = "ScreenSnip — Gallery";
        Width = 1180;
        Height = 760;
        MinWidth = 720;
        MinHeight = 460;
        Background = GalleryTheme.Background;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        RequestedThemeVariant = theme;

        // _sizeValue is created before BuildSizeSlider because the slider writes its initial
        // readout into it, and _tagBox before BuildActionBar because that method adopts it as the
        // bar's tag field.
        _search = BuildSearchBox();
        _status = new TextBlock { Foreground = GalleryTheme.TextMuted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        _sizeValue = new TextBlock { Foreground = GalleryTheme.TextMuted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, MinWidth = 34 };
        _sizeSlider = BuildSizeSlider();
        _filters = new StackPanel { Spacing = 2 };
        _selectionSummary = new TextBlock { Foreground = GalleryTheme.Text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        _tagBox = new AutoCompleteBox
        {
            Width = 150,
            Watermark = "Add a tag",
            Background = GalleryTheme.SurfaceRaised,
            Foreground = GalleryTheme.Text,
            BorderBrush = GalleryTheme.Border,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 7),
            FontSize = 12,
            MinimumPrefixLength = 0,
            FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
            // Tag names suggested from "app"/"window" would make unsolicited completions hard to
            // predict in a multi-word window title; the user types the full tag deliberately.
            IsTextCompletionEnabled = false,
        };
        // The grid and list bind to _model.Rows and _model.ListItems, so the model, created above,
        // must already exist.
        _grid = BuildGrid();
        _list = BuildList();
        _actions = BuildActionBar();
        _emptyState = BuildEmptyState();

        // BuildLayout needs all the controls above, and through BuildToolbar it also creates
        // _previewModeButton.
        Content = BuildLayout();

        // Controls are touched only inside the posted callbacks, so they run on the UI thread
        // whichever thread raises the model's events.
        _modelChangedHandler = (_, _) => Dispatcher.UIThread.Post(() => { UpdateStatus(); UpdatePreviewModeButton(); });
        _selectionChangedHandler = (_, _) => Dispatcher.UIThread.Post(UpdateSelectionUi);
        _model.Changed += _modelChangedHandler;
        _model.SelectionChanged += _selectionChangedHandler;

        KeyDown += OnKeyDown;
        // On opening, the sidebar rebuild runs without being awaited. The grid's current width
        // goes to the model before the first Reload, the search box takes focus so typing starts a
        // search at once, and automatic retention starts in the background.
        Opened += (_, _) =>
        {
            _ = RebuildFiltersAsync();
            _model.SetAvailableWidth(_grid.Bounds.Width);
            _model.Reload();
            _search.Focus();

            _ = AutoRunRetentionAsync();
        };
        // Handlers are detached before the model is disposed, so a late event cannot post work
        // against a disposed model.
        Closed += (_, _) =>
        {
            _model.Changed -= _modelChangedHandler;
            _model.SelectionChanged -= _selectionChangedHandler;
            _model.Dispose();
            _thumbnails.Dispose();
        };
    }

    /// <summary>
    /// Runs automatic retention when the person has consented to it.
    /// </summary>
    private async Task AutoRunRetentionAsync()
    {
        // The retention check runs on the thread pool. A null result, a run that did not happen or
        // zero deletions leaves the window untouched. Otherwise the filters are rebuilt before
        // Reload so the counts match, and the message is held as a summary; one deletion reads "1
        // old capture sent…", two read "2 old captures sent…".
        var result = await Task.Run(() => _retention.AutoRunIfConsented());
        if (result is not null && result.Ran && result.Deleted > 0)
        {
            await RebuildFiltersAsync();
            _model.Reload();
            ShowSummary($"{result.Deleted} old capture{(result.Deleted == 1 ? "" : "s")} sent to the Recycle Bin automatically.");
        }
    }

    private Control BuildLayout()
    {
        // The list starts hidden because grid is the default view, matching the segment
        // highlighted in BuildViewSegment.
        _list.IsVisible = false;

        // Grid, list and empty state share one cell. The empty state is not hit-test visible, so
        // it never takes clicks meant for the views beneath it.
        var body = new Panel();
        body.Children.Add(_grid);
        body.Children.Add(_list);
        body.Children.Add(_emptyState);

        // A fixed 224-pixel sidebar column; the body takes the rest of the width.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("224,*") };
        // The resource override makes focus rings inside the sidebar use the sidebar's own ring
        // brush instead of the window default.
        var sidebar = new Border
        {
            Resources = { ["Snap.FocusRingBrush"] = GalleryTheme.SidebarFocusRing },
            Background = GalleryTheme.Sidebar,
            BorderBrush = GalleryTheme.Border,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(12),
            Child = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = _filters },
        };
        Grid.SetColumn(sidebar, 0);
        Grid.SetColumn(body, 1);
        split.Children.Add(sidebar);
        split.Children.Add(body);

        // Toolbar, body, action bar and status line. The two Auto rows take no height while the
        // action bar is hidden.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
        var toolbar = BuildToolbar();
        Grid.SetRow(toolbar, 0);
        Grid.SetRow(split, 1);
        Grid.SetRow(_actions, 2);
        var statusBar = new Border
        {
            Background = GalleryTheme.Surface,
            BorderBrush = GalleryTheme.Border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 8),
            Child = _status,
        };
        Grid.SetRow(statusBar, 3);

        root.Children.Add(toolbar);
        root.Children.Add(split);
        root.Children.Add(_actions);
        root.Children.Add(statusBar);
        return root;
    }

    private Control BuildToolbar()
    {
        // The first toolbar row has the heading at natural width and the search box stretching
        // across the rest; the second row, splitBar below, puts view, size and preview controls on
        // the left and sort and the Manage menu on the right.
        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var heading = new TextBlock
        {
            Text = "Library",
            Margin = new Thickness(0, 0, 24, 0),
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = GalleryTheme.Text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        toolbar.Children.Add(heading);

        Grid.SetColumn(_search, 1);
        toolbar.Children.Add(_search);

        var viewSegment = BuildViewSegment();
        var sizeControl = BuildSizeControl();
        var previewModeControl = BuildPreviewModeControl();
        var leftActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        leftActions.Children.Add(viewSegment);
        leftActions.Children.Add(sizeControl);
        leftActions.Children.Add(previewModeControl);
        leftActions.VerticalAlignment = VerticalAlignment.Center;

        var rightActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var sortCombo = BuildSortCombo();
        rightActions.Children.Add(sortCombo);
        // Re-indexing and the rest of the library maintenance live behind one control.
        rightActions.Children.Add(BuildLibraryMenu());

        var splitBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        splitBar.Children.Add(leftActions);
        Grid.SetColumn(rightActions, 1);
        splitBar.Children.Add(rightActions);

        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(toolbar);
        panel.Children.Add(splitBar);

        return new Border
        {
            Background = GalleryTheme.Surface,
            BorderBrush = GalleryTheme.Border,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(24, 16),
            Child = panel,
        };
    }

    /// <summary>
    /// How the thumbnail grid draws each capture, toggled from this toolbar control: at actual size,
    /// or scaled to fit the tile.
    /// </summary>
    private Control BuildPreviewModeControl()
    {
        // The label and tooltip set here are only the initial state. Later changes arrive through
        // the model's Changed event, which calls UpdatePreviewModeButton again.
        _previewModeButton = new Button
        {
            Background = Tokens.FieldBrush,
            Foreground = GalleryTheme.TextMuted,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 7),
            VerticalAlignment = VerticalAlignment.Center,
        };
        UpdatePreviewModeButton();
        // The click only flips the model's flag. The label follows when the model raises Changed,
        // and new tiles and rows read PreviewActualSize to pick Stretch.None or Stretch.Uniform.
        _previewModeButton.Click += (_, _) => _model.SetPreviewActualSize(!_model.PreviewActualSize);
        return _previewModeButton;
    }

    /// <summary>Refreshes the preview-mode button's label and tooltip from the model.</summary>
    private void UpdatePreviewModeButton()
    {
        // The label is "1:1" for actual size and "Fit" otherwise; the same word goes into the
        // accessible name, for example "Preview: Fit".
        var label = _model.PreviewActualSize ? "1:1" : "Fit";
        var tip = _model.PreviewActualSize
            ? "Showing thumbnails at their real pixel size. Click for Fit."
            : "Showing thumbnails scaled to fit the tile. Click for actual size.";
        _previewModeButton.Content = new TextBlock { Text = label, FontSize = 12 };
        EditorAccessibility.Label(_previewModeButton, $"Preview: {label}", tip);
    }

    /// <summary>
    /// Grid versus list, as one segmented control rather than two buttons that only reveal which
    /// mode they apply to once you hover them.
    /// </summary>
    private Control BuildViewSegment()
    {
        var gridButton = SegmentButton(UiIcon.GridView, "Grid");
        var listButton = SegmentButton(UiIcon.ListView, "List");
        // Grid starts highlighted to match the list being hidden in BuildLayout.
        HighlightSegment(gridButton, UiIcon.GridView, active: true);
        HighlightSegment(listButton, UiIcon.ListView, active: false);

        // Each click switches the view and then repaints both segments, so exactly one shows as
        // active whichever is pressed.
        gridButton.Click += (_, _) => { SetView(GalleryView.Grid); HighlightSegment(gridButton, UiIcon.GridView, true); HighlightSegment(listButton, UiIcon.ListView, false); };
        listButton.Click += (_, _) => { SetView(GalleryView.List); HighlightSegment(gridButton, UiIcon.GridView, false); HighlightSegment(listButton, UiIcon.ListView, true); };

        return new Border
        {
            Background = Tokens.FieldBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { gridButton, listButton } },
        };
    }

    /// <summary>The thumbnail-size slider with a live numeric readout beside it.</summary>
    private Control BuildSizeControl()
    {
        var label = new TextBlock { Text = "Size", Foreground = GalleryTheme.TextMuted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { label, _sizeSlider, _sizeValue },
        };
        return row;
    }

    private ComboBox BuildSortCombo()
    {
        // The order of these labels is what the SelectedIndex switch below relies on; inserting or
        // reordering an entry means updating the switch too.
        var sort = new ComboBox
        {
            MinWidth = 150,
            VerticalAlignment = VerticalAlignment.Center,
            Background = GalleryTheme.SurfaceRaised,
            Foreground = GalleryTheme.Text,
            BorderBrush = GalleryTheme.Border,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            ItemsSource = new[]
            {
                "Newest first", "Oldest first", "Name", "Largest", "Biggest area", "Application",
            },
            SelectedIndex = 0,
        };
        EditorAccessibility.Label(sort, "Sort by", "Changes the order captures are listed in.");
        sort.SelectionChanged += (_, _) =>
        {
            // Maps the chosen index to a sort and direction. For example, index 3 ("Largest")
            // gives Bytes descending, and index 5 gives Application ascending. The default branch
            // covers index 0 ("Newest first"), Captured descending, and any index outside 1 to 5,
            // such as -1 with nothing selected.
            var (order, descending) = sort.SelectedIndex switch
            {
                1 => (LibrarySort.Captured, false),
                2 => (LibrarySort.Name, false),
                3 => (LibrarySort.Bytes, true),
                4 => (LibrarySort.Area, true),
                5 => (LibrarySort.Application, false),
                _ => (LibrarySort.Captured, true),
            };
            // Pending thumbnail requests are dropped before the model reorders, so work queued for
            // the old order is not finished for items that have moved away.
            _thumbnails.Abandon();
            _model.SetSort(order, descending);
        };
        return sort;
    }

    /// <summary>
    /// Maintenance actions, which are rarer than anything else here and would otherwise each need
    /// a button of their own in the header.
    /// </summary>
    private Control BuildLibraryMenu()
    {
        // Builds one labelled menu entry that runs the given action on click.
        MenuItem Entry(string header, Action onClick)
        {
            var entry = new MenuItem { Header = header };
            EditorAccessibility.Label(entry, header, null);
            entry.Click += (_, _) => onClick();
            return entry;
        }

        var manage = new MenuItem
        {
            Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = "Manage", FontSize = 13 },
                    new TextBlock { Text = "⌄", FontSize = 12 },
                },
            },
            Background = GalleryTheme.SurfaceRaised,
            Foreground = GalleryTheme.TextMuted,
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
        };

        // Duplicating is synchronous and reports its own outcome in the status line, so it is not
        // wrapped in Guarded.
        manage.Items.Add(Entry("Duplicate the selected captures", DuplicateSelected));

        manage.Items.Add(new Separator());

        // Each maintenance entry goes through Guarded, so an exception is logged and shown in the
        // status line instead of being lost with a task nobody awaits.
        manage.Items.Add(Entry("Manage tags…", () =>
            Guarded(ManageTagsAsync)));
        manage.Items.Add(Entry("Automatic tagging…", () =>
            Guarded(AutoTagRulesAsync)));

        manage.Items.Add(new Separator());

        manage.Items.Add(Entry("Re-index from the capture folder", () =>
            Guarded(ReindexAsync)));
        manage.Items.Add(Entry("Find and repair missing captures", () =>
            Guarded(RepairOrphansAsync)));

        manage.Items.Add(new Separator());

        manage.Items.Add(Entry("Back up tags and collections", () =>
            Guarded(ExportTagsAsync)));
        manage.Items.Add(Entry("Restore tags and collections", () =>
            Guarded(ImportTagsAsync)));

        manage.Items.Add(new Separator());

        // Two fixed age rules. RunRetentionAsync asks for consent per age, so agreeing to the
        // one-year rule does not cover the 90-day rule.
        manage.Items.Add(Entry("Delete captures older than a year", () =>
            Guarded(() => RunRetentionAsync(TimeSpan.FromDays(365)))));
        manage.Items.Add(Entry("Delete captures older than 90 days", () =>
            Guarded(() => RunRetentionAsync(TimeSpan.FromDays(90)))));
        // Synchronous, so it is not wrapped. It withdraws the consent that lets
        // AutoRunRetentionAsync delete on opening.
        manage.Items.Add(Entry("Stop deleting old captures automatically", () =>
        {
            _retention.WithdrawConsent();
            SetStatus("Old captures will no longer be deleted without asking.");
        }));

        EditorAccessibility.Label(manage, "Manage library", null);
        // A Menu holding the single "Manage" item, so the toolbar shows one drop-down rather than
        // a menu bar.
        return new Menu { Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center, Items = { manage } };
    }

    private TextBox BuildSearchBox()
    {
        var box = new TextBox
        {
            MinWidth = 280,
            MaxWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Watermark = "Search titles, apps, tags and the words inside your captures",
            Background = GalleryTheme.SurfaceRaised,
            Foreground = GalleryTheme.Text,
            BorderBrush = GalleryTheme.Border,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 8),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            // A small magnifier drawn from an ellipse and a line.
            InnerLeftContent = SearchGlyph(),
        };
        EditorAccessibility.Label(box, "Search", "Search titles, apps, tags, and text inside the images. Type tag:name to show only captures carrying that tag, and more than one to require all of them.");
        // Debounces typing. Each keystroke stops the timer and restarts it, so the search runs
        // only once 160 ms pass without a keystroke; typing "abc" quickly gives one
        // SetSearch("abc"), not three. The Tick handler is removed before being added so it is
        // never attached twice.
        box.TextChanged += (_, _) =>
        {
            _searchDebounce?.Stop();
            _searchDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            _searchDebounce.Tick -= OnSearchTick;
            _searchDebounce.Tick += OnSearchTick;
            _searchDebounce.Start();
        };
        return box;
    }

    private static Control SearchGlyph()
    {
        // In a 14 by 14 canvas, the lens is a 9 by 9 ellipse at the top left and the handle runs
        // from (8, 8) to (13, 13), so the two just overlap at the rim.
        var lens = new Ellipse { Width = 9, Height = 9, Stroke = GalleryTheme.TextFaint, StrokeThickness = 1.4 };
        var handle = new Line { StartPoint = new Point(8, 8), EndPoint = new Point(13, 13), Stroke = GalleryTheme.TextFaint, StrokeThickness = 1.4, StrokeLineCap = PenLineCap.Round };
        return new Canvas
        {
            Width = 14, Height = 14, Margin = new Thickness(8, 0, 0, 0),
            Children = { lens, handle },
        };
    }

    private void OnSearchTick(object? sender, EventArgs e)
    {
        // The timer is stopped so it fires once per pause rather than every 160 ms, and thumbnails
        // are abandoned before the model replaces its items.
        _searchDebounce?.Stop();
        _thumbnails.Abandon();
        _model.SetSearch(_search.Text);
    }

    private Slider BuildSizeSlider()
    {
        // Tile edges range from 110 to 380 pixels and start at 180.
        var slider = new Slider
        {
            Minimum = 110,
            Maximum = 380,
            Value = 180,
            Width = 130,
            VerticalAlignment = VerticalAlignment.Center,
        };
        EditorAccessibility.Label(slider, "Thumbnail size", "Changes how large each tile is in the grid view.");
        // The readout is filled in now because the change handler below fires only on later
        // changes.
        _sizeValue.Text = $"{(int)slider.Value}px";
        // Only Value changes count. The value is truncated, so 212.7 reads "212px" and sets a
        // 212-pixel tile. The current grid width is then sent again, after the size.
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            _sizeValue.Text = $"{(int)slider.Value}px";
            _model.SetThumbnailSize((int)slider.Value);
            _model.SetAvailableWidth(_grid.Bounds.Width);
        };
        return slider;
    }

    private ListBox BuildGrid()
    {
        // Wrapping tile rows rather than a ListBox of separate tiles. A ListBox of tiles still has
        // to cull its own container list on every viewport change, and doing that work on every
        // scroll while thumbnails land is what makes a thumbnail-heavy gallery grind — wrapping
        // rows puts all of that cost behind the row list, which virtualises properly.
        var box = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12),
            SelectionMode = SelectionMode.Single,
            ItemsSource = _model.Rows,
            ItemTemplate = new FuncDataTemplate<GalleryRow>((row, _) => BuildRow(row), supportsRecycling: false),
            ItemContainerTheme = null,
        };
        // Every bounds change, including a window resize, sends the grid's new width to the model.
        box.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty) _model.SetAvailableWidth(box.Bounds.Width);
        };
        box.AttachedToVisualTree += (_, _) => HookScrolling(box, isGrid: true);
        return box;
    }

    private ListBox BuildList()
    {
        var box = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8),
            SelectionMode = SelectionMode.Single,
            ItemsSource = _model.ListItems,
            ItemTemplate = new FuncDataTemplate<GalleryItem>((item, _) => BuildListRow(item), supportsRecycling: false),
        };
        // The list reaches its scroller the same way the grid does; both views read how far to
        // load from _model.Items.
        box.AttachedToVisualTree += (_, _) => HookScrolling(box, isGrid: false);
        return box;
    }

    /// <summary>
    /// Loads further captures as the reader scrolls towards the end of what the list currently
    /// holds, in proportion to how far down the scroll extent the viewport's bottom edge is.
    /// </summary>
    private void HookScrolling(ListBox box, bool isGrid)
    {
        // The ScrollViewer exists only once the ListBox template is applied, so this runs on
        // AttachedToVisualTree. If no scroller is found yet, hooking waits until the template is
        // applied.
        var scroller = box.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        // With no scroller yet, a one-shot handler waits for TemplateApplied.
        if (scroller is null)
        {
            // Removes itself before retrying, so it runs once per attempt and cannot pile up
            // subscriptions.
            void Retry(object? sender, TemplateAppliedEventArgs e)
            {
                box.TemplateApplied -= Retry;
                HookScrolling(box, isGrid);
            }
            box.TemplateApplied += Retry;
            return;
        }

        scroller.ScrollChanged += (_, _) =>
        {
            // An empty or unmeasured extent is skipped, which also keeps the division below from
            // running on zero.
            var extent = scroller.Extent.Height;
            if (extent <= 0) return;

            // The share of the scroll extent above the viewport's bottom edge, scaled by the items
            // currently loaded. For example, an extent of 10,000, an offset of 4,000 and a
            // viewport of 1,000 give 0.5, and with 300 items loaded the model is asked to load
            // through item 150.
            var bottomFraction = (scroller.Offset.Y + scroller.Viewport.Height) / extent;
            var total = _model.Items.Count;
            _model.EnsureLoadedThrough((int)(bottomFraction * total));
        };
    }

    /// <summary>A wrapped line of tiles, written out so the grid scrolls as one list.</summary>
    private Control BuildRow(GalleryRow? row)
    {
        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 0, 0, 16),
        };
        // A null row yields an empty line, so the template never throws on a missing item.
        if (row is null) return line;

        foreach (var item in row.Items)
        {
            line.Children.Add(BuildTile(item));
        }
        return line;
    }

    /// <summary>One thumbnail tile, the grid's unit.</summary>
    private Control BuildTile(GalleryItem item)
    {
        // Inner sizes follow the slider: an edge of 180 gives a 164 by 134 image area. The 16 and
        // 46 leave room for the padding, the border and the two caption lines under the picture.
        var edge = _model.ThumbnailSize;
        // Stretch.None draws actual pixels, clipped to the box by ClipToBounds; Stretch.Uniform
        // scales the whole capture to fit.
        var image = new Image
        {
            Stretch = _model.PreviewActualSize ? Stretch.None : Stretch.Uniform,
            Width = edge - 16,
            Height = edge - 46,
            ClipToBounds = true,
        };
        // Hidden until the item reports ThumbnailUnavailable; Refresh below toggles it.
        var placeholder = new TextBlock
        {
            Text = "Not downloaded",
            Foreground = GalleryTheme.TextFaint,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };

        var caption = new TextBlock
        {
            Text = item.Caption,
            Foreground = GalleryTheme.Text,
            FontSize = 13,
            MaxLines = 1,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        // The flag dot is hidden for ColourFlag.None; the star shows only for favourites.
        var flagDot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = GalleryTheme.ForFlag(item.Record.Flag),
            IsVisible = item.Record.Flag != ColourFlag.None,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var favourite = new TextBlock
        {
            Text = "★",
            Foreground = GalleryTheme.ForFlag(ColourFlag.Yellow),
            FontSize = 11,
            IsVisible = item.Record.Favourite,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Creation time is stored in UTC and shown in local time as day and short month.
        var date = new TextBlock
        {
            Text = item.Record.CreatedUtc.ToLocalTime().ToString("d MMM"),
            Foreground = GalleryTheme.TextMuted,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var tagLabel = new TextBlock
        {
            Text = item.TagLine,
            Foreground = GalleryTheme.AccentText,
            FontSize = 12,
            MaxLines = 1,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            IsVisible = item.TagLine.Length > 0,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The bottom stack docks to the bottom, and the image panel, added last, fills whatever
        // height is left.
        var info = new DockPanel { LastChildFill = true };
        var bottom = new StackPanel { [DockPanel.DockProperty] = Dock.Bottom, Spacing = 2 };
        bottom.Children.Add(caption);
        bottom.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children = { flagDot, favourite, date, tagLabel },
        });
        info.Children.Add(bottom);
        info.Children.Add(new Panel { Children = { image, placeholder } });

        // A selected tile gets the accent brush and a 2-pixel border; others get a 1-pixel plain
        // border.
        var tile = new Border
        {
            Width = edge,
            Height = edge,
            Background = GalleryTheme.Surface,
            BorderBrush = item.IsSelected ? GalleryTheme.Accent : GalleryTheme.Border,
            BorderThickness = new Thickness(item.IsSelected ? 2 : 1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(7),
            // A short fade on the border, so hover and selection changes don't flicker across the grid.
            Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.BrushTransition
                {
                    Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(120),
                },
            },
            Child = info,
        };

        // Hover changes apply only to unselected tiles, so leaving a selected tile cannot reset
        // its accent border.
        tile.PointerEntered += (_, _) =>
        {
            if (!item.IsSelected) tile.BorderBrush = GalleryTheme.BorderStrong;
        };
        tile.PointerExited += (_, _) =>
        {
            if (!item.IsSelected) tile.BorderBrush = GalleryTheme.Border;
        };
        // The tooltip stacks caption, details and full path on three lines.
        ToolTip.SetTip(tile, $"{item.Caption}\n{item.Details}\n{item.Path}");
        AttachTileMenu(tile, item);

        // Posted to the UI thread and matched by property name. When the thumbnail becomes null
        // but is not marked unavailable, the placeholder is hidden and the thumbnail requested
        // again at this tile's edge. A Record change repaints flag, favourite and tag line only,
        // not the caption.
        void Refresh(object? _, PropertyChangedEventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (e.PropertyName == nameof(GalleryItem.Thumbnail))
                {
                    image.Source = item.Thumbnail;
                    if (item.Thumbnail is null && !item.ThumbnailUnavailable)
                    {
                        placeholder.IsVisible = false;
                        _thumbnails.Request(item, edge);
                    }
                }
                if (e.PropertyName == nameof(GalleryItem.ThumbnailUnavailable))
                {
                    placeholder.IsVisible = item.ThumbnailUnavailable;
                }
                if (e.PropertyName == nameof(GalleryItem.IsSelected))
                {
                    tile.BorderBrush = item.IsSelected ? GalleryTheme.Accent : GalleryTheme.Border;
                    tile.BorderThickness = new Thickness(item.IsSelected ? 2 : 1);
                }
                if (e.PropertyName == nameof(GalleryItem.Record))
                {
                    flagDot.Fill = GalleryTheme.ForFlag(item.Record.Flag);
                    flagDot.IsVisible = item.Record.Flag != ColourFlag.None;
                    favourite.IsVisible = item.Record.Favourite;
                    tagLabel.Text = item.TagLine;
                    tagLabel.IsVisible = item.TagLine.Length > 0;
                }
            });
        }

        // The item holds this handler, which refers to the tile's controls, so it is removed when
        // the tile leaves the visual tree; otherwise old tiles would stay referenced and keep
        // reacting to the item's changes.
        item.PropertyChanged += Refresh;
        tile.DetachedFromVisualTree += (_, _) => item.PropertyChanged -= Refresh;

        // Presses go to the model's selection logic. A double tap opens the capture and is marked
        // handled so it goes no further.
        tile.PointerPressed += (_, e) => OnItemPressed(item, e);
        tile.DoubleTapped += (_, e) => { OpenItem(item); e.Handled = true; };

        // An item that already has a thumbnail uses it directly. Otherwise one is requested at the
        // tile edge, and the Thumbnail change arrives through Refresh.
        if (item.Thumbnail is not null) image.Source = item.Thumbnail;
        else _thumbnails.Request(item, edge);

        return tile;
    }

    /// <summary>One captures-list row: a small thumbnail, the title, then the app, date, size and file-size columns.</summary>
    private Control BuildListRow(GalleryItem item)
    {
        TextBlock TitleCell(string text) => new()
        {
            Text = text,
            Foreground = GalleryTheme.Text,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0),
        };

        TextBlock Cell(string text, IBrush brush) => new()
        {
            Text = text,
            Foreground = brush,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0),
        };

        // A null item gives an empty panel instead of a row.
        if (item is null) return new Panel();

        var thumbnail = new Image
        {
            Width = 56,
            Height = 38,
            Stretch = _model.PreviewActualSize ? Stretch.None : Stretch.Uniform,
            ClipToBounds = true,
        };
        // Fixed columns for the 64-pixel thumbnail, date, dimensions and file size; title and app
        // share the rest, two parts to one.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,2*,*,120,90,80"),
            Height = 48,
        };

        void Place(int column, Control control)
        {
            Grid.SetColumn(control, column);
            row.Children.Add(control);
        }

        Place(0, thumbnail);

        // A compact tag line under the title — the list has room for it, the grid tile does not.
        var tagLine = new TextBlock
        {
            Text = item.TagLine,
            Foreground = GalleryTheme.AccentText,
            FontSize = 11,
            MaxLines = 1,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            IsVisible = item.TagLine.Length > 0,
            Margin = new Thickness(6, 0, 6, 0),
        };
        var titleStack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { TitleCell(item.Caption), tagLine },
        };

        Place(1, titleStack);
        // A record with no app name shows an empty cell rather than failing.
        Place(2, Cell(item.Record.AppName ?? "", GalleryTheme.TextMuted));
        Place(3, Cell(item.Record.CreatedUtc.ToLocalTime().ToString("d MMM yyyy h:mm tt"), GalleryTheme.TextMuted));
        // A width of zero or less shows a dash in place of "W x H", for example "1920 x 1080".
        Place(4, Cell(item.Record.Width > 0 ? $"{item.Record.Width} x {item.Record.Height}" : "—", GalleryTheme.TextMuted));
        Place(5, Cell(GalleryItem.FormatBytes(item.Record.Bytes), GalleryTheme.TextMuted));

        var border = new Border
        {
            Background = item.IsSelected ? GalleryTheme.AccentSoft : Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 2),
            Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.BrushTransition
                {
                    Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(100),
                },
            },
            Child = row,
        };
        // As with tiles, hover paints only unselected rows, so the selected wash stays.
        border.PointerEntered += (_, _) => { if (!item.IsSelected) border.Background = Tokens.HoverBrush; };
        border.PointerExited += (_, _) => { if (!item.IsSelected) border.Background = Brushes.Transparent; };

        // The same pattern as the tile Refresh, but list thumbnails are requested at a fixed 64
        // and there is no placeholder to toggle.
        void Refresh(object? _, PropertyChangedEventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (e.PropertyName == nameof(GalleryItem.Thumbnail))
                {
                    thumbnail.Source = item.Thumbnail;
                    if (item.Thumbnail is null && !item.ThumbnailUnavailable)
                    {
                        _thumbnails.Request(item, 64);
                    }
                }
                if (e.PropertyName == nameof(GalleryItem.IsSelected))
                {
                    border.Background = item.IsSelected ? GalleryTheme.AccentSoft : Brushes.Transparent;
                }
                if (e.PropertyName == nameof(GalleryItem.Record))
                {
                    tagLine.Text = item.TagLine;
                    tagLine.IsVisible = item.TagLine.Length > 0;
                }
            });
        }

        // Subscribed while attached and removed on detach, for the same reason as the tile.
        item.PropertyChanged += Refresh;
        border.DetachedFromVisualTree += (_, _) => item.PropertyChanged -= Refresh;
        border.PointerPressed += (_, e) => OnItemPressed(item, e);
        border.DoubleTapped += (_, e) => { OpenItem(item); e.Handled = true; };
        AttachTileMenu(border, item);

        if (item.Thumbnail is not null) thumbnail.Source = item.Thumbnail;
        else _thumbnails.Request(item, 64);

        return border;
    }

    /// <summary>
    /// Refreshes the sidebar's filter list from the library: a fixed "everything / favourites /
    /// has annotations" block, "when" presets, an app breakdown, the tags in use with a manage-tags
    /// row, the flag colours, and the collections. No count query is issued from the UI thread — the
    /// whole tally happens off-thread and the buttons are built from the finished numbers on it.
    /// </summary>
    private async Task RebuildFiltersAsync()
    {
        // The whole tally runs on the thread pool; the sidebar is cleared and rebuilt only after
        // the counts are back, so it is never left half-empty while counting.
        var counts = await Task.Run(GatherFilterCounts);

        // _filterButtons is cleared with the panel, so SetActiveFilter never walks buttons that
        // are no longer shown.
        _filters.Children.Clear();
        _filterButtons.Clear();

        _filters.Children.Add(Heading("Show"));
        // "Everything" empties the search box, which starts the debounced search, and resets the
        // query to All while keeping the current sort and direction.
        _filters.Children.Add(FilterButton("Everything", "everything", "▦", counts.Everything, () =>
        {
            _search.Text = string.Empty;
            _model.SetQuery(LibraryQuery.All with { Sort = _model.Query.Sort, Descending = _model.Query.Descending });
        }));
        // Narrow edits the current query, so filters stack. Choosing Favourites and then Today
        // keeps Favourite = true and adds the date bound.
        _filters.Children.Add(FilterButton("Favourites", "favourites", "★", counts.Favourites, () => Narrow(q => q with { Favourite = true })));
        _filters.Children.Add(FilterButton("Has annotations", "annotated", "✎", counts.Annotated, () => Narrow(q => q with { HasAnnotations = true })));

        _filters.Children.Add(Heading("When"));
        // The time presets set only a lower bound and clear To, so no upper limit from an earlier
        // query survives. Today starts at the date part of the current UTC time.
        _filters.Children.Add(FilterButton("Today", "today", "◔", counts.Today, () => Narrow(q => q with { From = DateTimeOffset.UtcNow.Date, To = null })));
        _filters.Children.Add(FilterButton("Last 7 days", "last7", "◑", counts.Last7, () => Narrow(q => q with { From = DateTimeOffset.UtcNow.AddDays(-7), To = null })));
        _filters.Children.Add(FilterButton("Last 30 days", "last30", "◕", counts.Last30, () => Narrow(q => q with { From = DateTimeOffset.UtcNow.AddDays(-30), To = null })));

        if (counts.Applications.Count > 0)
        {
            _filters.Children.Add(Heading("Application"));
            foreach (var (appName, count) in counts.Applications)
            {
                // Each application row's key is "app:" plus the name, so choosing it highlights
                // that row.
                _filters.Children.Add(FilterButton(appName, $"app:{appName}", "▢", count, () => Narrow(q => q with { AppName = appName })));
            }
        }

        _filters.Children.Add(Heading("Tags"));
        if (counts.Tags.Count > 0)
        {
            // Tags already written into the search text are parsed out, so their rows are drawn
            // held after a rebuild.
            var (_, activeTags) = SearchTerms.Parse(_search.Text);
            foreach (var (tagName, count) in counts.Tags)
            {
                // The tag name is copied into a local of its own for the click lambda.
                var tagName2 = tagName;
                var isActive = activeTags.Contains(tagName, StringComparer.OrdinalIgnoreCase);
                // Clicking a tag in the sidebar toggles `tag:name` in the search text (Google-style
                // narrowing): highlight it when a `tag:name` term is already active.
                _filters.Children.Add(FilterButton(tagName, TagRowPrefix + tagName2, "#", count,
                    () => ToggleTagFilter(tagName2), exclusive: false, active: isActive));
            }
        }
        // The manage row passes a count of zero, so its count is hidden. It is not exclusive, so
        // opening the tag manager does not move the current filter's highlight.
        _filters.Children.Add(FilterButton(counts.Tags.Count > 0 ? "Manage tags…" : "No tags yet — manage…", "tags:manage", "✎", 0,
            () => _ = ManageTagsAsync(), exclusive: false));

        _filters.Children.Add(Heading("Flag"));
        foreach (var (flag, count) in counts.Flags)
        {
            // One row per colour. The key is "flag:" plus the flag, and the glyph is tinted with
            // that flag's colour.
            _filters.Children.Add(FilterButton(GalleryTheme.NameOf(flag), $"flag:{flag}", "●", count,
                () => Narrow(q => q with { Flag = flag }), glyphBrush: GalleryTheme.ForFlag(flag)));
        }

        if (counts.Collections.Count > 0)
        {
            _filters.Children.Add(Heading("Collections"));
            foreach (var (id, name, count) in counts.Collections)
            {
                var collectionId = id;
                // A collection filter also switches the sort to Collection order.
                _filters.Children.Add(FilterButton(name, $"collection:{collectionId}", "▣", count, () => Narrow(q => q with { CollectionId = collectionId, Sort = LibrarySort.Collection })));
            }
        }
    }

    /// <summary>
    /// Runs off the UI thread and makes one CountMatching call per application and per flag.
    /// Applications stop at 12 and tags at 15; collections are not capped.
    /// </summary>
    private FilterCounts GatherFilterCounts() => new()
    {
        Everything = _index.Count(),
        Favourites = _index.CountMatching(LibraryQuery.All with { Favourite = true }),
        Annotated = _index.CountMatching(LibraryQuery.All with { HasAnnotations = true }),
        Today = _index.CountMatching(LibraryQuery.All with { From = DateTimeOffset.UtcNow.Date }),
        Last7 = _index.CountMatching(LibraryQuery.All with { From = DateTimeOffset.UtcNow.AddDays(-7) }),
        Last30 = _index.CountMatching(LibraryQuery.All with { From = DateTimeOffset.UtcNow.AddDays(-30) }),
        Applications = _index.Applications().Take(12).Select(name => (name, _index.CountMatching(LibraryQuery.All with { AppName = name }))).ToList(),
        Tags = _index.Tags().Take(15).Select(tag => (tag.Name, tag.Count)).ToList(),
        Flags = Enum.GetValues<ColourFlag>().Distinct().Where(f => f != ColourFlag.None)
            .Select(flag => (flag, _index.CountMatching(LibraryQuery.All with { Flag = flag }))).ToList(),
        Collections = _index.Collections().Select(c => (c.Id, c.Name, c.Count)).ToList(),
    };

    /// <summary>Applies a filter change, then re-reads the results.</summary>
    private void Narrow(Func<LibraryQuery, LibraryQuery> change)
    {
        // Thumbnail requests are dropped before the query changes, as with search and sort.
        _thumbnails.Abandon();
        _model.SetQuery(change(_model.Query));
    }

    private void SetActiveFilter(string key)
    {
        // Remembered so rows built by a later rebuild pick up the highlight through FilterButton.
        _activeFilterKey = key;
        foreach (var button in _filterButtons)
        {
            var buttonKey = button.Tag as string;
            // Tag rows follow the search text rather than the chosen filter, so they are left as they are.
            if (buttonKey is not null && buttonKey.StartsWith(TagRowPrefix, StringComparison.Ordinal)) continue;
            // A button whose key equals the chosen key is held and every other non-tag row is
            // cleared, so at most one exclusive row is highlighted.
            HighlightFilterButton(button, buttonKey == key);
        }
    }

    /// <summary>
    /// Whether a sidebar row stands for the filter currently applied — either the one button chosen
    /// outright, or a tag that Google-style narrowing put into the search text.
    /// </summary>
    private bool IsRowHighlighted(string? key)
    {
        // For example, the key "tag:Work" with the search text "tag:work" counts as highlighted,
        // because the comparison ignores case.
        if (key is null) return false;
        if (key == _activeFilterKey) return true;
        if (!key.StartsWith(TagRowPrefix, StringComparison.Ordinal)) return false;

        var tag = key[TagRowPrefix.Length..];
        var (_, activeTags) = SearchTerms.Parse(_search.Text);
        return activeTags.Contains(tag, StringComparer.OrdinalIgnoreCase);
    }

    private void ToggleTagFilter(string tag)
    {
        // Setting the text starts the debounced search; the sidebar is rebuilt at once so the tag
        // rows' highlight follows the new text.
        _search.Text = SearchTerms.Toggle(_search.Text, tag);
        _ = RebuildFiltersAsync();
    }

    // MARK: - Action bar

    private Border BuildActionBar()
    {
        var tagBox = _tagBox;
        EditorAccessibility.Label(tagBox, "Add a tag", "Tags the selected captures. Press Enter to apply.");
        tagBox.KeyDown += (_, e) =>
        {
            // Only Enter with non-blank text applies a tag, and surrounding spaces are trimmed, so
            // "  draft " becomes "draft". The box is then cleared, the sidebar rebuilt for the new
            // count, and the key marked handled.
            if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(tagBox.Text)) return;
            var tag = tagBox.Text.Trim();
            _model.TagSelection(tag);
            tagBox.Text = string.Empty;
            _ = RebuildFiltersAsync();
            SetStatus($"Tagged {_model.Selection.Count} capture(s) as \"{tag}\".");
            e.Handled = true;
        };

        var flags = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Every flag, including None, gets a dot, an alias's value only once. None is drawn with a
        // border so it stays visible, and clicking it clears the flag.
        foreach (var flag in Enum.GetValues<ColourFlag>().Distinct())
        {
            var value = flag;
            var dot = new Button
            {
                Width = 22, Height = 22,
                Background = GalleryTheme.ForFlag(flag),
                BorderThickness = new Thickness(flag == ColourFlag.None ? 1 : 0),
                BorderBrush = GalleryTheme.BorderStrong,
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(0),
            };
            EditorAccessibility.Label(dot, "Flag: " + GalleryTheme.NameOf(flag), null);
            // Clicking a dot flags the whole selection with that value; the None dot clears the
            // flag.
            dot.Click += (_, _) => _model.FlagSelection(value);
            flags.Children.Add(dot);
        }

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(_selectionSummary);
        bar.Children.Add(tagBox);
        bar.Children.Add(flags);
        // One button toggles favourites. When every selected capture is already a favourite it
        // removes them all; otherwise it marks them all, mixed selections included.
        bar.Children.Add(_favouriteButton = Action("Favourite", () => _model.FavouriteSelection(!_model.SelectionAllFavourited)));
        bar.Children.Add(Action("Export", () => _ = ExportSelectedAsync()));
        bar.Children.Add(Action("Collect", () => _ = AddSelectionToCollectionAsync()));
        bar.Children.Add(Action("Delete", DeleteSelected, danger: true));
        bar.Children.Add(Action("Clear", () => _model.ClearSelection()));

        // The optional actions are added only when the bulk object reports it can do them, and
        // this is checked once, when the bar is built.
        if (_bulk.CanApplyBatchEffect)
        {
            bar.Children.Add(Action("Batch effect", () => RunBulkAsync(_bulk.ApplyBatchEffect)));
        }
        if (_bulk.CanCombineIntoTemplate)
        {
            bar.Children.Add(Action("Combine", () => RunBulkAsync(_bulk.CombineIntoTemplate)));
        }
        if (_bulk.CanWatermarkSelection)
        {
            bar.Children.Add(Action("Watermark", () => RunWatermarkBulkAsync()));
        }

        // Starts hidden; UpdateSelectionUi shows it whenever the selection is not empty.
        return new Border
        {
            Background = GalleryTheme.Surface,
            BorderBrush = GalleryTheme.Border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 8),
            IsVisible = false,
            Child = bar,
        };
    }

    /// <summary>Exports the current selection as image files into a folder chosen here.</summary>
    private async Task ExportSelectedAsync()
    {
        // The selection is taken once, before any dialog, and its count is used for every message
        // afterwards.
        var selection = _model.Selection;
        if (selection.Count == 0) return;

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = $"Export {selection.Count} capture{(selection.Count == 1 ? "" : "s")} to",
            AllowMultiple = false,
        });
        // A cancelled picker returns no folder, which ends the export quietly.
        var destination = folders.FirstOrDefault()?.Path.LocalPath;
        if (string.IsNullOrWhiteSpace(destination)) return;

        var records = selection.Select(i => i.Record).ToList();
        // The gate can stop the export, in which case its message, or a default, goes to the
        // status line. When it lets the export go ahead with a message, that message is appended
        // to the final report.
        var gate = await BulkSharePiiGate.CheckAsync(this, _index, records, "export these captures");
        if (!gate.Proceed)
        {
            SetStatus(gate.Message ?? "Nothing was exported.");
            return;
        }

        SetStatus($"Exporting {selection.Count}…");
        // Files are written on the thread pool; only the summary comes back to the status line.
        var report = await Task.Run(() => BulkExport.Run(
            records,
            new BulkExportOptions { DestinationFolder = destination }));
        SetStatus(string.IsNullOrEmpty(gate.Message) ? report.Summary : $"{report.Summary}. {gate.Message}");
    }

    /// <summary>
    /// Adds the selected captures to a named collection, creating it if it does not exist yet.
    /// </summary>
    private async Task AddSelectionToCollectionAsync()
    {
        var selection = _model.Selection;
        if (selection.Count == 0) return;

        // Existing names are offered as suggestions, and the answer goes to CreateCollection
        // whether it is new or not.
        var existing = _index.Collections().Select(c => c.Name).ToList();
        var name = await PromptDialog.AskAsync(this, "Add to collection",
            "Name of the collection. Files are not moved — a collection is just a grouping.",
            existing, "Add");
        if (string.IsNullOrWhiteSpace(name)) return;

        // The returned id is used for every add, and the sidebar is rebuilt so the collection
        // appears with its new count.
        var id = _index.CreateCollection(name);
        foreach (var item in selection)
        {
            _index.AddToCollection(id, item.Id);
        }

        await RebuildFiltersAsync();
        SetStatus($"{selection.Count} added to \"{name}\".");
    }

    /// <summary>Runs a bulk operation off the UI thread and reports its summary when done.</summary>
    private async Task RunBulkAsync(Func<IReadOnlyList<CaptureRecord>, CancellationToken, Task<string>> operation)
    {
        var selection = _model.Selection;
        if (selection.Count == 0) return;

        try
        {
            // No cancellation is offered, so the operation gets CancellationToken.None. Its
            // summary, or the exception's message, goes to the status line.
            var summary = await operation(selection.Select(i => i.Record).ToList(), CancellationToken.None);
            SetStatus(summary);
        }
        catch (Exception ex)
        {
            SetStatus("That did not finish: " + ex.Message);
        }
    }

    /// <summary>
    /// Watermarks the selection with a template picked when more than one exists, then runs through
    /// the shared bulk operation.
    /// </summary>
    private async Task RunWatermarkBulkAsync()
    {
        if (_model.Selection.Count == 0) return;

        // With no templates, nothing happens. With exactly one, it is used without asking. With
        // several, the picker decides, and cancelling it stops the run.
        var templates = EditorLauncher.WatermarkTemplates.All;
        if (templates.Count == 0) return;
        WatermarkTemplate chosen;
        if (templates.Count == 1)
        {
            chosen = templates[0];
        }
        else
        {
            var picked = await WatermarkTemplatePickerWindow.AskAsync(this, templates);
            if (picked is null) return;
            chosen = picked;
        }

        await RunBulkAsync((captures, token) => _bulk.WatermarkSelection(captures, chosen, token));
    }

    /// <summary>
    /// Runs one of the maintenance actions, reporting anything that escapes rather than letting it
    /// disappear with the command's task.
    /// </summary>
    private async void Guarded(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            CrashLog.Write("A gallery maintenance job failed", ex);
            SetStatus("That did not finish: " + ex.Message);
        }
    }

    /// <summary>
    /// Previews what retention would remove, asks in words that name the number, then runs it only
    /// on a yes — and remembers the yes, so the unattended runs can follow.
    /// </summary>
    private async Task RunRetentionAsync(TimeSpan olderThan)
    {
        // The preview runs off the UI thread. When it would remove nothing, its warning text is
        // shown and nothing is asked or deleted.
        var preview = await Task.Run(() => _retention.Preview(olderThan));
        if (!preview.WouldDeleteAnything)
        {
            SetStatus(preview.Warning);
            return;
        }

        // Consent is once per age rule, and it is recorded once the person has agreed.
        if (!_retention.HasConsent(olderThan))
        {
            // The dialog shows the preview's own warning text, and only a yes records consent for
            // this age.
            var allowed = await ConfirmDialog.AskAsync(this, "Delete old captures?", preview.Warning,
                "Delete them", danger: true);
            if (!allowed) return;

            _retention.RecordConsent(preview);
        }

        // With consent recorded now or earlier, the deletion runs off the UI thread. Filters and
        // items are refreshed only when something was actually deleted, and the outcome, or the
        // refusal reason, is held as a summary.
        var result = await Task.Run(() => _retention.Run(olderThan));
        if (result.Ran && result.Deleted > 0)
        {
            await RebuildFiltersAsync();
            _model.Reload();
        }
        ShowSummary(result.Ran
            ? $"{result.Deleted} old capture{(result.Deleted == 1 ? "" : "s")} sent to the Recycle Bin."
            : result.Refusal ?? "Retention did not run.");
    }

    private async Task ReindexAsync()
    {
        // The status line shows progress while the re-index runs off the UI thread. Afterwards the
        // filters are rebuilt and the model reloaded before the report is held as a summary.
        SetStatus("Re-indexing…");
        var report = await Task.Run(() => LibraryMaintenance.Reindex(_index, _captureFolder));
        await RebuildFiltersAsync();
        _model.Reload();
        ShowSummary(report.Summary);
    }

    private async Task RepairOrphansAsync()
    {
        // This first pass is used only for its report; entries are removed by the second call,
        // made with dryRun: false after the person confirms.
        var report = await Task.Run(() => LibraryMaintenance.OrphanRepair(_index, _captureFolder));

        if (report.Aborted)
        {
            SetStatus(report.AbortReason ?? "Orphan repair did not run.");
            return;
        }
        // An empty Missing list means nothing to remove, and the status line says so.
        if (report.Missing.Count == 0)
        {
            SetStatus("Every capture in the library is still on disk.");
            return;
        }

        var confirmed = await ConfirmDialog.AskAsync(
            this,
            "Remove missing captures?",
            $"{report.Missing.Count} capture{(report.Missing.Count == 1 ? " is" : "s are")} in the library "
            + "but no longer on disk. Removing them clears their entries, including their tags. "
            + "The files themselves are already gone.",
            "Remove them", danger: true);
        if (!confirmed) return;

        // The second pass removes the entries, the model reloads, and its Removed count is held as
        // a summary.
        var done = await Task.Run(() => LibraryMaintenance.OrphanRepair(_index, _captureFolder, dryRun: false));
        _model.Reload();
        ShowSummary($"{done.Removed} removed from the library.");
    }

    /// <summary>
    /// Writes the tag and collection metadata to a file the person picks, away from the library
    /// database itself.
    /// </summary>
    private async Task ExportTagsAsync()
    {
        // A cancelled save dialog yields no path and ends the export.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export tags and collections",
            SuggestedFileName = "capture-library.json",
            DefaultExtension = "json",
        });
        var path = file?.Path.LocalPath;
        if (string.IsNullOrWhiteSpace(path)) return;

        var report = await Task.Run(() => LibraryPortability.Export(_index, _captureFolder, path));
        // On success the counts and just the file name are reported; otherwise the report's error
        // text.
        SetStatus(report.Succeeded
            ? $"{report.Tags} tags and {report.Collections} collections across {report.Captures} captures written to {System.IO.Path.GetFileName(path)}."
            : report.Error);
    }

    /// <summary>
    /// Applies a file written by <see cref="ExportTagsAsync"/> against the library's current
    /// captures.
    /// </summary>
    private async Task ImportTagsAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Restore tags and collections",
            AllowMultiple = false,
        });
        var path = picked.FirstOrDefault()?.Path.LocalPath;
        if (string.IsNullOrWhiteSpace(path)) return;

        // The file is applied on the thread pool. A failure shows its error and leaves the library
        // view as it was.
        var report = await Task.Run(() => LibraryPortability.Import(_index, _captureFolder, path));
        if (!report.Succeeded)
        {
            SetStatus(report.Error);
            return;
        }

        await RebuildFiltersAsync();
        _model.Reload();
        // Entries for files the library does not have are reported separately. One such entry
        // reads "1 entry was…", three read "3 entries were…".
        ShowSummary($"Restored onto {report.Captures} captures and {report.Collections} collections."
                  + (report.Missing.Count == 0
                      ? ""
                      : $" {report.Missing.Count} entr{(report.Missing.Count == 1 ? "y was" : "ies were")} for files this library does not have."));
    }

    /// <summary>
    /// Everything you can do to a capture, from a right-click on its tile or row.
    /// </summary>
    private void AttachTileMenu(Control tile, GalleryItem item)
    {
        var menu = new ContextMenu();
        // The menu's items are rebuilt on every opening, so labels such as the favourite text and
        // the Compare entry's visibility match the state at that moment.
        menu.Opening += (_, _) =>
        {
            // Right-clicking an unselected tile selects it first, as a file manager does — then
            // acts on the selection.
            if (!item.IsSelected) _model.SelectOnly(item);
            // Read when the menu opens; clicking applies the opposite to the whole selection, not
            // only this tile.
            var favourited = item.Record.Favourite;

            var favouriteLabel = favourited ? "Remove from favourites" : "Add to favourites";
            var favouriteItem = new MenuItem { Header = favouriteLabel };
            EditorAccessibility.Label(favouriteItem, favouriteLabel, null);
            favouriteItem.Click += (_, _) => _model.FavouriteSelection(!favourited);

            var openItem = new MenuItem { Header = "Open" };
            EditorAccessibility.Label(openItem, "Open", null);
            openItem.Click += (_, _) => OpenItem(item);

            var openNewItem = new MenuItem { Header = "Open in a new window" };
            EditorAccessibility.Label(openNewItem, "Open in a new window", null);
            openNewItem.Click += (_, _) => OpenItem(item, newWindow: true);
            // Hidden when the shell supplied no new-window opener, although OpenItem would fall
            // back to OpenCapture.
            openNewItem.IsVisible = OpenCaptureInNewWindow is not null;

            // Offered only for exactly two captures: the diff sets one beside the other.
            var compareItem = new MenuItem { Header = "Compare the two", IsVisible = _model.Selection.Count == 2 };
            EditorAccessibility.Label(compareItem, "Compare the two", "Shows what changed from the older capture to the newer one.");
            compareItem.Click += (_, _) => _ = CompareSelectedAsync();

            var duplicateItem = new MenuItem { Header = DuplicateHeader };
            EditorAccessibility.Label(duplicateItem, DuplicateHeader, null);
            duplicateItem.Click += (_, _) => DuplicateSelected();

            var deleteItem = new MenuItem { Header = "Delete (to the Recycle Bin)" };
            EditorAccessibility.Label(deleteItem, "Delete (to the Recycle Bin)", null);
            deleteItem.Click += (_, _) => DeleteSelected();

            menu.ItemsSource = new System.Collections.Generic.List<Control>
            {
                openItem, openNewItem, compareItem, duplicateItem, favouriteItem, BuildTagSubmenu(),
                new Separator(),
                deleteItem,
            };
        };
        tile.ContextMenu = menu;
    }

    /// <summary>Opens the two selected captures in the diff window, the older one as "before".</summary>
    private async Task CompareSelectedAsync()
    {
        // Sorted by creation time, so the older capture is always "before". For example, captures
        // from 9:00 and 9:05 give pair[0] as the 9:00 file.
        var pair = _model.Selection.OrderBy(i => i.Record.CreatedUtc).Select(i => i.Record.Path).ToArray();
        // Both files are decoded and compared on the thread pool, and the bitmaps are disposed
        // when the lambda returns. If either fails to decode, the result is null and no window
        // opens.
        var diff = await Task.Run(() =>
        {
            using var before = SKBitmap.Decode(pair[0]);
            using var after = SKBitmap.Decode(pair[1]);
            return before is null || after is null ? null : RegionDiff.Compare(before, after);
        });
        if (diff is null) SetStatus("Only two pictures can be compared.");
        else new DiffWindow(new RepeatComparison(pair[0], pair[1], diff)).Show(this);
    }

    /// <summary>
    /// A submenu for putting tags on — and taking them off — the selected captures without leaving
    /// the grid, and for making a tag that is not anywhere in the library yet.
    /// </summary>
    private MenuItem BuildTagSubmenu()
    {
        var menu = new MenuItem { Header = "Tag" };
        EditorAccessibility.Label(menu, "Tag", "Add or remove tags on the selected captures.");

        // The library's own tags are what the sidebar already filters by, so anything you create
        // here is reachable from there on the next pass.
        var tags = _index.Tags().Take(15).Select(t => t.Name).ToList();
        // Which of those the whole selection already carries.
        var onSelection = _model.TagsOnWholeSelection();

        var items = new List<Control>();
        foreach (var tag in tags)
        {
            var tag2 = tag;
            // A tag counts as applied only when every selected capture carries it, compared
            // ignoring case.
            var applied = onSelection.Contains(tag, StringComparer.OrdinalIgnoreCase);
            var item = new MenuItem
            {
                Header = tag2,
                Icon = applied ? new TextBlock { Text = "✓", Foreground = GalleryTheme.Accent } : null,
            };
            EditorAccessibility.Label(item, applied ? tag2 + ", applied" : tag2, null);
            // Clicking an applied tag removes it from the whole selection; clicking any other adds
            // it. The sidebar is then rebuilt for the new counts.
            item.Click += (_, _) =>
            {
                // A ticked tag is taken off; any other is put on.
                if (applied) _model.UntagSelection(tag2);
                else _model.TagSelection(tag2);
                RebuildFiltersAsync();
            };
            items.Add(item);
        }

        // The separator is added only when there are tag entries above it.
        if (items.Count > 0) items.Add(new Separator());

        var newItem = new MenuItem { Header = "New tag…" };
        EditorAccessibility.Label(newItem, "New tag", "Type a new tag and apply it to the selected captures.");
        newItem.Click += (_, _) => _ = AddTagToSelectionAsync();
        items.Add(newItem);

        var manageItem = new MenuItem { Header = "Manage tags…" };
        EditorAccessibility.Label(manageItem, "Manage tags", "Rename or delete tags across the whole library.");
        manageItem.Click += (_, _) => _ = ManageTagsAsync();
        items.Add(manageItem);

        menu.ItemsSource = items;
        return menu;
    }

    /// <remarks>
    /// For a single selected capture, a few tags suggested from the app and window it came from are
    /// offered first. The rest of the library's tags follow, and the box accepts anything typed.
    /// </remarks>
    private async Task AddTagToSelectionAsync()
    {
        var selected = _model.Selection;
        // The selection is taken before the work moves to the thread pool. With several captures
        // selected, the first 8 library tags are offered. With one, up to 6 suggestions from its
        // app and window come first, followed by other tags not already listed, 8 in all; for
        // example, 3 suggestions leave room for 5 more.
        var suggestions = await Task.Run(() =>
        {
            var names = _index.Tags().Select(t => t.Name).ToList();
            if (selected.Count != 1) return names.Take(8).ToList();

            var record = selected[0].Record;
            var fromSource = TagSuggestions.For(record.AppName, record.WindowTitle, record.Tags, names, limit: 6);
            var rest = names.Where(name => !fromSource.Contains(name, StringComparer.OrdinalIgnoreCase));
            return fromSource.Concat(rest).Take(8).ToList();
        });

        var tag = await PromptDialog.AskAsync(this, "New tag",
            selected.Count == 1
                ? "Tags this capture. The first few are suggested from the app and window it came from. Pick one, or type your own."
                : $"Tags all {selected.Count} selected captures.",
            suggestions, "Add");
        // A blank or cancelled answer adds nothing. Otherwise the tag is trimmed, applied to the
        // selection taken earlier, and reported with that selection's count.
        if (string.IsNullOrWhiteSpace(tag)) return;

        _model.TagSelection(tag.Trim());
        await RebuildFiltersAsync();
        SetStatus($"Tagged {selected.Count} capture(s) as \"{tag.Trim()}\".");
    }

    /// <summary>
    /// Opens the rules editor and reloads the sidebar once it closes, since a change to the tag
    /// pool adds new entries to the Tags list and the counts next to it.
    /// </summary>
    private async Task AutoTagRulesAsync()
    {
        // Without library settings, the dialog is not opened and a status message explains why.
        var settings = AutoTagSettingsForLibrary;
        if (settings is null)
        {
            SetStatus("Automatic tagging needs the library, which isn't available here.");
            return;
        }

        // The sidebar and items are refreshed only when the dialog reports a change.
        var changed = await AutoTagRulesDialog.ShowAsync(this, _index, settings);
        if (!changed) return;

        await RebuildFiltersAsync();
        _model.Reload();
    }

    /// <summary>
    /// The library-wide automatic-tagging settings for the rules editor; without them the editor
    /// does not open.
    /// </summary>
    public AutoTagSettings? AutoTagSettingsForLibrary { get; init; }

    /// <summary>Renames or deletes tags across the whole library.</summary>
    private async Task ManageTagsAsync()
    {
        // Nothing is refreshed when the dialog reports no change.
        var changed = await TagManagerDialog.ShowAsync(this, _index);
        if (!changed) return;

        await RebuildFiltersAsync();
        // A rename or delete may change what the current search matches, so run it again.
        _model.SetSearch(_search.Text);
    }

    /// <summary>
    /// Duplicates the selected captures and reports how many were copied.
    /// </summary>
    private void DuplicateSelected()
    {
        if (_model.Selection.Count == 0)
        {
            SetStatus("Select a capture first, then duplicate it.");
            return;
        }

        // Each result carries its own outcome. Only the first failure's message is shown, or "the
        // file was in use." when it has none; for example, 3 copied and 1 failed reads "3
        // duplicated. 1 could not be copied — …".
        var results = _model.DuplicateSelection();
        var copied = results.Count(o => o.Result.Copied);
        var failed = results.Count - copied;
        SetStatus(failed == 0
            ? $"{copied} capture{(copied == 1 ? "" : "s")} duplicated."
            : $"{copied} duplicated. {failed} could not be copied — {results.First(o => !o.Result.Copied).Result.Message ?? "the file was in use."}");
    }

    /// <summary>
    /// Lets synchronous handlers, such as menu clicks and the Delete key, start the
    /// confirm-then-delete flow.
    /// </summary>
    private void DeleteSelected()
        => _ = DeleteSelectedAsync();

    private async Task DeleteSelectedAsync()
    {
        // The count is taken before the dialog and used in every message, so the wording matches
        // what was asked.
        int count = _model.Selection.Count;
        if (count == 0) return;

        var confirmed = await ConfirmDialog.AskAsync(
            this,
            count == 1 ? "Delete this capture?" : $"Delete {count} captures?",
            count == 1
                ? "It goes to the Recycle Bin, so it can be recovered until you empty it."
                : $"All {count} go to the Recycle Bin, so they can be recovered until you empty it.",
            "Delete", danger: true);
        if (!confirmed) return;

        // Removed items report success one by one; the first failure's message explains the rest.
        // For example, 5 asked with 1 failed reads "4 sent to the Recycle Bin. 1 could not be
        // deleted — …".
        var results = _model.DeleteSelection();
        var failed = results.Count(o => !o.Result.Removed);
        SetStatus(failed == 0
            ? $"{count} capture{(count == 1 ? "" : "s")} sent to the Recycle Bin."
            : $"{count - failed} sent to the Recycle Bin. {failed} could not be deleted — {results.First(o => !o.Result.Removed).Result.Message ?? "the file was in use."}");
    }

    /// <summary>Shows a message in the gallery's status line.</summary>
    public void ShowStatus(string message) => SetStatus(message);

    private void OpenItem(GalleryItem item, bool newWindow = false)
    {
        // The opened item becomes the only selection before anything else. A new-window request
        // falls back to OpenCapture when the shell gave no separate opener. With no opener at all,
        // nothing opens, and a file gone from disk is reported instead of opened.
        _model.SelectOnly(item);
        var open = newWindow ? (OpenCaptureInNewWindow ?? OpenCapture) : OpenCapture;
        if (open is null) return;
        if (!File.Exists(item.Path))
        {
            SetStatus($"{item.Caption} is no longer on disk");
            return;
        }
        open(item.Path);
    }

    private void OnItemPressed(GalleryItem item, PointerPressedEventArgs e)
    {
        var modifiers = e.KeyModifiers;
        // Shift takes precedence over Control when both are held, and the event is marked handled
        // so the ListBox's own selection does not fight the model's. A right press on a selected
        // capture keeps the selection for the context menu to act on.
        if (modifiers.HasFlag(KeyModifiers.Shift)) _model.SelectRangeTo(item);
        else if (modifiers.HasFlag(KeyModifiers.Control)) _model.Toggle(item);
        else if (!item.IsSelected || !e.GetCurrentPoint(null).Properties.IsRightButtonPressed) _model.SelectOnly(item);
        // Handled in every case, the right-click-on-selected branch included.
        e.Handled = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Never while typing in a box: the keys there belong to the text.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox) return;

        // Ctrl+A selects every item through the model rather than the ListBox.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.A)
        {
            _model.SelectAll();
            e.Handled = true;
            return;
        }

        // Escape clears the selection rather than closing the gallery.
        if (e.Key == Key.Escape)
        {
            _model.ClearSelection();
            e.Handled = true;
            return;
        }

        // Enter opens only when exactly one capture is selected; with more, it does nothing.
        if (e.Key == Key.Enter && _model.Selection.Count == 1)
        {
            OpenItem(_model.Selection[0]);
            e.Handled = true;
            return;
        }

        // Delete goes through the same confirmation as the button and menu.
        if (e.Key == Key.Delete)
        {
            DeleteSelected();
            e.Handled = true;
            return;
        }

        // Number keys flag the selection: 0 clears the flag, 1 to 6 pick a colour.
        if (e.Key is >= Key.D0 and <= Key.D6 && _model.Selection.Count > 0)
        {
            // The key's offset from D0 becomes the flag's numeric value, so D3 gives
            // (ColourFlag)3.
            _model.FlagSelection((ColourFlag)(e.Key - Key.D0));
            e.Handled = true;
        }
    }

    private void SetView(GalleryView view)
    {
        // Thumbnails are abandoned and the model switched before the views swap visibility, so at
        // most one view is visible at a time.
        _thumbnails.Abandon();
        _model.SetView(view);
        _grid.IsVisible = view == GalleryView.Grid;
        _list.IsVisible = view == GalleryView.List;
    }

    private void UpdateStatus()
    {
        // Loaded is what has been fetched so far; total is everything that matches.
        var loaded = _model.Items.Count;
        var total = _model.TotalMatching;
        // The count is the total matching, not how many rows have been fetched so far.
        var text = total == 0
            ? "Nothing matches."
            : loaded < total
                ? $"{total:N0} captures — {loaded:N0} loaded, more as you scroll"
                : $"{total:N0} capture{(total == 1 ? "" : "s")}";
        // A maintenance summary stays until another message or a new search or filter.
        if (_summary is { } held && held.Query != _model.Query) _summary = null;
        // A held summary wins over the count until the query differs from the one it was shown
        // under.
        _status.Text = _summary?.Text ?? text;

        _emptyState.IsVisible = total == 0;
        if (total == 0)
        {
            // Only the unfiltered view with an empty search gets the first-run wording; any filter
            // or search text gets the "Nothing matches" advice instead.
            if (_activeFilterKey == "everything" && string.IsNullOrWhiteSpace(_search.Text))
            {
                _emptyHeading.Text = "No captures yet";
                _emptySubtext.Text = "Press Ctrl+Shift+R to capture a region of the screen — it lands here as soon as you do.";
            }
            else
            {
                _emptyHeading.Text = "Nothing matches";
                _emptySubtext.Text = "Try a different search, or clear the active filter.";
            }
        }
    }

    private Control BuildEmptyState()
    {
        _emptyHeading = new TextBlock
        {
            FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = GalleryTheme.Text,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        _emptySubtext = new TextBlock
        {
            FontSize = 13, Foreground = GalleryTheme.TextMuted,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
        };

        var glyph = new TextBlock
        {
            Text = "▦", FontSize = 40, Foreground = GalleryTheme.TextFaint,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // Not hit-test visible, so while it sits over the hidden grid or list in the shared cell,
        // clicks are never caught by the text.
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            IsHitTestVisible = false,
            IsVisible = false,
            Children = { glyph, _emptyHeading, _emptySubtext },
        };
    }

    private void SetStatus(string message)
    {
        // Any direct message ends a held summary, so a later count refresh may replace this text.
        _summary = null;
        _status.Text = message;
    }

    private void ShowSummary(string message)
    {
        // The order matters: SetStatus clears _summary, so the summary is recorded only after it,
        // together with the query in force now.
        SetStatus(message);
        _summary = (message, _model.Query);
    }

    private void UpdateSelectionUi()
    {
        int count = _model.Selection.Count;
        // The bar shows only while something is selected; the text reads "1 selected" or, for
        // example, "3 selected".
        _actions.IsVisible = count > 0;
        _selectionSummary.Text = count == 1 ? "1 selected" : $"{count} selected";
        if (count > 0)
        {
            // Refreshes the tag box's suggestions from the library.
            _ = RefreshTagSuggestionsAsync();
        }

        // The same test as the Favourite click: "Unfavourite" only when every selected capture is
        // already a favourite.
        var favouriteText = _model.SelectionAllFavourited ? "Unfavourite" : "Favourite";
        ((TextBlock)_favouriteButton.Content!).Text = favouriteText;
        EditorAccessibility.Label(_favouriteButton, favouriteText, null);
    }

    private async Task RefreshTagSuggestionsAsync()
    {
        // Tag names are read on the thread pool and handed to the tag box as its suggestions.
        var tags = await Task.Run(() => _index.Tags().Select(t => t.Name).ToList());
        _tagBox.ItemsSource = tags;
    }

    private static TextBlock Heading(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        Foreground = GalleryTheme.SidebarTextFaint,
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
        LetterSpacing = 0.6,
        Margin = new Thickness(8, 24, 0, 8),
    };

    /// <summary>
    /// A sidebar filter row: a glyph and the filter's name with its count alongside, laid out
    /// as a table entry rather than one run of text with the number stapled on.
    /// </summary>
    /// <param name="exclusive">
    /// Whether this row stands for the one filter currently applied, and so should claim that
    /// highlight when it is chosen. Tag rows are not exclusive — several can be on at once, so
    /// taking the highlight for themselves would strip it off the ones already applied.
    /// </param>
    /// <param name="active">Whether this row is the filter currently applied, drawn held.</param>
    private Button FilterButton(string text, string key, string glyph, int count, Action onClick, IBrush? glyphBrush = null, bool exclusive = true, bool active = false)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        // The row's glyph, tinted only when a brush is given.
        var glyphBlock = new TextBlock
        {
            Text = glyph,
            FontSize = 12,
            Width = 18,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Without a brush, the glyph inherits the button's foreground and so follows its highlight
        // colour.
        if (glyphBrush is not null) glyphBlock.Foreground = glyphBrush;
        Grid.SetColumn(glyphBlock, 0);

        var nameLabel = new TextBlock
        {
            Text = text,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(nameLabel, 1);

        var countLabel = new TextBlock
        {
            Text = count.ToString("N0"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = GalleryTheme.SidebarTextFaint,
            IsVisible = count > 0,
        };
        Grid.SetColumn(countLabel, 2);

        row.Children.Add(glyphBlock);
        row.Children.Add(nameLabel);
        row.Children.Add(countLabel);

        var button = new Button
        {
            Content = row,
            Tag = key,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            Foreground = GalleryTheme.SidebarText,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6),
        };

        // A held wash behind the current pick.
        HighlightFilterButton(button, active || key == _activeFilterKey);
        EditorAccessibility.Label(button, text, null);

        // Hover colours apply only to rows that are not highlighted, tag rows active through the
        // search text included, so the held wash is never painted over.
        button.PointerEntered += (_, _) => { if (!IsRowHighlighted((string?)button.Tag)) button.Background = GalleryTheme.SidebarHover; };
        button.PointerExited += (_, _) => { if (!IsRowHighlighted((string?)button.Tag)) button.Background = Brushes.Transparent; };
        // An exclusive row takes the highlight before its action runs; a non-exclusive one leaves
        // the current highlight alone.
        button.Click += (_, _) => { if (exclusive) SetActiveFilter(key); onClick(); };

        _filterButtons.Add(button);
        return button;
    }

    private static void HighlightFilterButton(Button button, bool active)
    {
        button.Background = active ? GalleryTheme.SidebarActive : Brushes.Transparent;
        button.Foreground = active ? GalleryTheme.SidebarTextActive : GalleryTheme.SidebarText;
    }

    private static Button Action(string text, Action onClick, bool danger = false)
    {
        // Danger buttons get the danger fill with text meant for an accent background; all others
        // use the raised surface.
        Button button = new()
        {
            Content = new TextBlock { Text = text, FontSize = 12 },
            Background = danger ? GalleryTheme.Danger : GalleryTheme.SurfaceRaised,
            Foreground = danger ? Tokens.TextOnAccentBrush : GalleryTheme.Text,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6),
        };
        EditorAccessibility.Label(button, text, null);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>One segment of the view toggle: a holder for its icon, then its label.</summary>
    private static Button SegmentButton(UiIcon icon, string text)
    {
        // The first child is an empty 16 by 16 holder; HighlightSegment puts the icon into it, so
        // a segment shows no glyph until that runs.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new Border { Width = 16, Height = 16 },
                new TextBlock { Text = text, FontSize = 12 },
            },
        };

        var button = new Button
        {
            Content = EditorAccessibility.Decorative(row),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 6),
        };
        EditorAccessibility.Label(button, text, "Show the library as a " + text.ToLowerInvariant());
        return button;
    }

    /// <summary>Rebuilds a segment's stroke glyph in the active or muted colour.</summary>
    private static void HighlightSegment(Button button, UiIcon icon, bool active)
    {
        // The glyph is rebuilt in the new colour on every call, since a drawn icon does not follow
        // the button's foreground.
        var brush = active ? GalleryTheme.Text : GalleryTheme.TextMuted;
        button.Background = active ? GalleryTheme.SurfaceRaised : Brushes.Transparent;
        button.Foreground = brush;
        // The pattern match skips the glyph when the first child is not the holder Border, rather
        // than throwing.
        if (((StackPanel)button.Content!).Children[0] is Border holder)
        {
            holder.Child = ToolIcons.For(icon, 16, brush);
        }
    }

    /// <summary>Everything the sidebar needs to count, produced on a background thread in one pass.</summary>
    private sealed record FilterCounts
    {
        /// <summary>
        /// All counts are required, so GatherFilterCounts must fill every one before the sidebar
        /// uses them.
        /// </summary>
        public required int Everything { get; init; }
        public required int Favourites { get; init; }
        public required int Annotated { get; init; }
        public required int Today { get; init; }
        public required int Last7 { get; init; }
        public required int Last30 { get; init; }
        /// <summary>
        /// At most 12 applications, each with its own matching count.
        /// </summary>
        public required List<(string Name, int Count)> Applications { get; init; }
        /// <summary>
        /// At most 15 tags, each carrying the count the index reports with it.
        /// </summary>
        public required List<(string Name, int Count)> Tags { get; init; }
        /// <summary>
        /// One entry per distinct flag value other than None.
        /// </summary>
        public required List<(ColourFlag Flag, int Count)> Flags { get; init; }
        /// <summary>
        /// Every collection with its id, used in the row key and the query, plus its name and
        /// count.
        /// </summary>
        public required List<(long Id, string Name, int Count)> Collections { get; init; }
    }
}
