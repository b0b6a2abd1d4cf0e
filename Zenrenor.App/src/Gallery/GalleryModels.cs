using Avalonia.Media.Imaging;
using Zenrenor.Core.Library;

namespace Zenrenor.App.Gallery;

/// <summary>
/// One capture tile: the record it shows and its selection state. The record
/// itself is immutable, so a change swaps it out wholesale and raises every
/// line of display text at once.
/// </summary>
public sealed class GalleryItem : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSelected;
    private Bitmap? _thumbnail;
    private bool _thumbnailUnavailable;

    public GalleryItem(CaptureRecord record)
    {
        Record = record;
    }

    /// <summary>What the tile shows; replaced wholesale when the row changes.</summary>
    public CaptureRecord Record { get; private set; }

    public long Id => Record.Id;

    /// <summary>What a drag offers whichever container it lands on.</summary>
    public string Path => Record.Path;

    /// <summary>Window context menu header: which shot this menu is about.</summary>
    public string FileName => Record.FileName;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Assigning the same value raises nothing, so bindings see only real changes.
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            Raise(nameof(IsSelected));
        }
    }

    public Bitmap? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // The comparison is by reference, so a different bitmap object always counts as a
            // change, even with identical pixels.
            if (ReferenceEquals(_thumbnail, value))
            {
                return;
            }
            _thumbnail = value;
            Raise(nameof(Thumbnail));
        }
    }

    public bool ThumbnailUnavailable
    {
        get => _thumbnailUnavailable;
        set
        {
            if (_thumbnailUnavailable == value)
            {
                return;
            }
            _thumbnailUnavailable = value;
            Raise(nameof(ThumbnailUnavailable));
        }
    }

    /// <summary>Whether this tile has been queued for the current thumbnail pass.</summary>
    internal bool ThumbnailRequested { get; set; }

    /// <summary>
    /// Swaps in a newer row for the same capture. The size is part of the cache
    /// key, so an edit loads under a different key and rebuilds.
    /// </summary>
    public void Update(CaptureRecord record)
    {
        // This is compared before Record is replaced, because the old value is gone afterwards.
        var contentChanged = Record.Content != record.Content;
        Record = record;
        // Every derived text reads Record, so all of them are raised together even if only one
        // changed.
        Raise(nameof(Record));
        Raise(nameof(Caption));
        Raise(nameof(Details));
        Raise(nameof(TagLine));
        if (contentChanged)
        {
            // Fresh bytes earn a fresh attempt, and the stale bitmap goes: sizing
            // dimensions are unchanged by content, so its cache key still points
            // at the same (now overwritten) file.
            ThumbnailRequested = false;
            ThumbnailUnavailable = false;
            Thumbnail = null;
        }
    }

    /// <summary>One line per row, with the title as the useful part.</summary>
    public string Caption =>
        Record.TitleUnavailable
            ? "(title unavailable)"
            : string.IsNullOrWhiteSpace(Record.WindowTitle)
                ? Record.FileName
                : Record.WindowTitle;

    /// <summary>
    /// Tags as a caption line: `#tag, #tag` with a `+n` tail when there are more
    /// than fit, or empty so an untagged tile carries no empty caption line.
    /// </summary>
    public string TagLine
    {
        get
        {
            // For example, tags a, b, c, d, e show as "# a, b, c +2". Exactly three show in full
            // with no tail.
            var shown = Record.Tags;
            if (shown.Count == 0)
            {
                return string.Empty;
            }
            if (shown.Count > 3)
            {
                return "# " + string.Join(", ", shown.Take(3)) + $" +{shown.Count - 3}";
            }
            return "# " + string.Join(", ", shown);
        }
    }

    public string Details
    {
        get
        {
            // The record holds UTC. It is shown in local time, formatted for the current culture.
            var created = Record.CreatedUtc.ToLocalTime();
            var parts = new System.Collections.Generic.List<string>(4)
            {
                created.ToString("d MMM yyyy, h:mm tt", System.Globalization.CultureInfo.CurrentCulture),
            };
            if (!string.IsNullOrWhiteSpace(Record.AppName))
            {
                parts.Add(Record.AppName);
            }
            // A width of 0 or less drops the dimensions part. Height is not checked on its own.
            if (Record.Width > 0)
            {
                parts.Add($"{Record.Width} x {Record.Height}");
            }
            // The size is always present and always last, even when the app name and dimensions
            // are missing.
            parts.Add(FormatBytes(Record.Bytes));
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// Thresholds are powers of 1024. For example, 2048 bytes gives "2 KB" and 3,145,728 gives "3.0
    /// MB". Kilobytes show no decimals, while MB and GB show one.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F0} KB",
            < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):F1} GB",
        };
    }

    private void Raise(string property)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
    }
}

/// <summary>One row of tiles, expressed as data a template can bind to.</summary>
public sealed class GalleryRow
{
    public GalleryRow(IReadOnlyList<GalleryItem> items)
    {
        Items = items;
    }

    public IReadOnlyList<GalleryItem> Items { get; }
}
