/*
 * Decodes each capture's file with SkiaSharp, picks an output format, builds a sanitised target
 * name from the pattern and hands the bitmap to ImageExporter, adding one report item per capture
 * whether it succeeds or fails. I/O, access and argument exceptions become that capture's error so
 * the batch continues; any other exception ends the whole run.
 */
using System.Globalization;
using SkiaSharp;
using Zenrenor.Core.Export;

namespace Zenrenor.Core.Library;

/// <summary>Writes a set of library captures into one folder, one report line per capture.</summary>
public static class BulkExport
{
    public static BulkExportReport Run(IReadOnlyList<CaptureRecord> captures, BulkExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(captures);
        ArgumentNullException.ThrowIfNull(options);
        var exporter = new ImageExporter();
        // Targets already claimed in this run, compared case-insensitively, so "Shot.png" and
        // "shot.png" count as the same file.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<BulkExportItem>(captures.Count);
        foreach (var capture in captures)
        {
            // Read before decoding, so the flag records that the file was cloud-only at the start
            // even when the export then fails.
            var downloaded = CloudFiles.IsCloudOnly(capture.Path);
            try
            {
                // Inside the try, so a folder that can't be created becomes an error on each item
                // rather than an exception from Run.
                Directory.CreateDirectory(options.DestinationFolder);
                using var bitmap = SKBitmap.Decode(capture.Path);
                if (bitmap is null)
                {
                    items.Add(new BulkExportItem { Capture = capture, Error = "It could not be read as an image.", Downloaded = downloaded });
                    continue;
                }

                // Priority is the explicit option, then a format recognised from the capture's own
                // extension, then PNG.
                var format = options.Format ?? ImageFormatInfo.FromExtension(Path.GetExtension(capture.Path)) ?? ImageFormat.Png;
                var name = options.NamePattern
                    .Replace("{name}", Path.GetFileNameWithoutExtension(capture.Path), StringComparison.OrdinalIgnoreCase)
                    .Replace("{id}", capture.Id.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                // With pattern "{name}_{id}", capture "shot.png" with id 7 gives "shot_7" plus the
                // chosen format's extension.
                var target = Path.Combine(options.DestinationFolder, PortableFileName.Sanitise(name) + ImageFormatInfo.For(format).Extension);
                // Two captures of one name in the same request, or a file already there, would be overwritten.
                if (!written.Add(target) || (!options.Overwrite && File.Exists(target)))
                {
                    items.Add(new BulkExportItem { Capture = capture, Error = $"A file named {Path.GetFileName(target)} is already there.", Downloaded = downloaded });
                    continue;
                }

                // The chosen format replaces whatever Format the export options carry; null
                // options fall back to the defaults.
                var result = exporter.ExportToFile(bitmap, target, (options.ExportOptions ?? ExportOptions.Default) with { Format = format });
                items.Add(result.Success
                    ? new BulkExportItem { Capture = capture, WrittenTo = target, Downloaded = downloaded }
                    : new BulkExportItem { Capture = capture, Error = result.Message ?? "It could not be written.", Downloaded = downloaded });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                items.Add(new BulkExportItem { Capture = capture, Error = ex.Message, Downloaded = downloaded });
            }
        }
        return new BulkExportReport { Items = items };
    }
}
