namespace Zenrenor.Core.Captures;

/// <summary>
/// Says whether a capture folder is one other programs and other people already use — the Desktop,
/// your Pictures folder — so the folder can sit unvisited while everything in it is still filling up.
/// </summary>
/// <remarks>
/// Only advice is given. Nothing is stopped and nothing is moved: most people keep their core
/// working files on the Desktop and will pick it anyway, having been warned. What they could not
/// do earlier is tell a capture from the other things in the same folder, which is what this exists
/// to make plain. A folder of your own does not come back as someone else's.
///
/// Nothing here guesses about a network share or other cloud-synced folders: deciding "a shared folder"
/// means naming specific shares, and getting that wrong — or right enough to be wrong — is worse
/// than not speaking. The folders Windows itself keeps are named because Windows documents them.
/// </remarks>
public static class SharedFolderWarning
{
    public sealed record Finding
    {
        /// <summary>Who else already uses the folder, as the wording calls it.</summary>
        public required string SharedWith { get; init; }

        /// <summary>The offer shown with it, in prose rather than a command.</summary>
        public required string Sentence { get; init; }
    }

    /// <summary>The warning for <paramref name="folder"/>, or <c>null</c> when it is somebody's own.</summary>
    public static Finding? For(string? folder)
    {
        // Null, empty or blank input means no folder was chosen, so there is nothing to warn
        // about.
        if (string.IsNullOrWhiteSpace(folder)) return null;

        string chosen;
        // Both sides are made absolute and lose any trailing separator, so
        // "C:\Users\Name\Desktop\" and a relative path to the same place compare equal.
        try { chosen = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(folder)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            // An unusable path is the storage layer's business, not this warning's.
            return null;
        }

        // The first matching entry wins; an entry whose folder could not be found is skipped
        // rather than matched.
        foreach (var (known, sharedWith, sentence) in KnownFolders())
        {
            if (known is null || !Same(chosen, known)) continue;
            return new Finding { SharedWith = sharedWith, Sentence = sentence };
        }
        return null;
    }

    /// <summary>True when <see cref="For"/> would warn about <paramref name="folder"/>.</summary>
    public static bool IsShared(string? folder) => For(folder) is not null;

    /// <summary>
    /// Any failure to resolve a known folder counts as no match, so the warning stays silent
    /// instead of throwing.
    /// </summary>
    private static bool Same(string chosen, string known)
    {
        try
        {
            var resolved = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(known));
            // Case-insensitive only: NTFS keeps the case it was typed in, and C:\Users\Name\desktop
            // is the same folder as C:\Users\Name\Desktop for every program on the machine.
            return string.Equals(chosen, resolved, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            return false;
        }
    }

    private static IEnumerable<(string? Folder, string SharedWith, string Sentence)> KnownFolders()
    {
        // Pictures\Screenshots is offered only when the Pictures folder resolves; an empty path
        // would otherwise combine into a relative "Screenshots".
        var pictures = Folder(Environment.SpecialFolder.MyPictures);
        if (!string.IsNullOrEmpty(pictures))
        {
            yield return (
                System.IO.Path.Combine(pictures, "Screenshots"),
                "Windows",
                "Windows saves its own screenshots here too, the ones you get by pressing Windows and Print Screen. Sharing the folder is fine and it is where you already look for screenshots. Just know that anything which tidies this folder later will not be able to tell whose files are whose.");
        }

        // The Desktop entry is yielded even when its path is null; For skips null entries.
        yield return (
            Folder(Environment.SpecialFolder.DesktopDirectory),
            "everything else on this computer",
            "The Desktop is where most programs put files they want you to notice, so captures will be mixed in with everything else. It works, and a busy Desktop is the usual reason people go looking for where their screenshots went.");

        // Read from the OneDrive environment variable; when it is unset or empty no OneDrive entry
        // is produced.
        var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
        if (!string.IsNullOrEmpty(oneDrive))
        {
            yield return (
                System.IO.Path.Combine(oneDrive, "Pictures", "Screenshots"),
                "OneDrive",
                "This folder is inside OneDrive, so every capture saved here is uploaded to your OneDrive account. That may be exactly what you want. It is worth knowing before a capture of somebody else's screen goes there.");
        }
    }

    private static string? Folder(Environment.SpecialFolder which)
    {
        try
        {
            var path = Environment.GetFolderPath(which);
            // An empty result from GetFolderPath is turned into null so callers test only for
            // null.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or ArgumentException)
        {
            return null;
        }
    }
}
