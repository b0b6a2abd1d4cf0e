using SkiaSharp;
using Zenrenor.Core.Export;

namespace Zenrenor.Core.Batch;

/// <summary>
/// Runs a list of files through the same steps, in order, and writes each result: into
/// <see cref="OutputFolder"/>, or beside its original when that is empty. The name each file gets
/// comes from the steps' renames, stamped with the file's own time, so the preview's names are
/// the names the run writes.
/// </summary>
public sealed class BatchRunner
{
    private readonly List<BatchStep> _steps = new();
    private readonly ImageExporter _exporter = new();

    /// <summary>Null or empty writes each result beside its original.</summary>
    public string? OutputFolder { get; init; }

    public IReadOnlyList<BatchStep> Steps => _steps;

    public void Add(BatchStep step)
    {
        ArgumentNullException.ThrowIfNull(step);
        _steps.Add(step);
    }

    public BatchPreview Preview(IReadOnlyList<string> sourcePaths)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        var outputs = sourcePaths.Select((p, i) => OutputPathFor(p, i)).ToList();

        var collisions = outputs
            .GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => Path.GetFileName(g.Key))
            .ToList();
        var sources = new HashSet<string>(sourcePaths.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        var preExisting = outputs
            .Where(p => File.Exists(p) && !sources.Contains(Path.GetFullPath(p)))
            .Select(Path.GetFileName)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        SKBitmap? sample = null;
        if (sourcePaths.Count > 0)
        {
            using var decoded = SKBitmap.Decode(sourcePaths[0]);
            if (decoded is not null) sample = ApplySteps(decoded);
        }

        return new BatchPreview
        {
            SourcePath = sourcePaths.Count > 0 ? sourcePaths[0] : string.Empty,
            OutputName = outputs.Count > 0 ? Path.GetFileName(outputs[0]) : string.Empty,
            Width = sample?.Width ?? 0,
            Height = sample?.Height ?? 0,
            Sample = sample,
            AllOutputNames = outputs.Select(Path.GetFileName).OfType<string>().ToList(),
            Collisions = collisions,
            PreExistingOutputs = preExisting,
        };
    }

    /// <summary>
    /// Processes every file; a file that fails is reported and the rest go on. A cancel stops
    /// before the next file and returns what was done.
    /// </summary>
    public BatchResult Run(IReadOnlyList<string> sourcePaths, Action<int, int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        var items = new List<BatchItemResult>(sourcePaths.Count);
        for (var i = 0; i < sourcePaths.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested) break;
            items.Add(RunOne(sourcePaths[i], i));
            progress?.Invoke(i + 1, sourcePaths.Count);
        }
        return new BatchResult { Items = items };
    }

    private BatchItemResult RunOne(string source, int index)
    {
        try
        {
            using var decoded = SKBitmap.Decode(source);
            if (decoded is null)
                return new BatchItemResult { SourcePath = source, Succeeded = false, Error = "It could not be read as an image." };

            using var result = ApplySteps(decoded);
            var output = OutputPathFor(source, index);
            var written = _exporter.ExportToFile(result, output, OptionsFor(source));
            if (!written.Success)
                return new BatchItemResult { SourcePath = source, Succeeded = false, Error = written.Message ?? "It could not be written." };

            return new BatchItemResult
            {
                SourcePath = source,
                OutputPath = output,
                Succeeded = true,
                Width = result.Width,
                Height = result.Height,
                Bytes = written.Bytes,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return new BatchItemResult { SourcePath = source, Succeeded = false, Error = ex.Message };
        }
    }

    /// <summary>A new bitmap holding <paramref name="source"/> after every step; the caller owns it.</summary>
    private SKBitmap ApplySteps(SKBitmap source)
    {
        var current = source.Copy();
        foreach (var step in _steps)
        {
            var next = step.Apply(current);
            if (!ReferenceEquals(next, current))
            {
                current.Dispose();
                current = next;
            }
        }
        return current;
    }

    private string OutputPathFor(string source, int index)
    {
        var stamp = new DateTimeOffset(File.Exists(source) ? File.GetLastWriteTime(source) : DateTime.Now);
        var name = _steps.Aggregate(Path.GetFileName(source), (current, step) => step.RenameFile(current, index, stamp));
        var folder = string.IsNullOrWhiteSpace(OutputFolder) ? Path.GetDirectoryName(Path.GetFullPath(source))! : OutputFolder;
        return Path.Combine(folder, name);
    }

    /// <summary>The last conversion's format and quality, or the original's own format.</summary>
    private ExportOptions OptionsFor(string source)
    {
        if (_steps.OfType<BatchConvertStep>().LastOrDefault() is { } convert)
            return new ExportOptions { Format = convert.Format, JpegQuality = convert.Quality, WebpQuality = convert.Quality };
        return new ExportOptions { Format = ImageFormatInfo.FromExtension(Path.GetExtension(source)) ?? ImageFormat.Png };
    }
}
