using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Security;
using SkiaSharp;

namespace Zenrenor.Core.Library;

/// <summary>A per-capture library thumbnail cache. Files live in a <c>thumbnails</c> folder beside the database, sharded by the first two characters of a hash of the capture's normalized path and named by that hash plus its <see cref="ContentStamp.Token"/>. A capture's thumbnail is resolved by that path and stamp, so <c>EnsureThumbnail</c>, <c>Invalidate</c> and <c>SweepExcept</c> need no library index.</summary>
public sealed class ThumbnailStore
{
    public const int MaxEdge = 512;
    /// <summary>
    /// Temporary files older than this are treated as left over from a crashed write.
    /// </summary>
    private static readonly TimeSpan StaleTemporaryAge = TimeSpan.FromHours(1);
    /// <summary>
    /// Sixteen hex characters are the first eight bytes of the SHA-256 digest, so the first two
    /// characters give up to 256 shard folders.
    /// </summary>
    private const int PathKeyLength = 16;
    private readonly string _folder;
    private readonly LibraryCrypto? _crypto;
    private readonly VideoFrameDecoder? _videoFrameDecoder;

    public ThumbnailStore(string folder, LibraryCrypto? crypto = null, VideoFrameDecoder? videoFrameDecoder = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = folder;
        _crypto = crypto;
        _videoFrameDecoder = videoFrameDecoder;
    }

    /// <summary>The store for the index kept beside <paramref name="databasePath"/>.</summary>
    public static ThumbnailStore BesideDatabase(string databasePath, LibraryCrypto? crypto = null, VideoFrameDecoder? videoFrameDecoder = null) =>
        new(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath)) ?? ".", "thumbnails"), crypto, videoFrameDecoder);

    /// <summary>The cache path for <paramref name="capturePath"/>, stamped with the current revision. Within each shard the prefix before the first '-' is exactly PathKey(capturePath).</summary>
    public string PathFor(string capturePath) { ArgumentException.ThrowIfNullOrWhiteSpace(capturePath); return PathFor(capturePath, ContentStamp.Of(capturePath)); }

    /// <summary>The cache path for <paramref name="capturePath"/> at an already-loaded <paramref name="stamp"/> — no extra file read.</summary>
    public string PathFor(string capturePath, ContentStamp stamp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
        var key = PathKey(capturePath);
        // The stamp token goes into the name, so a changed capture resolves to a new file and an
        // older revision is never served as current.
        return Path.Combine(_folder, key[..2], key + "-" + stamp.Token() + ".jpg");
    }

    private static string PathKey(string capturePath)
    {
        var normalized = LibraryIndex.NormalisePath(capturePath);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Lowercased, so a file name and its shard folder are the same for every call and Prune's
        // ordinal prefix match finds them.
        return Convert.ToHexString(digest, 0, 8).ToLowerInvariant();
    }

    /// <summary>The cached thumbnail, generating it first if needed. Null when no thumbnail can be produced or cached.</summary>
    public string? EnsureThumbnail(string capturePath, int maxEdge = MaxEdge)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
        var stamp = ContentStamp.Of(capturePath);
        var destination = PathFor(capturePath, stamp);
        try
        {
            // A cached file that is empty or fails to decrypt counts as missing, so it is
            // generated again and overwritten.
            if (ReadThumbnailBytes(destination) != null) return destination;
            // Returns before decoding, so the generator never reads a cloud-only placeholder.
            if (CloudFiles.IsCloudOnly(capturePath)) return null;
            using var bitmap = DecodeScaled(capturePath, maxEdge, _videoFrameDecoder);
            if (bitmap is null) return null;
            var directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 82);
            var raw = encoded.ToArray();
            var bytes = _crypto?.Encrypt(raw) ?? raw;
            // The thumbnail is written to a temporary file and then moved over the destination, so
            // a reader never sees a half-written file; a crash leaves only the .tmp file, which
            // SweepExcept removes once it is an hour old.
            var temporary = destination + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, destination, overwrite: true);
            // Runs only after the move, so older-stamp thumbnails are deleted once the new one
            // exists; keep is the new path, so it survives.
            Prune(capturePath, destination);
            return destination;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>The plaintext thumbnail bytes for <paramref name="thumbnailPath"/> — decrypted first when this store is encrypted. Null if absent, empty or unreadable. Decoding is the caller's concern.</summary>
    public byte[]? ReadThumbnailBytes(string thumbnailPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbnailPath);
        try
        {
            if (!File.Exists(thumbnailPath)) return null;
            var bytes = File.ReadAllBytes(thumbnailPath);
            if (bytes.Length == 0) return null;
            return _crypto == null ? bytes : _crypto.TryDecrypt(bytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Delete every cached thumbnail of the capture, whatever its stamp.</summary>
    public int Invalidate(string capturePath) { ArgumentException.ThrowIfNullOrWhiteSpace(capturePath); return Prune(capturePath, null); }

    /// <summary>Delete every cache file not in <paramref name="keep"/>, plus a stale <c>.tmp</c> a crashed write left behind.</summary>
    public int SweepExcept(IReadOnlySet<string> keep)
    {
        ArgumentNullException.ThrowIfNull(keep);
        if (!Directory.Exists(_folder)) return 0;
        var deleted = 0;
        var staleBefore = DateTime.UtcNow - StaleTemporaryAge;
        foreach (var file in Directory.EnumerateFiles(_folder, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(file);
            if (name.EndsWith(".jpg.tmp", StringComparison.Ordinal))
            {
                // A temporary file newer than an hour may belong to a write still in progress, so
                // it is left alone.
                if (File.GetLastWriteTimeUtc(file) > staleBefore) continue;
            }
            else if (!name.EndsWith(".jpg", StringComparison.Ordinal) || keep.Contains(file)) continue;
            try { File.Delete(file); deleted++; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        return deleted;
    }

    /// <summary>Delete the capture's <c>.jpg</c> and <c>.jpg.tmp</c> cache files except <paramref name="keep"/>.</summary>
    private int Prune(string capturePath, string? keep)
    {
        var key = PathKey(capturePath);
        var shard = Path.Combine(_folder, key[..2]);
        if (!Directory.Exists(shard)) return 0;
        var deleted = 0;
        var prefix = key + "-";
        foreach (var file in Directory.EnumerateFiles(shard))
        {
            var name = Path.GetFileName(file);
            if (!name.StartsWith(prefix, StringComparison.Ordinal) || (!name.EndsWith(".jpg", StringComparison.Ordinal) && !name.EndsWith(".jpg.tmp", StringComparison.Ordinal))) continue;
            // Compared case-insensitively, so a keep path that differs only in letter case still
            // survives.
            if (keep != null && string.Equals(file, keep, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(file); deleted++; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return deleted;
    }

    /// <summary>Decode the image at <paramref name="path"/> down so its longest edge is no more than <paramref name="maxEdge"/>, using SkiaSharp's codec-level scaling so a large capture is never fully decoded. Returns null when the file cannot be decoded. Never upscales.</summary>
    public static SKBitmap? DecodeScaled(string path, int maxEdge, VideoFrameDecoder? videoFrameDecoder = null)
    {
        if (string.Equals(Path.GetExtension(path), ".snapx", StringComparison.OrdinalIgnoreCase))
        {
            return DecodeScaledBytes(SnapxFormat.ReadThumbnail(path), maxEdge);
        }
        if (string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase))
        {
            var videoFrame = videoFrameDecoder?.Invoke(path);
            return videoFrame is null ? null : FinishScale(videoFrame, maxEdge);
        }

        using var stream = new SKFileStream(path);
        using var codec = SKCodec.Create(stream);
        if (codec is null) return null;
        var info = codec.Info;
        if (info.Width <= 0 || info.Height <= 0) return null;
        // Example: a 4000x2000 image with maxEdge 512 gives scale 0.128; the codec may choose a
        // larger supported size, which FinishScale then reduces to 512x256.
        var scale = Math.Max(info.Width, info.Height) <= maxEdge ? 1f : (float)maxEdge / Math.Max(info.Width, info.Height);
        var target = codec.GetScaledDimensions(scale);
        var destination = new SKImageInfo(target.Width, target.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(destination);
        // IncompleteInput still yields a usable, partly filled bitmap, so only other results are
        // treated as failure.
        if (codec.GetPixels(destination, bitmap.GetPixels()) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            bitmap.Dispose();
            return null;
        }

        return FinishScale(bitmap, maxEdge);
    }

    private static SKBitmap? DecodeScaledBytes(byte[]? bytes, int maxEdge)
    {
        if (bytes is null) return null;
        var bitmap = SKBitmap.Decode(bytes);
        return bitmap is null ? null : FinishScale(bitmap, maxEdge);
    }

    private static SKBitmap? FinishScale(SKBitmap bitmap, int maxEdge)
    {
        // The bitmap is returned as it is when it already fits; otherwise it is disposed, so the
        // caller owns only the value returned.
        if (Math.Max(bitmap.Width, bitmap.Height) <= maxEdge) return bitmap;
        var scale = (float)maxEdge / Math.Max(bitmap.Width, bitmap.Height);
        // Each side is at least 1 pixel, so a very thin image does not get a zero width or height.
        var destination = new SKBitmap(new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * scale)), Math.Max(1, (int)Math.Round(bitmap.Height * scale)), SKColorType.Bgra8888, SKAlphaType.Premul));
        var scaled = bitmap.ScalePixels(destination, SKFilterQuality.Medium);
        bitmap.Dispose();
        if (scaled) return destination;
        destination.Dispose();
        return null;
    }

    public int Clear()
    {
        if (!Directory.Exists(_folder)) return 0;
        var deleted = 0;
        // Only committed thumbnails — never the live ".jpg.tmp" a concurrent EnsureThumbnail may be moving.
        foreach (var file in Directory.EnumerateFiles(_folder, "*.jpg", SearchOption.AllDirectories))
        {
            try { File.Delete(file); deleted++; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return deleted;
    }

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"ThumbnailStore({_folder})");

}
