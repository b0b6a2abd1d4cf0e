using SkiaSharp;

namespace Zenrenor.Core.Export;

/// <summary>
/// Writes encoded images: in memory, to a stream, to a file, or just asks how big one would be.
/// </summary>
/// <remarks>
/// This is the single entry point the application talks to, because it is what enforces the two
/// things that callers should not have to remember: writing through a temporary name and moving it
/// into place (so a failed export never truncates a good file that was already there), and refusing
/// a request for a format that has no encoder, before any encoding work is done.
///
/// Construction takes the encoders explicitly so that a test can supply one that writes recognisable
/// bytes, and so <see cref="DefaultEncoders"/> can stand in for the whole application's set.
/// </remarks>
public sealed class ImageExporter
{
    /// <summary>The encoders, keyed by the format each one produces.</summary>
    private readonly Dictionary<ImageFormat, IImageEncoder> _encoders;

    /// <summary>Every encoder the application ships, in the order the format list presents them.</summary>
    public ImageExporter() : this(DefaultEncoders())
    {
    }

    public ImageExporter(IEnumerable<IImageEncoder> encoders)
    {
        ArgumentNullException.ThrowIfNull(encoders);
        // Two encoders for the same format make ToDictionary throw.
        _encoders = encoders.ToDictionary(e => e.Format);
    }

    /// <summary>
    /// One of every format the application can produce, in presentation order.
    /// </summary>
    public static IReadOnlyList<IImageEncoder> DefaultEncoders() =>
    [
        new PngEncoder(),
        new JpegEncoder(),
        new WebpEncoder(),
        new BmpEncoder(),
        new TiffEncoder(),
        new GifEncoder(),
        new HeifEncoder(),
        new PdfEncoder(),
        new IcoEncoder(),
        new SvgEncoder()
    ];

    /// <summary>The formats this exporter can attempt, for the host platform, for the setup UI.</summary>
    public IReadOnlyList<ImageFormatInfo> AvailableFormats
    {
        get
        {
            var formats = new List<ImageFormatInfo>();
            // The order follows ImageFormatInfo.All, not the order the encoders were given in.
            formats.AddRange(ImageFormatInfo.All.Where(f => f.Available && _encoders.ContainsKey(f.Format)));
            return formats.AsReadOnly();
        }
    }

    public ExportResult Encode(IReadOnlyList<SKBitmap>? images, Stream destination, ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!_encoders.TryGetValue(options.Format, out var encoder))
        {
            return ExportResult.Fail(options.Format, ExportFailure.FormatUnavailable,
                $"No encoder is registered for {options.Format}.");
        }

        // A null list is passed on for the encoder's own checks to turn into a failed result.
        return encoder.Encode(images!, destination, options);
    }

    public ExportResult Encode(SKBitmap image, Stream destination, ExportOptions options) =>
        Encode([image], destination, options);

    /// <summary>
    /// Writes the file under a temporary name beside the target, then moves it into place.
    /// </summary>
    /// <remarks>
    /// Three things are on purpose.
    ///
    /// *Same directory as the target.* A move between directories is a copy and not atomic.
    ///
    /// *Prefixed, not suffixed.* An extension decides whether a gallery indexes a file, so a part
    /// with an image extension would appear (half-written) before the rename below ever ran.
    ///
    /// *Stale parts are swept away*, because nothing deletes one whose process died mid-write and a
    /// folder that accrues junk forever is a worse outcome than the occasional rescan.
    /// </remarks>
    public ExportResult ExportToFile(IReadOnlyList<SKBitmap>? images, string path, ExportOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A relative path resolves against the current directory. A root path has no parent and is
        // refused below.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (string.IsNullOrEmpty(directory))
        {
            return ExportResult.Fail(options.Format, ExportFailure.WriteFailed,
                $"\"{path}\" is not somewhere a file can be written.");
        }

        // Example: "shot.png" becomes ".shot.png.<32 hex digits>.part", which the sweep's
        // ".*.part" pattern matches.
        var temporary = Path.Combine(directory,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.part");

        try
        {
            Directory.CreateDirectory(directory);
            SweepStaleParts(directory);

            ExportResult result;

            // CreateNew fails rather than open an existing file, so two exports never share a
            // part.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, bufferSize: 81_920, useAsync: false))
            {
                result = Encode(images, stream, options);
                if (!result.Success)
                {
                    // The stream is closed before the delete so no open handle blocks it. The
                    // using's second dispose then does nothing.
                    stream.Dispose();
                    TryDelete(temporary);
                    return result;
                }

                // Flush to the disk, not just the stream's own buffer, before the name moves.
                stream.Flush(flushToDisk: true);
            }

            // Overwrite replaces a file already at the target. If the move throws, the catch below
            // removes the part.
            File.Move(temporary, path, overwrite: true);

            // Report the size the bytes actually took on disk.
            return result with { Path = path, Bytes = new FileInfo(path).Length };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Also reached when the part was never created; TryDelete tolerates a missing file.
            TryDelete(temporary);
            return ExportResult.Fail(options.Format, ExportFailure.WriteFailed,
                "The file could not be written: " + ex.Message);
        }
    }

    public ExportResult ExportToFile(SKBitmap image, string path, ExportOptions options) =>
        ExportToFile([image], path, options);

    /// <summary>
    /// How big the file would be, without keeping the file.
    /// </summary>
    /// <remarks>
    /// Some of the formats are expensive to actually write, and the UI wants this number for a
    /// bitmap the size of a whole screenshot, on every settings change.
    ///
    /// So above <paramref name="exactBelowPixels"/> the estimate is made from a centre crop of that
    /// area and scaled by the ratio. It is the same encoder on the same kind of data, which is what
    /// a size readout promises. Below the threshold it is exact.
    /// </remarks>
    public SizeEstimate EstimateBytes(SKBitmap image, ExportOptions options,
        int exactBelowPixels = 4_000_000)
    {
        ArgumentNullException.ThrowIfNull(image);

        var pixels = (long)image.Width * image.Height;

        // At exactly the threshold the estimate is still exact.
        if (pixels <= exactBelowPixels)
        {
            using var buffer = new MemoryStream();
            var result = Encode(image, buffer, options);

            return result.Success
                ? new SizeEstimate { Bytes = buffer.Length, IsExact = true }
                : new SizeEstimate { Bytes = 0, IsExact = true, Message = result.Message };
        }

        // Example: the default 4,000,000 gives a side of 2000. A 3840 × 2160 picture samples its
        // centre 2000 × 2000 and scales by 8,294,400 / 4,000,000 ≈ 2.07.
        var side = (int)Math.Sqrt(exactBelowPixels);
        var width = Math.Min(side, image.Width);
        // A long, thin picture keeps its short side: 10000 × 300 samples 2000 × 300, a scale of 5.
        var height = Math.Min(side, image.Height);
        var crop = SKRectI.Create((image.Width - width) / 2, (image.Height - height) / 2, width, height);

        using var subset = new SKBitmap(width, height, image.ColorType, image.AlphaType);
        if (!image.ExtractSubset(subset, crop))
        {
            return new SizeEstimate { Bytes = 0, IsExact = false, Message = "The size could not be estimated." };
        }

        using var sample = new MemoryStream();
        var written = Encode(subset, sample, options);
        if (!written.Success)
        {
            return new SizeEstimate { Bytes = 0, IsExact = false, Message = written.Message };
        }

        var scale = (double)pixels / ((long)width * height);
        return new SizeEstimate { Bytes = (long)(sample.Length * scale), IsExact = false };
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A part that is already gone is not an error.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed export that also leaves a file behind is acceptable; crashing instead is not.
        }
    }

    /// <summary>Only ever our own parts, and only ones old enough that no live export owns them.</summary>
    private static void SweepStaleParts(string folder)
    {
        try
        {
            // Parts last written over an hour ago are treated as abandoned. Newer ones may belong
            // to an export still running.
            var hour = DateTime.UtcNow.AddHours(-1);
            foreach (var candidate in Directory.EnumerateFiles(folder, ".*.part"))
            {
                if (File.GetLastWriteTimeUtc(candidate) < hour)
                {
                    TryDelete(candidate);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only housekeeping, and only in a directory the user named.
        }
    }
}
