using Zenrenor.Core;
using Zenrenor.Core.Documents;

namespace Zenrenor.App.Editor;

/// <summary>
/// Finds and honours the working drafts left over from captures that were never saved.
/// </summary>
/// <remarks>
/// <para>
/// A capture that was not backed up has nowhere sensible for a <c>.snapx</c> to live, so the
/// automatic save skips it. Drafts are where such a capture is kept instead.
/// </para>
/// <para>
/// <b>One path per document, not one per snapshot.</b> A document's draft file is rewritten in
/// place on every save rather than a new file being added for each change.
/// </para>
/// </remarks>
public static class DraftStore
{
    /// <summary>The folder drafts are written to; per-user, never the roaming profile.</summary>
    /// <remarks>
    /// Settable so a test can aim it at a scratch folder rather than the real user's local
    /// data.
    /// </remarks>
    public static string RootFolder
    {
        get => _rootOverride ?? AppPaths.Local("Drafts");
        set => _rootOverride = value;
    }

    /// <summary>The folder set through <see cref="RootFolder"/>, if any.</summary>
    private static string? _rootOverride;

    /// <summary>Each document's draft file, claimed by reference and nothing else.</summary>
    /// <remarks>
    /// Keyed by <i>reference</i>, so a new capture can never inherit a path it never claimed.
    /// </remarks>
    private static readonly Dictionary<CaptureDocument, string> Paths =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>Guards <see cref="Paths"/>.</summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Writes <paramref name="document"/>'s draft, atomically: to a <c>.tmp</c> beside it and then
    /// over the draft, so a crash mid-write leaves the previous draft intact rather than a
    /// truncated one that would fail to open.
    /// </summary>
    /// <returns>False when the folder could not be written; the caller reports that once.</returns>
    public static bool Save(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        string path;
        // Only the path lookup is locked; two concurrent saves of the same document would still
        // race on the same temporary file.
        lock (Gate)
        {
            // The first save of a document mints a new random file name and remembers it; later
            // saves reuse that path, giving one draft file per document.
            if (!Paths.TryGetValue(document, out path!))
            {
                path = Path.Combine(RootFolder, Guid.NewGuid().ToString("N") + ".snapx");
                Paths[document] = path;
            }
        }

        try
        {
            Directory.CreateDirectory(RootFolder);
            // The temporary file sits beside the draft on the same volume, so the move that
            // replaces the draft is a rename rather than a copy.
            string temporary = path + ".tmp";
            using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                SnapxFormat.Write(document, stream);
            }

            // Overwrite is required because from the second save on the draft already exists.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The claimed path is kept even when writing fails, so a later retry writes to the
            // same draft.
            return false;
        }
    }

    /// <summary>
    /// Records that <paramref name="document"/> was opened from <paramref name="draftPath"/>, so it
    /// writes over that draft rather than starting a new one.
    /// </summary>
    public static void Adopt(CaptureDocument document, string draftPath)
    {
        ArgumentNullException.ThrowIfNull(document);

        lock (Gate)
        {
            // Replaces any path already claimed, so the document continues the draft it was opened
            // from.
            Paths[document] = draftPath;
        }
    }

    /// <summary>Deletes <paramref name="document"/>'s draft, if it has one, and forgets its path.</summary>
    public static void Discard(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        string? path;
        lock (Gate)
        {
            Paths.Remove(document, out path);
        }

        if (path is null) return;
        // A draft that cannot be deleted now is offered again at the next start, which is the safe
        // way to be wrong.
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The drafts no document in this run has claimed - what a previous run left behind - oldest
    /// first.
    /// </summary>
    public static IReadOnlyList<string> Abandoned()
    {
        if (!Directory.Exists(RootFolder)) return [];

        HashSet<string> claimed;
        lock (Gate)
        {
            claimed = new HashSet<string>(Paths.Values, StringComparer.Ordinal);
        }

        return new DirectoryInfo(RootFolder).EnumerateFiles("*.snapx")
            .Where(file => !claimed.Contains(file.FullName))
            .OrderBy(file => file.LastWriteTimeUtc)
            .Select(file => file.FullName)
            .ToList();
    }

    /// <summary>Forgets <paramref name="document"/>'s path, once its draft has been removed.</summary>
    public static void Forget(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        lock (Gate)
        {
            Paths.Remove(document);
        }
    }
}
