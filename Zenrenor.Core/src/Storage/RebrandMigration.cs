using System.Security.Cryptography;

namespace Zenrenor.Core.Storage;

/// <summary>
/// A file that did not come across as it should have, and why.
/// </summary>
public sealed record TreeDifference(string RelativePath, string Reason);

/// <summary>
/// The first part of the rebrand: moving the library to its new folder, and checking that what
/// arrives there is still readable.
///
/// Three things this has to get right, because each has a failure mode that does real damage:
/// <list type="number">
/// <item>The copy — every file under the root must come across intact, and the index is copied
/// but its paths still point into the old tree, so it is rewritten afterwards.</item>
/// <item>The key entry, because losing it loses everything. It is copied first.</item>
/// <item>Verification — every file copied is checked against a manifest taken <i>before</i> the
/// copy, and the migration is not marked complete until that check passes.</item>
/// </list>
/// </summary>
public static class RebrandMigration
{
    /// <summary>
    /// Lists every file under <paramref name="root"/>: where it sits, its length and, by default,
    /// whether it has the same bytes.
    ///
    /// <para>
    /// Hashing is on by default because this is the migration that moves the user's work, and
    /// "the file is the right length" is not good enough.
    /// </para>
    /// </summary>
    public static IReadOnlyList<TreeEntry> BuildManifest(string root, bool hashContents = true)
    {
        var entries = new List<TreeEntry>();
        // A missing root yields an empty manifest rather than an error, so a verify against an
        // absent copy reports every source file as missing.
        if (!Directory.Exists(root)) { return entries; }

        Walk(root, root, hashContents, entries);

        // Ordered, so two manifests of the same tree are equal element for element.
        entries.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
        return entries;
    }

    private static void Walk(string root, string directory, bool hashContents, List<TreeEntry> entries)
    {
        // Files before subfolders, but the order here does not matter: the sort afterwards is what
        // fixes it.
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            var info = new FileInfo(file);
            var relative = Relative(root, file);

            // A link is recorded as one and not followed: following it would hash whatever it
            // points at rather than what is in this folder.
            if (IsLink(info))
            {
                // Length -1 and the marker string in place of a hash are how callers recognise a
                // link; Copy and Verify both test for exactly this text.
                entries.Add(new TreeEntry(relative, -1, "reparse-point"));
                continue;
            }

            // With hashing off the hash is null, and Verify then skips the content comparison for
            // that entry and checks length only.
            entries.Add(new TreeEntry(relative, info.Length, hashContents ? HashOf(file) : null));
        }
        foreach (var subdirectory in Directory.EnumerateDirectories(directory))
        {
            if (IsLink(new DirectoryInfo(subdirectory)))
            {
                // A linked folder is one entry, not descended into, so nothing behind it appears
                // in the manifest.
                entries.Add(new TreeEntry(Relative(root, subdirectory), -1, "reparse-point"));
                continue;
            }
            Walk(root, subdirectory, hashContents, entries);
        }
    }

    /// <summary>
    /// Both tests are kept: LinkTarget covers symbolic links, and the attribute catches other
    /// reparse points such as junctions.
    /// </summary>
    private static bool IsLink(FileSystemInfo info) =>
        info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// Copies the tree, and only the tree.
    ///
    /// <para>
    /// Does not delete the original — it is then impossible to remove the files before knowing they
    /// are right, and the old folder doubles as a rollback.
    /// </para>
    ///
    /// <para>
    /// Everything goes through <see cref="CopyOne"/>, which refuses a link, and a source that holds
    /// a link anywhere is refused before a single file is copied.
    /// </para>
    /// </summary>
    public static MigrationPhase Copy(string from, string to, Action<MigrationPhase>? reportPhase = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentException.ThrowIfNullOrWhiteSpace(to);

        if (!Directory.Exists(from))
        {
            throw new DirectoryNotFoundException($"There is nothing to migrate at {from}.");
        }

        // Checked before the manifest, because walking a linked root would enumerate the target's
        // files as if they were this folder's.
        RefuseLinkedDirectory(from);

        // Computed once, up front: the manifest is what the copy is driven by, so it must be
        // taken of the source and not of whatever ends up in the destination.
        var manifest = BuildManifest(from, hashContents: false);
        // Every link is refused before the destination is even created, so a refused source leaves
        // nothing behind to clean up.
        foreach (var entry in manifest)
        {
            if (entry.Sha256 == "reparse-point")
            {
                throw new IOException(
                    $"Refusing to copy {entry.RelativePath}: it is a link, and following one would copy whatever it points at rather than what is in this folder.");
            }
        }
        reportPhase?.Invoke(MigrationPhase.Copying);
        Directory.CreateDirectory(to);

        // The key first: of everything on disk it is the one whose loss is unrecoverable. If the
        // copy dies partway through, the key is already safe.
        foreach (var keyFile in CopyFirst)
        {
            var source = Path.Combine(from, keyFile);
            // A key that is absent is skipped without complaint; a library with no key still
            // migrates.
            if (File.Exists(source)) { CopyOne(from, to, source); }
        }

        // Slashes are flipped because manifest paths use '/', while CopyFirst is built with the
        // platform separator; without this the key would be copied twice.
        var copiedFirst = new HashSet<string>(
            CopyFirst.Select(f => f.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);

        foreach (var entry in manifest)
        {
            if (copiedFirst.Contains(entry.RelativePath)) { continue; }
            // Manifest paths are stored with '/' and turned back into platform paths here.
            var source = Path.Combine(from, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            CopyOne(from, to, source);
        }

        reportPhase?.Invoke(MigrationPhase.Copied);
        return MigrationPhase.Copied;
    }

    /// <summary>
    /// Checks the copy against the source.
    ///
    /// <para>
    /// Hashes the copy, because that is what this exists to prove.
    /// </para>
    /// </summary>
    public static IReadOnlyList<TreeDifference> Verify(IReadOnlyList<TreeEntry> source, string copiedRoot)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Exact path first, so two copied files differing only in case stay separate entries; a
        // case-only difference is still accepted where the disk ignores case.
        var copiedEntries = BuildManifest(copiedRoot, hashContents: true);
        var copied = copiedEntries.ToDictionary(e => e.RelativePath, StringComparer.Ordinal);
        var copiedAnyCase = copiedEntries.DistinctBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(e => e.RelativePath, StringComparer.OrdinalIgnoreCase);

        var differences = new List<TreeDifference>();
        foreach (var entry in source)
        {
            // A link in the source was never copied and never will be — say so, rather than
            // reporting it as missing and sending whoever reads this looking for a copy that was
            // refused on purpose.
            if (entry.Sha256 == "reparse-point")
            {
                differences.Add(new TreeDifference(
                    entry.RelativePath, "the source is a link, which is never followed - copy or remove it by hand"));
                continue;
            }
            if (!copied.TryGetValue(entry.RelativePath, out var onDisk)
                && !copiedAnyCase.TryGetValue(entry.RelativePath, out onDisk))
            {
                differences.Add(new TreeDifference(entry.RelativePath, "missing from the copy"));
                continue;
            }
            // Length is compared before hash, so a truncated file is reported by its lengths
            // rather than as a hash mismatch.
            if (onDisk.Length != entry.Length)
            {
                differences.Add(new TreeDifference(
                    entry.RelativePath, $"length {onDisk.Length}, expected {entry.Length}"));
                continue;
            }
            // A null source hash means the manifest was taken without hashing; only length was
            // checked for that file.
            if (entry.Sha256 is not null && onDisk.Sha256 != entry.Sha256)
            {
                differences.Add(new TreeDifference(
                    entry.RelativePath, $"contents differ: {onDisk.Sha256}, expected {entry.Sha256}"));
            }
        }

        // Extra files in the copy are reported too: the destination may already hold something,
        // and silently ignoring them would hide it.
        foreach (var extra in copied.Keys.Except(
                     source.Select(e => e.RelativePath), StringComparer.OrdinalIgnoreCase))
        {
            differences.Add(new TreeDifference(extra, "in the copy but not in the source"));
        }

        return differences;
    }

    /// <summary>
    /// Writes the migrated sentinel, which is what stops the application migrating again and is what
    /// a verification that passed is worth.
    /// </summary>
    public static MigrationPhase Complete(
        IReadOnlyList<TreeEntry> source, string copiedRoot, string sentinelPath)
    {
        var differences = Verify(source, copiedRoot);
        if (differences.Count > 0)
        {
            // Only the first five differences go into the message so it stays readable; the full
            // list is available from Verify.
            throw new InvalidOperationException(
                $"Refusing to finish the migration: the copy does not match the source. " +
                $"{string.Join("; ", differences.Take(5).Select(d => $"{d.RelativePath}: {d.Reason}"))}");
        }

        var directory = Path.GetDirectoryName(sentinelPath);
        if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); }
        File.WriteAllText(sentinelPath,
            $"Migrated {source.Count} files, verified by SHA256, {DateTimeOffset.Now:O}");
        return MigrationPhase.Complete;
    }

    /// <summary>
    /// Backs out: removes the copy and leaves the source untouched.
    ///
    /// <para>
    /// Works for the same reason <see cref="Copy"/> does and no fancier: the source was never
    /// deleted, so there is nothing to put back — only the half-written destination to remove.
    /// </para>
    ///
    /// <para>
    /// Refuses to run unless the source still exists, because "roll back" has to mean rolling back
    /// a migration that left the user's library somewhere — deleting the copy when the source is
    /// already gone would be the opposite of that.
    /// </para>
    /// </summary>
    public static bool RollBack(string copiedRoot, string sentinelPath, string originalRoot)
    {
        if (!Directory.Exists(originalRoot))
        {
            throw new InvalidOperationException(
                $"Refusing to roll back: the original tree at {originalRoot} is not there, so " +
                $"removing the copy would leave nothing. Investigate by hand.");
        }

        if (File.Exists(sentinelPath)) { File.Delete(sentinelPath); }

        if (Directory.Exists(copiedRoot))
        {
            // Checked before the recursive delete: deleting through a junction would remove the
            // files of the folder it points at.
            RefuseLinkedDirectory(copiedRoot);
            Directory.Delete(copiedRoot, recursive: true);
        }

        // True only if the original survived and the sentinel is gone.
        return Directory.Exists(originalRoot) && !File.Exists(sentinelPath);
    }

    /// <summary>
    /// How far a migration got, reconstructed from what is actually on disk rather than remembered.
    ///
    /// <para>
    /// This is the answer to "what happens if the process is killed mid-copy" that does not depend
    /// on the process being there to write it down: a record kept in memory would be lost with it,
    /// asking the disk is not.
    /// </para>
    /// </summary>
    public static MigrationPhase PhaseOnDisk(
        IReadOnlyList<TreeEntry> source, string copiedRoot, string sentinelPath)
    {
        if (File.Exists(sentinelPath)) { return MigrationPhase.Complete; }
        if (!Directory.Exists(copiedRoot)) { return MigrationPhase.NotStarted; }

        // Hashed, deliberately: a length match is not enough to call the copy verified.
        var differences = Verify(source, copiedRoot);
        // A copy that is present but does not match is reported as still copying, which also
        // covers a run killed partway.
        return differences.Count == 0 ? MigrationPhase.Verified : MigrationPhase.Copying;
    }

    private static void CopyOne(string from, string to, string file)
    {
        // Refused rather than followed: copying a link copies whatever it points at.
        var info = new FileInfo(file);
        // Same test as IsLink; a key file that is a link is refused here, since the manifest check
        // does not see the CopyFirst list.
        if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException(
                $"Refusing to copy {Relative(from, file)}: it is a link, and following one would " +
                $"copy whatever it points at rather than what is in this folder.");
        }

        var relative = Relative(from, file);
        var destination = Path.Combine(to, relative.Replace('/', Path.DirectorySeparatorChar));
        var destinationDirectory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(destinationDirectory)) { Directory.CreateDirectory(destinationDirectory); }

        // Overwrite, and this is what makes the migration itself idempotent: running it twice —
        // which is exactly what happens when the first run died partway through — re-copies
        // everything and lands at the same place.
        File.Copy(file, destination, overwrite: true);
    }

    private static void RefuseLinkedDirectory(string root)
    {
        // A junction root is the same trap one level up: enumerating through it walks the target's
        // children, so a recursive delete would remove the folder the link points at.
        var info = new DirectoryInfo(root);
        if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException(
                $"Refusing to work on {root}: it is a junction or symlink, and a recursive operation " +
                $"through one reaches outside the folder it appears to be.");
        }
    }

    /// <summary>
    /// Relative paths always use '/' so manifests compare the same whatever the separator.
    /// </summary>
    private static string Relative(string root, string path) =>
        Path.GetRelativePath(root, path).Replace('\\', '/');

    private static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower-case hex, so hashes compare equal as plain strings.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// The files guaranteed to be copied before anything else.
    ///
    /// <para>
    /// <c>.index\library.key</c> is the library's key, and there is only the one — losing it is not
    /// recoverable the way a lost thumbnail is.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> CopyFirst { get; } =
    [
        Path.Combine(".index", "library.key"),
        "library.key",
    ];
}
