using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zenrenor.Core.Library;

namespace Zenrenor.App.Gallery;

/// <summary>
/// Loads gallery thumbnails off the UI thread through the <see cref="ThumbnailStore"/> cache and
/// hands each one to its <see cref="GalleryItem"/>. <see cref="Abandon"/> drops the pending loads
/// when the shown captures change.
/// </summary>
public sealed class ThumbnailLoader : IDisposable
{
    private readonly ThumbnailStore _store;
    private readonly SemaphoreSlim _slots = new(2);
    private readonly HashSet<GalleryItem> _pending = new();
    private CancellationTokenSource _cancel = new();
    private bool _disposed;

    public ThumbnailLoader(ThumbnailStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>Queues a load of <paramref name="item"/>'s thumbnail at <paramref name="edge"/> pixels, once per pass.</summary>
    public void Request(GalleryItem item, int edge)
    {
        if (_disposed || item.ThumbnailRequested) return;
        item.ThumbnailRequested = true;
        lock (_pending) _pending.Add(item);
        var token = _cancel.Token;
        var path = item.Path;
        _ = Task.Run(async () =>
        {
            Bitmap? bitmap = null;
            await _slots.WaitAsync(token).ConfigureAwait(false);
            try
            {
                token.ThrowIfCancellationRequested();
                bitmap = Load(path, item.Record.Width, item.Record.Height, Math.Max(16, edge));
            }
            finally
            {
                _slots.Release();
            }
            Dispatcher.UIThread.Post(() =>
            {
                lock (_pending) _pending.Remove(item);
                if (token.IsCancellationRequested || item.Path != path)
                {
                    bitmap?.Dispose();
                    return;
                }
                if (bitmap is null) item.ThumbnailUnavailable = true;
                else item.Thumbnail = bitmap;
            });
        }, token).ContinueWith(t =>
        {
            // A cancelled or failed load leaves the tile free to ask again.
            if (t.IsCanceled || t.IsFaulted)
                Dispatcher.UIThread.Post(() => { lock (_pending) _pending.Remove(item); item.ThumbnailRequested = false; });
        }, TaskScheduler.Default);
    }

    /// <summary>Cancels every load not yet finished.</summary>
    public void Abandon()
    {
        var old = _cancel;
        _cancel = new CancellationTokenSource();
        old.Cancel();
        old.Dispose();
        lock (_pending)
        {
            foreach (var item in _pending) item.ThumbnailRequested = false;
            _pending.Clear();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancel.Cancel();
        _cancel.Dispose();
    }

    private Bitmap? Load(string path, int width, int height, int edge)
    {
        var cached = _store.EnsureThumbnail(path);
        var bytes = cached is null ? null : _store.ReadThumbnailBytes(cached);
        if (bytes is null) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            return width >= height ? Bitmap.DecodeToWidth(stream, edge) : Bitmap.DecodeToHeight(stream, edge);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }
}
