using Zenrenor.Core.Batch;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Library;
using Zenrenor.Core.Storage;
using Zenrenor.Core.Templates;

namespace Zenrenor.App.Gallery;

/// <summary>
/// Wires the multi-select bar to the batch, template and watermark services.
/// </summary>
public static class GalleryBulkOperations
{
    /// <summary>
    /// Recipe and template kind are fixed when the operations are created; a null recipe falls back
    /// to BatchRecipe.Default for each run.
    /// </summary>
    public static BulkOperations Create(CaptureStore store, LibraryIndex index,
        BatchRecipe? recipe = null, TemplateKind templateKind = TemplateKind.HorizontalStrip)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(index);

        return new BulkOperations
        {
            ApplyBatchEffect = (captures, cancellationToken) => Task.Run(
                () => RunBatch(captures, recipe ?? BatchRecipe.Default,
                    index, cancellationToken), cancellationToken),
            CombineIntoTemplate = (captures, cancellationToken) => Task.Run(
                () => Combine(captures, store, index, templateKind, cancellationToken),
                cancellationToken),
            WatermarkSelection = WatermarkOperation(recipe, index),
        };
    }

    /// <summary>
    /// Null when the gallery has nothing to offer, which removes the control rather
    /// than leaving a button that can only say so.
    /// </summary>
    private static Func<IReadOnlyList<CaptureRecord>, WatermarkTemplate,
        CancellationToken, Task<string>>? WatermarkOperation(
            BatchRecipe? recipe, LibraryIndex index)
    {
        // Offered when the recipe carries a watermark or the editor has at least one template to
        // pick from.
        var available = recipe?.Watermark != null ||
            Editor.EditorLauncher.WatermarkTemplates.Count > 0;
        if (!available)
        {
            return null;
        }

        return (captures, picked, cancellationToken) =>
        {
            // A watermark set in the recipe wins over the one picked in the bar.
            var applying = recipe?.Watermark ?? picked;
            // Into its own folder, with the policy that goes with it. Writing a
            // stamp over the only copy a person has, by default, is the worst
            // thing this feature could do.
            var marked = (recipe ?? BatchRecipe.Default) with
            {
                Watermark = applying,
                OutputFolder = recipe?.OutputFolder ?? WatermarkedFolder(),
            };
            return Task.Run(() => RunBatch(captures, marked, index, cancellationToken),
                cancellationToken);
        };
    }

    /// <summary>
    /// Where watermarked copies collect when nothing more specific was chosen -
    /// its own folder, so the gallery never mistakes a stamped copy for the
    /// capture itself.
    /// </summary>
    private static string WatermarkedFolder() =>
        Path.Combine(CaptureStore.DefaultRootFolder(), "Watermarked");

    private static string RunBatch(IReadOnlyList<CaptureRecord> captures,
        BatchRecipe recipe, LibraryIndex index, CancellationToken cancellationToken)
    {
        // Captures deleted since selection are dropped quietly; only an empty remainder is
        // reported.
        var paths = captures.Select(c => c.Path).Where(File.Exists).ToList();
        if (paths.Count == 0)
        {
            return "None of the selected captures are still on disk.";
        }

        var runner = new BatchRunner { OutputFolder = recipe.OutputFolder };
        foreach (var step in recipe.BuildSteps())
        {
            runner.Add(step);
        }
        if (runner.Steps.Count == 0)
        {
            // Every effect is off, so there is nothing to do - and running it would
            // still re-encode the files.
            return "Nothing was chosen to apply, so nothing was changed.";
        }

        var preview = runner.Preview(paths);
        // Only the collision check is wanted here, so the sample image the preview builds is
        // disposed at once.
        preview.Sample?.Dispose();
        if (!preview.IsSafeToRun)
        {
            // Refuse rather than have two captures quietly overwrite each other.
            return "Refused: the rename would produce duplicate names (" +
                string.Join(", ", preview.Collisions) + ").";
        }

        // Cancellation goes to the runner; results already counted below still reflect items
        // finished before it stopped.
        var result = runner.Run(paths, null, cancellationToken);
        var succeeded = result.Items.Count(i => i.Succeeded);
        var failed = result.Items.Count - succeeded;

        // The outputs are new files on disk; record them so they show up in the
        // gallery rather than needing a rescan.
        foreach (var item in result.Items)
        {
            if (item.Succeeded && item.OutputPath != null)
            {
                // Outputs are added as new records with Mode BatchOutput; the source captures'
                // records are left unchanged.
                index.Upsert(new CaptureRecord
                {
                    Path = item.OutputPath,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    WindowTitle = Path.GetFileNameWithoutExtension(item.OutputPath),
                    Width = item.Width,
                    Height = item.Height,
                    Bytes = item.Bytes,
                    Mode = CaptureMode.BatchOutput,
                });
            }
        }

        return Describe(result, succeeded, failed);
    }

    private static string Describe(BatchResult result, int succeeded, int failed)
    {
        if (failed == 0)
        {
            // Names the folder of the first output only, on the assumption that every output went
            // to the same folder.
            var folder = result.Items
                .Select(i => i.OutputPath).OfType<string>()
                .Select(Path.GetDirectoryName).OfType<string>()
                .FirstOrDefault();
            return $"{succeeded} capture{(succeeded == 1 ? "" : "s")} processed" +
                (folder == null ? "." : $", into {folder}.");
        }

        var skipped = result.Items.Where(i => !i.Succeeded).ToList();
        // Lists at most four names; with seven failures this reads "a, b, c, d and 3 more".
        var names = string.Join(", ", skipped.Take(4).Select(i => Path.GetFileName(i.SourcePath)));
        var more = skipped.Count > 4 ? $" and {skipped.Count - 4} more" : string.Empty;
        // Only the first failure's error is shown; safe to index because failed is above zero
        // here.
        var reason = skipped[0].Error ?? "unknown";
        return $"{succeeded} processed. These were left alone: {names}{more}. {reason}";
    }

    private static string Combine(IReadOnlyList<CaptureRecord> captures,
        CaptureStore store, LibraryIndex index, TemplateKind kind,
        CancellationToken cancellationToken)
    {
        var files = captures.Where(c => File.Exists(c.Path)).ToList();
        if (files.Count == 0)
        {
            return "None of the selected captures are still on disk.";
        }
        // The before-and-after layout is the one kind that checks its count; other kinds take
        // whatever number was selected.
        if (kind == TemplateKind.BeforeAfterPair && files.Count != 2)
        {
            return $"Before and after needs exactly two captures; {files.Count} are selected.";
        }

        var template = CaptureTemplate.Create(kind, slots: files.Count);
        // Bounded by both counts, so captures beyond the template's slots are left out rather than
        // overflowing.
        for (var i = 0; i < files.Count && i < template.Slots.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = files[i];
            template.FillSlot(i, record.Path,
                heading: record.WindowTitle ?? record.FileName,
                caption: record.AppName);
        }

        SkiaSharp.SKBitmap rendered;
        try
        {
            rendered = TemplateRenderer.Render(template);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            return "The template could not be rendered: " + ex.Message;
        }

        // The rendered bitmap belongs to this method from here on; finally disposes it whether
        // saving succeeds or fails.
        try
        {
            var metadata = new CaptureMetadata
            {
                CreatedUtc = DateTimeOffset.UtcNow,
                Mode = CaptureMode.BatchOutput,
                Width = rendered.Width,
                Height = rendered.Height,
                SourceApplication = "ScreenSnip",
                WindowTitle = $"{kind} of {files.Count} captures",
            };
            var stored = store.Save(rendered, metadata);
            index.Upsert(CaptureRecord.FromCapture(stored.Path, metadata, stored.Bytes));
            return $"{files.Count} captures combined into {stored.FileName}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "The combined image could not be saved: " + ex.Message;
        }
        finally
        {
            rendered.Dispose();
        }
    }
}
