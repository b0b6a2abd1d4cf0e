using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zenrenor.Core.Library;

namespace Zenrenor.App.Gallery;

/// <summary>
/// The page's state: which query is in force, which captures are loaded, what is selected, which
/// view is showing. Kept separate from the controls.
/// </summary>
public sealed class GalleryViewModel : IDisposable
{
    private readonly LibraryIndex _index;
    private readonly List<GalleryItem> _items = [];
    private readonly HashSet<long> _loadedIds = [];
    private LibraryQuery _query = LibraryQuery.All with { Limit = PageSize };
    private CancellationTokenSource? _inFlight;
    private bool _loading;
    private bool _exhausted;
    private int _lastAnchorIndex = -1;

    public const int PageSize = 300;

    public GalleryViewModel(LibraryIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        _index = index;
        _index.Changed += OnIndexChanged;
    }

    public IReadOnlyList<GalleryItem> Items => _items;
    public ObservableCollection<GalleryRow> Rows { get; } = [];
    public ObservableCollection<GalleryItem> ListItems { get; } = [];
    public GalleryView View { get; private set; } = GalleryView.Grid;

    // Whether thumbnails preview the capture at actual size or fit the cell. Persisted so the
    // choice survives restarts: it is a reading preference.
    public bool PreviewActualSize { get; private set; } = GalleryPreviewSettings.Load();

    public void SetPreviewActualSize(bool actualSize)
    {
        if (PreviewActualSize == actualSize) return;
        PreviewActualSize = actualSize;
        GalleryPreviewSettings.Save(actualSize);
        Rebuild();
    }

    /// <summary>Width in pixels of a grid cell's thumbnail area.</summary>
    public int ThumbnailSize { get; private set; } = 180;

    /// <summary>Columns the grid laid out at the last measurement.</summary>
    public int Columns { get; private set; } = 1;

    /// <summary>Everything matching the query, loaded or not.</summary>
    public int TotalMatching { get; private set; }

    public LibraryQuery Query => _query;

    public event EventHandler? Changed;
    public event EventHandler? SelectionChanged;

    public void SetQuery(LibraryQuery query)
    {
        _query = query with { Limit = PageSize, Offset = 0 };
        Reload();
    }

    public void SetSearch(string raw)
    {
        var (text, tags) = SearchTerms.Parse(raw);
        SetQuery(_query with { Text = text, Tags = tags.Count == 0 ? null : tags });
    }

    /// <summary>
    /// Tags shared by every selected capture, for the bulk tag editor. Empty with nothing selected.
    /// A tag is listed only when it is on all of them, because removing one it isn't on removes
    /// nothing, and listing tags that remove nothing invites exactly that.
    /// </summary>
    public IReadOnlyList<string> TagsOnWholeSelection()
    {
        var items = Selection;
        if (items.Count == 0) return Array.Empty<string>();

        // Tags are compared ignoring case, so "Work" and "work" count as one shared tag.
        IEnumerable<string> shared = items[0].Record.Tags;
        for (int i = 1; i < items.Count; i++)
            shared = shared.Intersect(items[i].Record.Tags, StringComparer.OrdinalIgnoreCase);

        return shared.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public void SetSort(LibrarySort sort, bool descending)
        => SetQuery(_query with { Sort = sort, Descending = descending });

    public void SetView(GalleryView view)
    {
        if (View == view) return;
        View = view;
        Rebuild();
    }

    public void SetThumbnailSize(int size)
    {
        // Sizes outside 96–420 px are clamped rather than rejected.
        var clamped = Math.Clamp(size, 96, 420);
        if (clamped == ThumbnailSize) return;
        ThumbnailSize = clamped;
        Rebuild();
    }

    public void SetAvailableWidth(double width)
    {
        // 24 px of horizontal padding is taken off, but never below one thumbnail, so at least one
        // column always fits.
        var usable = Math.Max(ThumbnailSize, width - 24);
        // Each column takes the thumbnail plus a 12 px gap; e.g. width 800 with size 180 gives 776
        // / 192, so 4 columns.
        var columns = Math.Max(1, (int)(usable / (ThumbnailSize + 12)));
        if (columns == Columns) return;
        Columns = columns;
        // Only the grid is shaped by width. The list is a single table and reflows on its own.
        if (View == GalleryView.Grid) Rebuild();
    }

    public void Reload()
    {
        // Cancelling before clearing lets the old load see its token cancelled and drop its
        // results.
        _inFlight?.Cancel();
        _inFlight?.Dispose();
        _inFlight = new CancellationTokenSource();
        _items.Clear();
        _loadedIds.Clear();
        _exhausted = false;
        // Reset so the next render's indices, starting low again, can trigger loads.
        _lastAnchorIndex = -1;
        // Cleared here because the cancelled load no longer resets it in its finally block.
        _loading = false;
        _ = LoadPageAsync(0, _inFlight.Token);
    }

    /// <summary>
    /// Asked by the collection as it renders, with the highest index it has been asked about.
    /// Loads the next page when that index gets within half a page of what is loaded, so rows
    /// are loaded before the user can reach them.
    /// </summary>
    public void EnsureLoadedThrough(int index)
    {
        if (_loading || _exhausted) return;
        // Fires for every container, so without this the same index would start a load per cell.
        if (index <= _lastAnchorIndex) return;
        _lastAnchorIndex = index;
        // Within 150 items, half a page, of the loaded end; e.g. with 300 loaded, index 150
        // triggers the next page and 149 does not.
        if (index < _items.Count - 150) return;

        // A fresh source is needed when none exists yet; Reload always replaces it, so loads after
        // a query change use the new token.
        _inFlight ??= new CancellationTokenSource();
        _ = LoadPageAsync(_items.Count, _inFlight.Token);
    }

    private async Task LoadPageAsync(int offset, CancellationToken cancellationToken)
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var query = _query with { Offset = offset, Limit = PageSize };
            // The total is counted only for the first page; later pages reuse TotalMatching so a
            // scroll load does not re-count the whole query.
            var (records, total) = await Task.Run(() =>
                (_index.Search(query), offset == 0 ? _index.CountMatching(query) : TotalMatching),
                cancellationToken).ConfigureAwait(true);
            // A superseded load returns here without touching items, so results of an old query
            // never mix into the new list.
            if (cancellationToken.IsCancellationRequested) return;

            TotalMatching = total;
            if (records.Count == 0)
            {
                _exhausted = true;
            }
            else
            {
                // Ids already loaded are skipped, so a record shifting between pages between two
                // loads is not shown twice.
                foreach (var record in records)
                    if (_loadedIds.Add(record.Id)) _items.Add(new GalleryItem(record));
                // A short page means the end was reached, saving a further empty query.
                if (records.Count < PageSize) _exhausted = true;
            }
            Rebuild();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // A cancelled load has been superseded; the flag now belongs to its replacement.
            if (!cancellationToken.IsCancellationRequested) _loading = false;
        }
    }

    private void Rebuild()
    {
        // Loads resume off the UI thread only if ConfigureAwait fails to return to it; the
        // observable collections must be touched on the UI thread, so the rebuild is reposted
        // there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Rebuild);
            return;
        }

        if (View == GalleryView.Grid)
        {
            Rows.Clear();
            // Each row holds Columns items, the last one the remainder; e.g. 7 items in 3 columns
            // give rows of 3, 3 and 1.
            for (int i = 0; i < _items.Count; i += Columns)
                Rows.Add(new GalleryRow(_items.GetRange(i, Math.Min(Columns, _items.Count - i))));
        }
        else
        {
            ListItems.Clear();
            foreach (var item in _items) ListItems.Add(item);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SelectOnly(GalleryItem item)
    {
        foreach (var i in _items) i.IsSelected = ReferenceEquals(i, item);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Toggle(GalleryItem item)
    {
        item.IsSelected = !item.IsSelected;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectRangeTo(GalleryItem item)
    {
        // The anchor is the first selected item in load order, not the last clicked one.
        int anchor = _items.FindIndex(i => i.IsSelected);
        int target = _items.IndexOf(item);
        // Without an anchor, or when the target is not loaded, the click acts as a plain select.
        if (anchor < 0 || target < 0) { SelectOnly(item); return; }

        int lo = Math.Min(anchor, target), hi = Math.Max(anchor, target);
        for (int i = 0; i < _items.Count; i++) _items[i].IsSelected = i >= lo && i <= hi;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectAll()
    {
        foreach (var i in _items) i.IsSelected = true;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearSelection()
    {
        foreach (var i in _items) i.IsSelected = false;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<GalleryItem> Selection => _items.Where(i => i.IsSelected).ToList();

    public void TagSelection(string tag)
    {
        foreach (var item in Selection) _index.AddTag(item.Id, tag);
        RefreshSelection();
    }

    public void UntagSelection(string tag)
    {
        foreach (var item in Selection) _index.RemoveTag(item.Id, tag);
        RefreshSelection();
    }

    public void FlagSelection(ColourFlag flag)
    {
        foreach (var item in Selection) _index.SetFlag(item.Id, flag);
        RefreshSelection();
    }

    /// <summary>
    /// Whether everything selected is already a favourite. An empty selection counts as not, so
    /// "Unfavourite" never shows up waiting to act on nothing.
    /// </summary>
    public bool SelectionAllFavourited
        => Selection.Count > 0 && Selection.All(i => i.Record.Favourite);

    /// <summary>
    /// Marks or unmarks the selection.
    /// </summary>
    public void FavouriteSelection(bool favourite)
    {
        foreach (var item in Selection) _index.SetFavourite(item.Id, favourite);
        RefreshSelection();
    }

    public IReadOnlyList<(GalleryItem Item, DuplicateResult Result)> DuplicateSelection()
    {
        // ToList runs every duplicate before the reload, which clears the items the outcomes refer
        // to.
        var outcomes = Selection
            .Select(i => (Item: i, Result: _index.Duplicate(i.Id))).ToList();
        // The copies are new rows; without the reload they would appear on the next navigation.
        if (outcomes.Any(o => o.Result.Copied)) Reload();
        return outcomes;
    }

    public IReadOnlyList<(GalleryItem Item, RecycleResult Result)> DeleteSelection()
    {
        // Materialised first so every delete runs once before items are removed from the list.
        var outcomes = Selection.Select(i => (Item: i, Result: _index.Delete(i.Id))).ToList();
        // Remove what was actually removed, not what was deleted blind: a delete that failed
        // must leave the capture visible rather than silently vanishing from the gallery.
        var removed = outcomes.Where(o => o.Result.Removed).Select(o => o.Item.Id).ToHashSet();
        if (removed.Count > 0)
        {
            _items.RemoveAll(i => removed.Contains(i.Id));
            _loadedIds.ExceptWith(removed);
            // Only what was loaded was ever counted. TotalMatching is loaded + unloaded, so an
            // unclamped subtraction would drive it negative over a large delete: "No captures"
            // (TotalMatching is 0) with rows still on screen.
            TotalMatching = Math.Max(0, TotalMatching - removed.Count);
            Rebuild();
        }
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        return outcomes;
    }

    private void RefreshSelection()
    {
        foreach (var item in Selection)
        {
            // A record missing from the index keeps its card's old data rather than being cleared.
            var fresh = _index.Get(item.Id);
            if (fresh is not null) item.Update(fresh);
        }
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnIndexChanged(object? sender, EventArgs e)
    {
        // Index changes can come from the storage worker, so the event is raised on the UI thread.
        Dispatcher.UIThread.Post(() => Changed?.Invoke(this, EventArgs.Empty));
        // The refresh reads the index on a pool thread; the item list is snapshotted first so
        // later edits to it do not affect the reads.
        _ = RefreshLoadedItemsAsync();
    }

    private async Task RefreshLoadedItemsAsync()
    {
        var ids = _items.Select(i => i.Id).ToArray();
        if (ids.Length == 0) return;

        // Loaded items whose record is gone are simply not returned, so their cards keep the
        // record they were created with rather than being replaced with nothing.
        var refreshed = await Task.Run(() => ids.Select(id => _index.Get(id))
                                .Where(r => r is not null)
                                .Select(r => r!)
                                .ToList());
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Updates are applied on the UI thread; items loaded meanwhile without a fetched
            // record are left as they are.
            var byId = refreshed.ToDictionary(r => r.Id);
            foreach (var item in _items)
                if (byId.TryGetValue(item.Id, out var fresh)) item.Update(fresh);
        });
    }

    public void Dispose()
    {
        // Unsubscribing stops the long-lived index keeping this page alive and posting refreshes
        // to it.
        _index.Changed -= OnIndexChanged;
        _inFlight?.Cancel();
        _inFlight?.Dispose();
    }
}
