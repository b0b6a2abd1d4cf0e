using Zenrenor.Core;
using Zenrenor.Core.Import;

namespace Zenrenor.App.Editor;

/// <summary>One file that the guard accepted and copied in.</summary>
/// <param name="SafePath">The canonical, fixed name of the private copy.</param>
/// <param name="DisplayName">What to show on a card or a title bar — the visitor's own name, cleaned.</param>
/// <param name="Width">Pixel width, read while checking.</param>
/// <param name="Height">Pixel height, read while checking.</param>
public sealed record ImportedFile(string SafePath, string DisplayName, int Width, int Height);

/// <summary>
/// Puts a picture into the app by checking it and making a private copy.
/// </summary>
/// <remarks>
/// A file either comes in and becomes a private copy with a fixed name and an exact dimension, or
/// it is refused with the reason the visitor is given.
/// </remarks>
public static class ImportPipeline
{
    /// <summary>The most files taken from one pick, so that one choice cannot turn into a flood of copies.</summary>
    public const int MaxFilesPerBatch = 40;

    /// <summary>
    /// Where imported copies are written.
    /// </summary>
    /// <remarks>
    /// The folder set through <see cref="UseFolder"/> when there is one; the app's own data otherwise.
    /// </remarks>
    public static string Folder
    {
        // Read on every call, so a folder set later through UseFolder applies to the next import.
        get => _folderOverride ?? AppPaths.Local("imported");
    }

    private static string? _folderOverride;

    /// <summary>Points the pipeline at another folder for its copies.</summary>
    public static void UseFolder(string folder)
    {
        _folderOverride = folder;
    }

    /// <summary>
    /// Checks one file and makes the private copy, reporting what happened.
    /// </summary>
    public static ImportedFile? ImportOne(string sourcePath, out string? error)
    {
        return ImportOne(sourcePath, new ImportGuard(), out error);
    }

    /// <summary>
    /// Checks one file against a given guard, so that a batch of them shares a single budget.
    /// </summary>
    public static ImportedFile? ImportOne(string sourcePath, ImportGuard guard, out string? error)
    {
        // The guard both checks the file and writes the copy into Folder, so a failed check leaves
        // nothing to clean up here.
        var result = guard.Import(sourcePath, Folder);

        if (!result.Success)
        {
            error = result.Message;
            return null;
        }

        // The out value is cleared on success so a caller never sees a reason left over from an
        // earlier call.
        error = null;

        // The new copy is handed to the tag service, when there is one.
        TagServices.Tags?.Import(result.SafePath!, result.Width, result.Height);

        // SafePath and DisplayName are taken as set whenever Success is true; the guard's result
        // carries them only in that case.
        return new ImportedFile(result.SafePath!, result.DisplayName!, result.Width, result.Height);
    }

    /// <summary>
    /// Checks a whole pick of files, one at a time, under one shared budget.
    /// </summary>
    /// <remarks>
    /// Each file is checked in turn. A single file that is refused never stops the others — the
    /// visitor gets the files that were wrong in a list, and the ones that were right are all in.
    /// </remarks>
    public static ImportBatchResult ImportMany(IReadOnlyList<string> sourcePaths)
    {
        // One guard for the whole pick, so every file in it is counted against the same budget
        // rather than each starting afresh.
        var guard = new ImportGuard();
        var imported = new List<ImportedFile>();
        var failures = new List<ImportFailure>();

        for (var i = 0; i < sourcePaths.Count; i++)
        {
            var source = sourcePaths[i];

            // Files past the fortieth are still listed as refused rather than dropped silently, so
            // the visitor's summary accounts for every file picked; with 45 picked, five get this
            // message.
            if (i >= MaxFilesPerBatch)
            {
                failures.Add(new ImportFailure(source,
                    $"Only the first {MaxFilesPerBatch} files in one import are processed " +
                    "— import the rest separately."));
                continue;
            }

            var file = ImportOne(source, guard, out var reason);

            if (file != null)
            {
                imported.Add(file);
            }
            else
            {
                // A refusal without a reason still gets a readable message, so no entry in the
                // summary is blank.
                failures.Add(new ImportFailure(source, reason ?? "That file could not be imported."));
            }
        }

        return new ImportBatchResult(imported, failures);
    }
}

/// <summary>One file that was refused, with the reason, for the visitor's summary.</summary>
public sealed record ImportFailure(string SourcePath, string Message);

/// <summary>Everything <see cref="ImportPipeline.ImportMany"/> did with one pick.</summary>
public sealed record ImportBatchResult(
    IReadOnlyList<ImportedFile> Imported,
    IReadOnlyList<ImportFailure> Failures);
