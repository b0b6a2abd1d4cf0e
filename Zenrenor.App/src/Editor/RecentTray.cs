using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zenrenor.App.Services;
using Zenrenor.App.Editor;
using Zenrenor.Capture;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Library;
using SkiaSharp;
using static Zenrenor.App.Design.Tokens;

namespace Zenrenor.App.Editor;

/// <summary>
/// The filmstrip of recent captures, docked along the foot of the editor,
/// with a toolbar of its own: an empty strip still has a "Preview size"
/// control, because the commands exist whether or not there is anything
/// to show (and hiding them from a screen reader until the first capture
/// arrives is a trap).
/// </summary>
public sealed class RecentTray : UserControl
{
    /// <summary>
    /// Raised when the user picks a different preview size, so the
    /// window can remember it for every editor it opens afterwards.
    /// Also raised by nothing else; <see cref="SetSize(FilmstripSize, bool)"/>
    /// with <c>announce: false</c> applies a size the settings already
    /// hold without echoing it back.
    /// </summary>
    public event EventHandler<FilmstripSize>? PreviewSizeChanged;
    private FilmstripSize _size;
    private ComboBox _sizeButton;
    private readonly StackPanel _strip;
    private readonly TextBlock _empty;
    private readonly Border _surface;
    private string? _current;
    private string? _selectionAnchor;
    private int _generation;
    private readonly Action<IReadOnlyList<string>>? _sendSelectedToGuide;
    private readonly Action? _openGallery;
    private readonly Action<FilmstripEntry>? _open;
    internal const string GalleryTileName = "RecentTrayOpenGallery";
    private bool _dragHover;
    /// <summary>
    /// Decodes a thumbnail to roughly twice the tile width, so it is
    /// crisp at high DPI and still sampled down. Defaults to a plain
    /// Avalonia <see cref="Bitmap.DecodeToWidth(System.IO.Stream,int,BitmapInterpolationMode)"/>.
    /// Static, because every tray shares the one decoder.
    /// </summary>
    internal static Func<Stream, int, Bitmap> Decode { get; set; } =
        (stream, width) => Bitmap.DecodeToWidth(stream, width, BitmapInterpolationMode.HighQuality);
    /// <summary>
    /// How wide each tile is, in device-independent pixels.
    /// Tracks <see cref="Size"/>.
    /// </summary>
    private double TileWidth => MetricsFor(_size).Tile;
    /// <summary>The tall edge of a thumbnail's box, in device-independent pixels.</summary>
    private double ThumbHeight => MetricsFor(_size).Thumb;

    /// <summary>
    /// Chosen from the size button in the strip's own title-bar, which is what
    /// makes this a real preview-size control rather than a theming switch:
    /// the palettes carry no size, so a "bigger previews" request has nowhere
    /// else to go.
    /// </summary>
    public FilmstripSize Size => _size;

    public void SetSize(FilmstripSize size, bool announce = true)
    {
        // An unchanged size returns early, which also stops the loop where UpdateSizeButton sets
        // SelectedItem, SelectionChanged fires and SetSize runs again.
        if (_size == size) return;
        _size = size;
        // The extra 32 is the title-bar's fixed height, so the thumbnail surface keeps its full
        // metric height below it.
        _surface.Height = MetricsFor(size).Surface + 32;
        UpdateSizeButton();
        // Rebuilding from the current entries is what resizes the tiles: TileWidth and ThumbHeight
        // are read only when a tile is built, so existing tiles would keep the old size. The
        // rebuild also bumps the generation, so thumbnails still decoding at the old width are
        // dropped.
        SetEntries(_tiles.Select(t => t.Entry).ToList());
        if (announce)
            PreviewSizeChanged?.Invoke(this, size);
    }

    private void BuildSizeButton()
    {
        _sizeButton.ItemsSource = new[] { FilmstripSize.Small, FilmstripSize.Medium, FilmstripSize.Large };
        _sizeButton.ItemTemplate = new FuncDataTemplate<FilmstripSize>(
            (size, _) => new TextBlock { Text = Describe(size), FontSize = 12 },
            supportsRecycling: false);
        UpdateSizeButton();
        // Setting SelectedItem from UpdateSizeButton raises this handler too; it reaches SetSize
        // with the size already held and returns at the equality check, so a programmatic update
        // never announces.
        _sizeButton.SelectionChanged += (_, _) =>
        {
            if (_sizeButton.SelectedItem is FilmstripSize chosen)
                SetSize(chosen, true);
        };
    }

    private void UpdateSizeButton()
    {
        _sizeButton.SelectedItem = _size;
        EditorAccessibility.Label(_sizeButton, "Preview size, currently " + Describe(_size),
            "Choose how big the recent captures along the bottom are drawn.");
    }

    private static string Describe(FilmstripSize size) => size switch
    {
        FilmstripSize.Medium => "Medium",
        FilmstripSize.Large => "Large",
        _ => "Small"
    };

    private readonly List<(FilmstripEntry Entry, Border Tile, Image Picture, TextBlock Missing)> _tiles = [];
    private EditorAccessibility.Palette _palette = EditorAccessibility.Palette.Standard;
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);

    public RecentTray(
        IReadOnlyList<FilmstripEntry> entries,
        Action<FilmstripEntry>? open = null,
        Action<IReadOnlyList<string>>? sendSelectedToGuide = null,
        Action? openGallery = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        _sendSelectedToGuide = sendSelectedToGuide;
        _openGallery = openGallery;

        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        _strip = strip;

        var empty = new TextBlock
        {
            Text = "Captures you take will appear here",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0),
            IsVisible = entries.Count == 0,
            IsHitTestVisible = false
        };
        _empty = empty;

        _open = open;
        // BuildTile runs before _surface is assigned; it reads only the size and palette fields,
        // so tiles can be built this early.
        foreach (var entry in entries)
            strip.Children.Add(BuildTile(entry, open));

        EditorAccessibility.AsToolbarGroup(strip, "Recent captures");
        _sizeButton = new ComboBox
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            MinWidth = 104
        };

        var gallery = new Button
        {
            Name = GalleryTileName,
            Content = "All captures →",
            FontSize = 12,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        EditorAccessibility.Label(gallery, "All captures", "Open the gallery and see every capture you have taken");
        gallery.Click += (_, _) => _openGallery?.Invoke();
        // Also on every tile's menu; here it stays within reach while the strip is still empty.
        var openFile = new Button { Content = "Open a file…", FontSize = 12, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        EditorAccessibility.Label(openFile, "Open a file", "Add a picture to the strip, or open a saved project (.snapx) with its objects editable");
        openFile.Click += async (_, _) => await ImportFromPickerAsync();

        // One title-bar: the strip's own heading, with the gallery link and
        // the size button docked to its right.
        var heading = new TextBlock
        {
            Text = "Recent captures",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        var titleBar = new DockPanel { Height = 32 };
        DockPanel.SetDock(gallery, Dock.Right);
        DockPanel.SetDock(_sizeButton, Dock.Right);
        DockPanel.SetDock(openFile, Dock.Right);

        // The gallery link is added only when there is a gallery to open; the size button is
        // always present, even on an empty strip.
        if (_openGallery is not null)
            titleBar.Children.Add(gallery);
        // Docked children take their places in the order added, so the gallery sits at the far
        // right, the size button left of it, "Open a file…" left of that, and the heading fills
        // what remains.
        titleBar.Children.Add(_sizeButton);
        titleBar.Children.Add(openFile);
        titleBar.Children.Add(heading);

        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(titleBar, Dock.Top);
        dock.Children.Add(titleBar);

        dock.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Panel { Children = { strip, empty } }
        });

        _surface = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Height = MetricsFor(_size).Surface + 32,
            Padding = new Thickness(8, 8),
            Child = dock
        };
        DragDrop.SetAllowDrop(_surface, true);
        _surface.AddHandler(DragDrop.DragEnterEvent, OnSurfaceDragEnter);
        _surface.AddHandler(DragDrop.DragOverEvent, OnSurfaceDragOver);
        _surface.AddHandler(DragDrop.DragLeaveEvent, OnSurfaceDragLeave);
        _surface.AddHandler(DragDrop.DropEvent, OnSurfaceDrop);
        Content = _surface;
        BuildSizeButton();

        // The constructor's tiles are loaded only after the surface and palette fields exist,
        // because LoadAsync and Refresh read them.
        var generation = _generation;
        foreach (var (entry, _, picture, missing) in _tiles)
            _ = LoadAsync(entry, picture, missing, generation);
    }

    public void SetEntries(IReadOnlyList<FilmstripEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var current = _current;
        // The selection, the anchor and the current path are all matched case-insensitively,
        // matching the comparer of the selected set.
        var paths = new HashSet<string>(entries.Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
        // Selected paths that are not in the new list are dropped, so the selection never names a
        // tile that is gone; the current path is kept even when it is missing and simply matches
        // no tile.
        _selected.IntersectWith(paths);
        if (_selectionAnchor is not null && !paths.Contains(_selectionAnchor))
            _selectionAnchor = null;
        // Bumping the generation before the rebuild makes every thumbnail decode still in flight
        // for the old tiles discard its bitmap instead of writing into a tile that is no longer
        // shown.
        var generation = ++_generation;
        // BuildTile appends to _tiles itself, so the list has to be emptied first or the old
        // entries would sit in front of the new ones.
        _tiles.Clear();
        _strip.Children.Clear();
        foreach (var entry in entries)
            _strip.Children.Add(BuildTile(entry, _open));
        _empty.IsVisible = entries.Count == 0;
        SetCurrent(current);
        foreach (var (entry, _, picture, missing) in _tiles)
            _ = LoadAsync(entry, picture, missing, generation);
    }

    public int Count => _tiles.Count;

    public string? CurrentPathForTest => _current;

    /// <summary>
    /// The entry <paramref name="direction"/> steps away from the current one,
    /// wrapping at either end; the first entry when nothing is current.
    /// </summary>
    public FilmstripEntry? Neighbour(int direction)
    {
        if (_tiles.Count == 0) return null;
        var index = _current is null
            ? -1
            : _tiles.FindIndex(t => string.Equals(t.Entry.Path, _current, StringComparison.OrdinalIgnoreCase));
        // A current path that is no longer among the tiles is treated like no current entry, and
        // the first tile is returned.
        if (index < 0) return _tiles[0].Entry;
        // Adding the count before the second modulo keeps a negative step in range: with 5 tiles,
        // index 0 and direction -1 give ((-1 % 5) + 5) % 5 = 4, the last tile.
        var next = ((index + direction) % _tiles.Count + _tiles.Count) % _tiles.Count;
        return _tiles[next].Entry;
    }

    public IReadOnlyList<string> SelectedPathsForTest =>
        _tiles.Select(t => t.Entry.Path).Where(_selected.Contains).ToList();

    public IReadOnlyList<FilmstripEntry> EntriesForTest => _tiles.Select(t => t.Entry).ToList();

    /// <summary>
    /// Whether every tile's thumbnail has been decided: either decoded
    /// into a picture, or marked missing. <see cref="LoadAsync"/> leaves
    /// a tile at neither state only while its thumbnail is still on the
    /// thread pool, so a test that asserts on tile contents has to wait
    /// for this rather than count tiles and hope.
    /// </summary>
    public bool Settled => _tiles.All(t => t.Picture.Source is not null || t.Missing.IsVisible);

    public void SetCurrent(string? path)
    {
        _current = path;
        Refresh();
    }

    /// <summary>
    /// Restyles the tray and every tile from the shared palette. A tray is
    /// built for a theme and then lives inside an editor that may change
    /// theme underneath it, so this has to re-reach a decoration the
    /// editor's own walk cannot: it does not know a filmstrip exists.
    /// </summary>
    public void ApplyPalette(EditorAccessibility.Palette palette)
    {
        ArgumentNullException.ThrowIfNull(palette);
        _palette = palette;
        _surface.Background = palette.Chrome;
        _surface.BorderBrush = palette.Border;
        _empty.Foreground = palette.MutedText;
        Refresh();
    }
    /// <summary>
    /// Builds one tile. It shows its thumbnail area and the caption, and
    /// carries its full caption as its accessible name, so truncation is
    /// never information a screen-reader user does not get.
    /// </summary>
    /// <param name="open">
    /// Invoked with the entry when the tile is clicked; a tile built without
    /// one does nothing on a click.
    /// </param>
    private Control BuildTile(FilmstripEntry entry, Action<FilmstripEntry>? open)
    {
        var picture = new Image { Stretch = Stretch.Uniform, Width = TileWidth - 6, Height = ThumbHeight - 6 };
        var missing = new TextBlock
        {
            Text = "File moved",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };
        var thumb = new Border
        {
            Width = TileWidth,
            Height = ThumbHeight + 24,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(2),
            ClipToBounds = true,
            Child = new StackPanel
            {
                Children =
                {
                    new Panel { Height = ThumbHeight - 4, Children = { picture, missing } },
                    new TextBlock
                    {
                        Text = entry.Caption,
                        FontSize = 12,
                        Foreground = _palette.Text,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(8, 0)
                    }
                }
            }
        };

        var button = new Button
        {
            Content = thumb,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(4)
        };
        EditorAccessibility.Label(button, entry.Caption, $"Open {entry.Caption} in the editor");
        button.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // Tunnelling lets this see the release before the button's own Click; marking it
            // handled on Shift or Ctrl is what keeps a modifier click from also opening the
            // capture.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                SelectRange(entry.Path);
                Refresh();
            }
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                e.Handled = true;
                ToggleSelect(entry.Path);
                Refresh();
            }
            else if (_selected.Count > 0)
            {
                // A plain click while a multi-selection is active clears it back
                // to picker mode rather than needing the modifier held.
                _selected.Clear();
                _selectionAnchor = entry.Path;
                Refresh();
            }
            else
            {
                // With no selection, a plain click only records the anchor, so a later Shift+click
                // ranges from this tile.
                _selectionAnchor = entry.Path;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        button.Click += (_, _) => open?.Invoke(entry);
        AttachMenu(button, entry, open);
        _tiles.Add((entry, thumb, picture, missing));
        return button;
    }

    /// <summary>Ctrl+click: toggle the tile in or out of the multi-selection.</summary>
    private void ToggleSelect(string path)
    {
        // Remove returns false when the path was not selected, so one call both tests and toggles
        // it off; the anchor moves to the toggled tile either way.
        if (!_selected.Remove(path)) _selected.Add(path);
        _selectionAnchor = path;
    }

    /// <summary>
    /// Shift+click: everything between the anchor tile and the clicked one,
    /// in filmstrip order, including both ends.
    /// </summary>
    private void SelectRange(string targetPath)
    {
        if (_selectionAnchor is null)
        {
            _selected.Add(targetPath);
            _selectionAnchor = targetPath;
            return;
        }
        var anchorIndex = _tiles.FindIndex(t => string.Equals(t.Entry.Path, _selectionAnchor, StringComparison.OrdinalIgnoreCase));
        var targetIndex = _tiles.FindIndex(t => string.Equals(t.Entry.Path, targetPath, StringComparison.OrdinalIgnoreCase));
        // An anchor whose tile has gone, after a rebuild or an import, restarts the selection at
        // the clicked tile rather than ranging from a stale position.
        if (anchorIndex < 0 || targetIndex < 0)
        {
            _selected.Clear();
            _selected.Add(targetPath);
            _selectionAnchor = targetPath;
            return;
        }
        var lower = Math.Min(anchorIndex, targetIndex);
        var upper = Math.Max(anchorIndex, targetIndex);
        // Shift+click replaces the selection rather than extending it, and leaves the anchor where
        // it was, so repeated Shift+clicks pivot around the same tile.
        _selected.Clear();
        for (var i = lower; i <= upper; i++)
            _selected.Add(_tiles[i].Entry.Path);
    }
    /// <summary>
    /// Raised when a tile's file has been moved to the Recycle Bin,
    /// so whatever holds the tray knows to move on rather than keeping a
    /// capture it has just taken away.
    /// </summary>
    public event EventHandler<FilmstripEntry>? Deleted;

    private void AttachMenu(Button button, FilmstripEntry entry, Action<FilmstripEntry>? open)
    {
        var menu = new ContextMenu();
        // Built on opening, so the favourite state and the selection count are current.
        menu.Opening += (_, _) =>
        {
            var library = TagServices.Tags;
            // Null when no tag library is available; pin and delete are then disabled and the pin
            // label falls back to "Pin".
            bool? favourited = library?.IsFavourite(entry.Path);
            var openItem = new MenuItem { Header = "Open in the editor" };
            openItem.Click += (_, _) => open?.Invoke(entry);
            var pin = new MenuItem
            {
                Header = favourited.GetValueOrDefault() ? "Unpin from favourites" : "Pin to favourites",
                IsEnabled = library is not null
            };
            // The favourite state is the one read when the menu opened, so the item toggles from
            // what the user saw.
            pin.Click += (_, _) => library?.SetFavourite(entry.Path, !favourited.GetValueOrDefault());
            var delete = new MenuItem
            {
                Header = "Delete (to the Recycle Bin)",
                IsEnabled = library is not null
            };
            delete.Click += (_, _) =>
            {
                if (library?.Delete(entry.Path) == true)
                    Deleted?.Invoke(this, entry);
            };
            var importItem = new MenuItem { Header = "Open a file…" };
            importItem.Click += async (_, _) => await ImportFromPickerAsync();
            var copy = new MenuItem { Header = "Copy image" };
            copy.Click += async (_, _) => await CopyToClipboardAsync(entry);
            var duplicate = new MenuItem { Header = "Duplicate" };
            duplicate.Click += (_, _) => Duplicate(entry);
            var save = new MenuItem { Header = "Save a copy…" };
            save.Click += async (_, _) => await SaveACopyAsync(entry);
            var reveal = new MenuItem { Header = "Show in folder" };
            reveal.Click += (_, _) => SnapApplication.Shell?.Platform.RevealInFileManager(entry.Path);

            var items = new List<Control> { openItem, copy, new Separator(), duplicate, save, reveal, new Separator(), pin, delete, new Separator(), importItem };

            // Only when there is actually a multi-selection to send, so a plain tile's
            // menu stays exactly what it was.
            if (_selected.Count > 1 && _sendSelectedToGuide is not null)
            {
                var sendSelected = new MenuItem { Header = $"Send {_selected.Count} selected to guide…" };
                sendSelected.Click += (_, _) => SendSelectedToGuide();
                items.Add(sendSelected);
            }

            menu.ItemsSource = items;
        };
        button.ContextMenu = menu;
    }

    /// <summary>
    /// Puts the capture on the clipboard through the shell's clipboard,
    /// handing the decoded image over on the thread pool.
    /// </summary>
    private static async Task CopyToClipboardAsync(FilmstripEntry entry)
    {
        var clipboard = SnapApplication.Shell?.Clipboard;
        if (clipboard is null) return;
        try
        {
            using var bitmap = SKBitmap.Decode(entry.Path);
            // SKBitmap.Decode returns null for a file it cannot read as an image; that is a silent
            // no-op here, while exceptions are logged.
            if (bitmap is null) return;
            // ConfigureAwait(true) returns to the UI thread, and the using keeps the bitmap alive
            // until SetImage has finished on the pool.
            await Task.Run(() => clipboard.SetImage(bitmap, null)).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            CrashLog.Write($"Could not copy {entry.Path} from the filmstrip: {e.Message}");
        }
    }

    /// <summary>
    /// Copies the file next to itself under a <c>name (2)</c> suffix, so
    /// two edits of one capture do not overwrite each other.
    /// </summary>
    private void Duplicate(FilmstripEntry entry)
    {
        try
        {
            var directory = Path.GetDirectoryName(entry.Path);
            if (directory is null) return;
            var name = Path.GetFileNameWithoutExtension(entry.Path);
            var extension = Path.GetExtension(entry.Path);
            // Suffixes run from 2 to 999; the first free name wins, and if all are taken nothing
            // is copied and nothing is raised.
            for (var i = 2; i < 1000; i++)
            {
                var candidate = Path.Combine(directory, $"{name} ({i}){extension}");
                // The existence check and the copy are separate steps, so a file created in
                // between makes File.Copy throw, and that lands in the log.
                if (File.Exists(candidate)) continue;
                File.Copy(entry.Path, candidate);
                Duplicated?.Invoke(this, candidate);
                return;
            }
        }
        catch (Exception e)
        {
            CrashLog.Write($"Could not duplicate {entry.Path}: {e.Message}");
        }
    }
    /// <summary>Raised with the new file's path when a duplicate is made, so the gallery can show it.</summary>
    public event EventHandler<string>? Duplicated;

    /// <summary>The platform's native save panel, pointed back at the copy.</summary>
    private async Task SaveACopyAsync(FilmstripEntry entry)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null) return;
        try
        {
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save a copy",
                SuggestedFileName = Path.GetFileName(entry.Path),
                DefaultExtension = Path.GetExtension(entry.Path).TrimStart('.')
            }).ConfigureAwait(true);
            var path = file?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path)) return;
            // Overwrite is allowed because the save panel has already had the user confirm
            // replacing an existing file.
            File.Copy(entry.Path, path, overwrite: true);
        }
        catch (Exception e)
        {
            CrashLog.Write($"Could not save a copy of {entry.Path}: {e.Message}");
        }
    }
    /// <summary>
    /// Hands every tile currently in the multi-selection to the guide as
    /// one batch, in filmstrip order.
    /// </summary>
    private void SendSelectedToGuide()
    {
        // Filmstrip order comes from _tiles, not from the hash set, whose order is unspecified.
        var paths = _tiles.Select(t => t.Entry.Path).Where(_selected.Contains).ToList();
        if (paths.Count > 0)
            _sendSelectedToGuide?.Invoke(paths);
    }

    /// <summary>Test seam: the same action its context-menu item drives.</summary>
    public void SendSelectedToGuideForTest() => SendSelectedToGuide();

    /// <summary>
    /// Decodes on the thread pool, because the strip lives below an
    /// editor that is doing its own work, and the picture is handed to
    /// the tile only afterwards, on the UI thread.
    /// </summary>
    private async Task LoadAsync(FilmstripEntry entry, Image picture, TextBlock missing, int generation)
    {
        Bitmap? bitmap = null;
        // The first-frame decoder is read on the UI thread before the hop to the pool; without it
        // video tiles show as missing.
        var firstFrame = SnapApplication.Shell?.RecordingEditing?.FirstFrame;
        try
        {
            bitmap = await Task.Run(() =>
            {
                if (!File.Exists(entry.Path)) return null;
                if (string.Equals(Path.GetExtension(entry.Path), ".mp4", StringComparison.OrdinalIgnoreCase))
                {
                    if (firstFrame is null) return null;
                    // Decoding to twice the tile width keeps thumbnails sharp on high-DPI
                    // displays: a 120-pixel tile is decoded at 240 pixels.
                    using var frame = ThumbnailStore.DecodeScaled(entry.Path, (int)(TileWidth * 2), firstFrame);
                    return frame is null ? null : QuickAnnotate.QuickAnnotateCanvas.ToAvalonia(frame);
                }
                using var stream = File.OpenRead(entry.Path);
                // An empty file is treated as missing rather than handed to the decoder.
                return stream.Length == 0 ? null : Decode(stream, (int)(TileWidth * 2));
            }).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            // The tile stays marked as missing, which is the recovery, but say
            // so rather than shipping a tray that is quietly one image short.
            CrashLog.Write($"A filmstrip thumbnail could not be decoded, so the tile shows as missing: {CrashLog.RedactPath(entry.Path)} " +
                $"({e.GetType().Name}: {e.Message})");
        }
        // A SetEntries while the decode was running abandons this tile: its
        // picture belongs to a strip that has since been rebuilt.
        if (generation != _generation) { bitmap?.Dispose(); return; }
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Checked again on the UI thread, because a SetEntries can run between the first check
            // and this callback.
            if (generation != _generation) { bitmap?.Dispose(); return; }
            // A null bitmap covers a file that no longer exists, an empty file, a video with no
            // frame decoder and a decode that threw.
            if (bitmap is null)
            {
                // Muted rather than the generic text colour, which is what
                // carries "this file is gone" rather than "this is a caption".
                missing.Foreground = _palette.MutedText;
                missing.IsVisible = true;
            }
            else picture.Source = bitmap;
        });
    }

    /// <summary>
    /// Restyles every tile for the current palette and current state: the
    /// committed image sits in the accent colour, the Ctrl/Shift selection
    /// sits in the quieter <see cref="EditorAccessibility.Palette.AccentSoft"/>
    /// so the two states read apart, and a plain tile gets a visible border at
    /// all rather than none.
    /// </summary>
    private void Refresh()
    {
        foreach (var (entry, tile, _, missing) in _tiles)
        {
            var committed = _current is not null &&
                            string.Equals(entry.Path, _current, StringComparison.OrdinalIgnoreCase);
            var selected = _selected.Contains(entry.Path);
            tile.Background = _palette.Field;
            if (tile.Child is StackPanel { Children: var thumbChildren })
                foreach (var text in thumbChildren.OfType<TextBlock>())
                    text.Foreground = _palette.Text;
            // The current capture takes precedence over a selection, so a tile that is both shows
            // the accent.
            tile.BorderBrush = committed
                ? _palette.Accent
                : selected ? _palette.AccentSoft : _palette.Border;
            // The missing label's colour is refreshed only while it is shown, since hidden labels
            // are coloured when LoadAsync reveals them.
            if (missing.IsVisible)
                missing.Foreground = _palette.MutedText;
        }
        UpdateSurfaceBorder();
    }
    /// <summary>
    /// Raised once per import that brought anything in, with every file in
    /// it that survived validation.
    /// </summary>
    public event EventHandler<IReadOnlyList<ImportedFile>>? Imported;

    /// <summary>
    /// Raised on every file in a drop that was refused, with a message
    /// worth showing the user. Kept separate from <see cref="Imported"/>
    /// so one bad file in a multi-file drop notifies without blocking
    /// the rest from going through.
    /// </summary>
    public event EventHandler<string>? ImportFailed;

    private void ImportRejected(string message) => ImportFailed?.Invoke(this, message);

    private void AddImportedTiles(IReadOnlyList<ImportedFile> files)
    {
        if (files.Count == 0) return;
        foreach (var file in files)
        {
            var entry = new FilmstripEntry(file.SafePath, file.DisplayName);
            // The generation is read per file, so an import running while the strip is rebuilt
            // loads only into the tiles of the new strip.
            var generation = _generation;
            // Newest first.
            _strip.Children.Insert(0, BuildTile(entry, _open));
            // BuildTile appended the new tile to the end of _tiles; it is moved to the front so
            // _tiles matches the strip's child order, which range selection and Neighbour rely on.
            var tile = _tiles[^1];
            _tiles.RemoveAt(_tiles.Count - 1);
            _tiles.Insert(0, tile);
            _empty.IsVisible = false;
            _ = LoadAsync(entry, tile.Picture, tile.Missing, generation);
        }
        // Imported is raised once per batch; an import with no valid files returns above and never
        // raises it.
        Imported?.Invoke(this, files);
    }

    private async Task ImportFromPickerAsync()
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null) return;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a file",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("Images and projects") { Patterns = [.. FilePickerFileTypes.ImageAll.Patterns!, "*" + SnapxFormat.Extension] }]
        });
        if (files.Count == 0) return;
        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .ToList();
        // A project opens as it was saved, its objects still editable; only pictures are copied in.
        bool IsProject(string path) => string.Equals(Path.GetExtension(path), SnapxFormat.Extension, StringComparison.OrdinalIgnoreCase);
        foreach (var project in paths.Where(IsProject))
            if (EditorLauncher.OpenProject(project) is null) ImportRejected($"{Path.GetFileName(project)}: not a project that opens");
        await ImportPathsAsync(paths.Where(p => !IsProject(p)).ToList());
    }

    private async Task ImportPathsAsync(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        // Validation runs on the pool and resumes on the UI thread, since the tiles and events
        // that follow touch controls.
        var result = await Task.Run(() => ImportPipeline.ImportMany(paths)).ConfigureAwait(true);
        AddImportedTiles(result.Imported);
        // Failures are reported one by one after the good files are added, so one bad file never
        // blocks the rest.
        foreach (var failure in result.Failures)
            ImportRejected($"{Path.GetFileName(failure.SourcePath)}: {failure.Message}");
    }

    /// <summary>Test seam: drives the same path as a real drop without a UI interaction.</summary>
    public Task ImportPathsForTest(IReadOnlyList<string> paths) => ImportPathsAsync(paths);

    private void OnSurfaceDragEnter(object? sender, DragEventArgs e)
    {
        _dragHover = true;
        UpdateSurfaceBorder();
    }

    private void OnSurfaceDragOver(object? sender, DragEventArgs e)
    {
        // Only advertise the copy cursor when the drag carries at least one file.
        var files = e.Data.GetFiles();
        // Without DragEffects set to Copy the platform shows the no-drop cursor and Drop is not
        // delivered.
        e.DragEffects = files is not null && files.Any()
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnSurfaceDragLeave(object? sender, DragEventArgs e)
    {
        _dragHover = false;
        UpdateSurfaceBorder();
    }

    /// <summary>
    /// async void because it is an event handler; ImportPathsAsync does its work on the pool, and
    /// an exception escaping it here is not caught by this handler.
    /// </summary>
    private async void OnSurfaceDrop(object? sender, DragEventArgs e)
    {
        // The hover highlight is cleared first, since no DragLeave follows a drop.
        _dragHover = false;
        UpdateSurfaceBorder();
        var files = e.Data.GetFiles();
        if (files is null) return;
        var paths = files.Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .ToList();
        await ImportPathsAsync(paths);
    }

    private void UpdateSurfaceBorder() =>
        _surface.BorderBrush = _dragHover ? _palette.Accent : _palette.Border;
}
