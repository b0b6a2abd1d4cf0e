using System.IO.Compression;
using System.Text;
using SkiaSharp;

namespace Zenrenor.Core.Import;

/// <summary>Why an import was rejected.</summary>
public enum ImportRejectReason
{
    /// <summary>Empty path, or a path that fails <c>Path</c> validation.</summary>
    InvalidPath,
    /// <summary>UNC path, or a network drive — not importable.</summary>
    RemotePath,
    /// <summary>File size exceeds the guard's file-size limit.</summary>
    FileTooLarge,
    /// <summary>SkiaSharp could not detect an image format on the file.</summary>
    NotAnImage,
    /// <summary>Width or height exceeds the guard's dimension limit, or the decoded bitmap would exceed the per-file budget.</summary>
    DimensionsTooLarge,
    /// <summary>Format detected but the full decode returned null.</summary>
    DecodeFailed,
    /// <summary>The batch's decoded-bitmap budget is already committed to other images being imported right now.</summary>
    BatchBudgetExceeded,
    /// <summary>Reading the source, creating the destination folder or writing the PNG failed.</summary>
    WriteFailed
}

public sealed record ImportGuardResult
{
    public required bool Success { get; init; }
    /// <summary>Set only when <see cref="Success"/> is true — the destination PNG that was written.</summary>
    public string? SafePath { get; init; }
    /// <summary>Only meaningful when <see cref="Success"/> is true — see <see cref="ImportGuard.SafeDisplayName"/>.</summary>
    public string? DisplayName { get; init; }
    /// <summary>Decoded-bitmap dimensions; only meaningful when <see cref="Success"/> is true.</summary>
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>Only meaningful when <see cref="Success"/> is false.</summary>
    public ImportRejectReason Reason { get; init; }
    public string? Message { get; init; }

    public static ImportGuardResult Ok(string safePath, string displayName, int width, int height) => new()
    {
        Success = true,
        SafePath = safePath,
        DisplayName = displayName,
        Width = width,
        Height = height
    };

    public static ImportGuardResult Fail(ImportRejectReason reason, string message) => new()
    {
        Success = false,
        Reason = reason,
        Message = message
    };
}

/// <summary>A cap on total decoded-bitmap memory being imported at once. <see cref="TryReserve"/> refuses a reservation that would push the total over the cap — it never blocks; the release happens in a <c>using</c> around the decode.</summary>
public sealed class ImportBudget
{
    /// <summary>Default cap — three images at the per-file decode ceiling.</summary>
    public const long DefaultCapBytes = 3L * ImportGuard.DefaultMaxDecodedBytesPerFile; // 1.5 GB

    /// <summary>The budget shared by every <see cref="ImportGuard"/> that is not given its own.</summary>
    public static ImportBudget Shared { get; } = new(DefaultCapBytes);

    private readonly long _cap;
    private long _reserved;
    private readonly object _gate = new();

    public ImportBudget(long capBytes)
    {
        _cap = capBytes;
    }

    /// <summary>Bytes currently reserved — for tests and logging.</summary>
    public long ReservedBytes
    {
        get
        {
            lock (_gate)
            {
                return _reserved;
            }
        }
    }

    /// <summary>Reserve <paramref name="bytes"/> against the cap, or return null if that would push the budget over. Callers must dispose the result (ideally in a <c>using</c>) to release.</summary>
    public IDisposable? TryReserve(long bytes)
    {
        lock (_gate)
        {
            // An overflowing sum or a negative request is not checked here; the guard passes only
            // positive estimates up to the per-file cap.
            if (_reserved + bytes > _cap) return null;
            _reserved += bytes;
        }

        return new Reservation(this, bytes);
    }

    private void Release(long bytes)
    {
        lock (_gate)
        {
            // Clamped at zero, so releasing more than is reserved never leaves a negative total.
            _reserved = Math.Max(0, _reserved - bytes);
        }
    }

    private sealed class Reservation : IDisposable
    {
        /// <summary>
        /// Release happens only once per reservation; a repeated Dispose does nothing.
        /// </summary>
        private ImportBudget? _owner;
        private readonly long _bytes;
        private bool _disposed;

        public Reservation(ImportBudget owner, long bytes)
        {
            _owner = owner;
            _bytes = bytes;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _owner!.Release(_bytes);
        }
    }
}

/// <summary>The single check every image import passes through before its pixels are used. Enforces a size cap, a dimension cap, a decoded-memory budget and UNC/remote-path rejection, and writes the validated content as a freshly re-encoded PNG into the destination folder, so later layers only ever see a path under that folder — never the original file's path. Re-encoding also strips metadata and any non-image bytes the source may carry.</summary>
public sealed class ImportGuard
{
    public const long DefaultMaxFileBytes = 64L * 1024 * 1024; // 64 MB
    public const int DefaultMaxDimension = 12_000;
    public const long DefaultMaxDecodedBytesPerFile = 512L * 1024 * 1024; // ~512 MB

    private readonly long _maxFileBytes;
    private readonly int _maxDimension;
    private readonly long _maxDecodedBytesPerFile;
    private readonly ImportBudget _budget;

    public ImportGuard(
        long maxFileBytes = DefaultMaxFileBytes,
        int maxDimension = DefaultMaxDimension,
        long maxDecodedBytesPerFile = DefaultMaxDecodedBytesPerFile,
        ImportBudget? budget = null)
    {
        _maxFileBytes = maxFileBytes;
        _maxDimension = maxDimension;
        _maxDecodedBytesPerFile = maxDecodedBytesPerFile;
        _budget = budget ?? ImportBudget.Shared;
    }

    /// <summary>Validate a source file and re-encode it as a new PNG in <paramref name="destinationFolder"/>. The source is only read, never modified.</summary>
    public ImportGuardResult Import(string sourcePath, string destinationFolder)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            return ImportGuardResult.Fail(ImportRejectReason.InvalidPath, "No file was given.");

        // This check runs on the raw input before GetFullPath, so a UNC path is never handed to
        // the file system.
        if (IsUncPath(sourcePath))
            return ImportGuardResult.Fail(ImportRejectReason.RemotePath, "Files on a network location can't be imported directly — copy the file to a local folder first.");

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(sourcePath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return ImportGuardResult.Fail(ImportRejectReason.InvalidPath, "That is not a valid file path.");
        }

        // Re-check after GetFullPath — a relative path could still resolve to a UNC share.
        if (IsUncPath(fullPath) || IsNetworkDrive(fullPath))
            return ImportGuardResult.Fail(ImportRejectReason.RemotePath, "Files on a network location can't be imported directly — copy the file to a local folder first.");

        FileInfo info;
        try
        {
            info = new FileInfo(fullPath);
        }
        catch (Exception exception) when (exception is ArgumentException or PathTooLongException or NotSupportedException)
        {
            return ImportGuardResult.Fail(ImportRejectReason.InvalidPath, "That is not a valid file path.");
        }

        if (!info.Exists)
            return ImportGuardResult.Fail(ImportRejectReason.InvalidPath, "That file no longer exists.");

        // The file size is checked before the codec opens the file, so an oversized file is never
        // read.
        if (info.Length > _maxFileBytes)
            return ImportGuardResult.Fail(ImportRejectReason.FileTooLarge, $"That file is larger than the {_maxFileBytes / (1024L * 1024)} MB import limit.");

        try
        {
            using var stream = new SKFileStream(fullPath);
            using var codec = SKCodec.Create(stream);
            if (codec is null)
                return ImportGuardResult.Fail(ImportRejectReason.NotAnImage, "That file is not an image this app can read.");

            var width = codec.Info.Width;
            var height = codec.Info.Height;
            if (width <= 0 || height <= 0)
                return ImportGuardResult.Fail(ImportRejectReason.NotAnImage, "That file is not an image this app can read.");

            if (width > _maxDimension || height > _maxDimension)
                return ImportGuardResult.Fail(ImportRejectReason.DimensionsTooLarge, $"That image is larger than the {_maxDimension}px import limit.");

            // 4 bytes/pixel — the decoded size SKBitmap.Decode allocates; capped before full decode runs.
            var estimatedBytes = 4L * width * height;
            if (estimatedBytes > _maxDecodedBytesPerFile)
                return ImportGuardResult.Fail(ImportRejectReason.DimensionsTooLarge, "That image would need too much memory to import.");

            // The reservation lives until the method returns, so it covers both the decode and the
            // encode; on any failure it is released by the using.
            using var reservation = _budget.TryReserve(estimatedBytes);
            if (reservation is null)
                return ImportGuardResult.Fail(ImportRejectReason.BatchBudgetExceeded, "Too many large images are being imported at once — wait for the current import to finish, or import fewer at a time.");

            // Format detection alone doesn't prove the data decodes — a corrupt file can still yield a codec.
            using var bitmap = SKBitmap.Decode(fullPath);
            if (bitmap is null)
                return ImportGuardResult.Fail(ImportRejectReason.DecodeFailed, "That file could not be read as an image.");

            Directory.CreateDirectory(destinationFolder);
            // A new GUID name means an import never overwrites an existing file and carries
            // nothing from the source's name.
            var destinationPath = Path.Combine(destinationFolder, $"{Guid.NewGuid():N}.png");
            // Skia's PNG encoder is lossless, so the quality value has no effect here.
            using (var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            using (var output = File.Create(destinationPath))
            {
                encoded.SaveTo(output);
            }

            // bitmap.Width/Height, not the codec's: they are the dimensions of the PNG just written.
            return ImportGuardResult.Ok(destinationPath, SafeDisplayName(sourcePath), bitmap.Width, bitmap.Height);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return ImportGuardResult.Fail(ImportRejectReason.WriteFailed, "That file could not be imported: " + exception.Message);
        }
    }

    /// <summary>UNC path (<c>\\server\share</c>, <c>//server/share</c>) — checked before <c>Path.GetFullPath</c> since <c>FileInfo.Exists</c> on one can hang.</summary>
    private static bool IsUncPath(string path) => path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);

    private static bool IsNetworkDrive(string fullPath)
    {
        try
        {
            var root = Path.GetPathRoot(fullPath);
            // Only roots of up to four characters, such as "C:\", are passed to DriveInfo; longer
            // roots are treated as not network.
            if (string.IsNullOrEmpty(root) || root.Length > 4) return false; // not a bare drive root
            return new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException)
        {
            return false;
        }
    }

    /// <summary>The file name portion of <paramref name="sourcePath"/>, cleaned for display: path separators, colons, control characters and bidi overrides/isolates are removed, a double extension is collapsed, and the length is capped at 200.</summary>
    public static string SafeDisplayName(string sourcePath)
    {
        var lastSeparator = sourcePath.LastIndexOfAny(['/', '\\']);
        var fileName = lastSeparator >= 0 ? sourcePath[(lastSeparator + 1)..] : sourcePath;
        // The fallback is used when the path ends in a separator or is blank.
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "imported image";

        var builder = new StringBuilder(fileName.Length);
        foreach (var ch in fileName)
        {
            if (ch is '/' or '\\' or ':') continue;
            if (char.IsControl(ch)) continue;
            if (IsBidiOverrideOrIsolate(ch)) continue;
            builder.Append(ch);
        }

        var name = builder.ToString().Trim();
        // A name made only of removed characters falls back to the same default.
        if (name.Length == 0) name = "imported image";

        name = CollapseDoubleExtension(name);

        // The cap is applied after the double extension is collapsed, so a cut can remove the
        // final extension.
        return name.Length > 200 ? name[..200] : name;
    }

    private static bool IsBidiOverrideOrIsolate(char ch) => ch is
        '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or // LRE/RLE/PDF/LRO/RLO
        '\u2066' or '\u2067' or '\u2068' or '\u2069';               // LRI/RLI/FSI/PDI

    /// <summary>When a name ends in two extensions, drops the inner one and keeps the outer, so <c>photo.innocent.png</c> becomes <c>photo.png</c>. A name with one extension or none is returned unchanged.</summary>
    private static string CollapseDoubleExtension(string name)
    {
        var outer = Path.GetExtension(name);
        if (outer.Length == 0) return name;
        var inner = Path.GetExtension(name[..^outer.Length]);
        if (inner.Length == 0) return name;
        // Example: "a.b.png" gives outer ".png" and inner ".b", so the result is "a.png"; only one
        // inner extension is removed per call.
        return name[..^outer.Length][..^inner.Length] + outer;
    }

}
