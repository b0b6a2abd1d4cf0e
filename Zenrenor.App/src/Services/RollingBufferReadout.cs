namespace Zenrenor.App.Services;

/// <summary>
/// The one sentence the person reads about the memory the rolling buffer
/// holds (ticket .29).
/// 常時バッファ容量の文言作成用。
/// </summary>
public static class RollingBufferReadout
{
    /// <summary>The sentence's figure, in binary units like the rest of the product's numbers.</summary>
    public static string Megabytes(long bytes)
    {
        // Below 1 MiB the figure is whole kilobytes, e.g. 512000 bytes reads "500 KB". Megabytes
        // are also whole, and only gigabytes keep one decimal, e.g. "1.5 GB".
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F0} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F0} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
    }
}
