using Zenrenor.Core.Presets;
using Zenrenor.Core.Storage;

namespace Zenrenor.Core.Captures;

/// <summary>
/// What actually happened to one screenshot after it was taken: where it was saved, whether it
/// reached the clipboard, and which tool (if any) it was handed to.
///
/// Most capture flows end here. The pipeline <i>produces</i> this; it does not open an editor, show
/// a toast or decide a clipboard policy. The Windows shell decides all of those.
/// </summary>
/// <param name="Stored">Where the screenshot was written, or <c>null</c> if it could not be written anywhere.</param>
/// <param name="StorageError">Why it could not be written, when <paramref name="Stored"/> is <c>null</c>; otherwise null.</param>
/// <param name="SavedToFallback">True when the configured folder failed and it was saved elsewhere instead.</param>
/// <param name="SavedToFolder">True when the screenshot was committed to disk — folder or fallback.</param>
/// <param name="CopiedToClipboard">True when the screenshot reached the Windows clipboard.</param>
/// <param name="ClipboardFormats">The clipboard formats written, for example PNG and CF_DIB.</param>
/// <param name="ClipboardError">Why the clipboard copy failed, or null.</param>
/// <param name="OpensEditor">True when the shell will open the full annotation editor.</param>
/// <param name="OpensQuickAnnotate">True when the shell will show the quick-annotate bar instead.</param>
/// <param name="OpensGetText">True when the shell will open the text reader.</param>
public sealed record RoutedCapture
{
    /// <summary>
    /// Empty on purpose: every field is optional except Preset, which an object initializer must
    /// set because it is required.
    /// </summary>
    public RoutedCapture() { }

    public StoredCapture? Stored { get; init; }

    public string? StorageError { get; init; }

    public bool SavedToFallback { get; init; }

    public bool SavedToFolder { get; init; }

    public bool CopiedToClipboard { get; init; }

    public IReadOnlyList<string> ClipboardFormats { get; init; } = [];

    public string? ClipboardError { get; init; }

    public bool OpensEditor { get; init; }

    public bool OpensQuickAnnotate { get; init; }

    public bool OpensGetText { get; init; }

    public required CapturePreset Preset { get; init; }

    /// <summary>
    /// True once the capture has been written somewhere durable — to the capture folder, or to the
    /// fallback folder used when that one is unavailable. False means the pixels existed only in
    /// memory.
    /// </summary>
    public bool CaptureIsSafe => Stored != null;

    public string Summary()
    {
        // The fallback sentence wins over everything else, so a saved capture is never reported
        // only as an error even when StorageError is set.
        if (SavedToFallback && Stored != null)
        {
            var where = System.IO.Path.GetDirectoryName(Stored.Path);
            return $"Your capture folder could not be used, so the capture was saved to {where} instead" +
                   (StorageError != null ? $". ({StorageError})" : ".") +
                   (CopiedToClipboard ? " It was also copied to the clipboard." : "");
        }
        // Storage failed and the clipboard did not catch it either, so nothing survived and no
        // list of outcomes would be true.
        if (StorageError != null && !CopiedToClipboard)
        {
            return $"Could not save the capture: {StorageError}";
        }

        var parts = new List<string>(3);
        if (SavedToFolder && Stored != null)
        {
            parts.Add($"Saved as {Stored.FileName}");
        }

        if (CopiedToClipboard)
        {
            parts.Add("copied to the clipboard");
        }

        if (OpensEditor)
        {
            parts.Add("opened in the editor");
        }

        if (OpensQuickAnnotate)
        {
            parts.Add("ready to annotate");
        }

        if (OpensGetText)
        {
            parts.Add("ready to read");
        }

        // Saved somewhere but with nothing else to report, for example a fallback save whose
        // SavedToFolder flag is false, so the file is still named.
        if (parts.Count == 0 && Stored != null)
        {
            parts.Add($"Kept as {Stored.FileName}");
        }

        // Joins as "a, b and c": three parts give "Saved as x.png, copied to the clipboard and
        // opened in the editor".
        string sentence = parts.Count switch {
            0 => "Captured",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
        };
        // A clipboard error is reported ahead of a storage error; when both are set, only the
        // clipboard one is appended.
        if (ClipboardError != null)
        {
            sentence += $". The clipboard copy failed: {ClipboardError}";
        }
        else if (StorageError != null)
        {
            sentence += $". It could not be saved to disk: {StorageError}";
        }

        // The first part is lower case when it comes from the list, so only its first letter is
        // raised; sentence is never empty here.
        return char.ToUpperInvariant(sentence[0]) + sentence[1..];
    }
}
