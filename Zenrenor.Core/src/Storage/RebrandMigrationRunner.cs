namespace Zenrenor.Core.Storage;

/// <summary>
/// How far a migration got, and what ended it.
/// </summary>
/// <param name="Phase">Where it stopped. <see cref="MigrationPhase.Complete"/> is the only one that
/// means the application was switched over.</param>
/// <param name="FilesCopied">Files in the manifest that was copied, so every one of them is on disk
/// to re-check.</param>
/// <param name="Index">The index's own rewrite, or <c>null</c> when there was no index to carry
/// across — that is a fresh install, not a failure.</param>
/// <param name="Sidecars">The same rewrite for the sidecar files.</param>
/// <param name="Differences">Files that did not match, and why. Non-empty means
/// <see cref="Succeeded"/> is false and nothing was switched over.</param>
public sealed record MigrationOutcome(
    MigrationPhase Phase,
    int FilesCopied,
    IndexPathRewrite? Index,
    SidecarRewrite? Sidecars,
    IReadOnlyList<TreeDifference> Differences)
{
    /// <summary>
    /// Relative paths of files already sitting at the destination, and therefore the reason this is
    /// not attempted at all.
    ///
    /// <para>
    /// Listed rather than counted: a count tells the user nothing about what to move, naming the
    /// files does.
    /// </para>
    /// </summary>
    public IReadOnlyList<string> Collisions { get; init; } = [];

    /// <summary>True when the migration completed and the application was switched over.</summary>
    public bool Succeeded => Phase == MigrationPhase.Complete;
}

/// <summary>
/// The migration itself, run in the order that lets each step be checked rather than hoped for.
///
/// <para>
/// The sequence is the point. Copy, verify, rewrite the index's paths <i>on the copy</i>, then write
/// the sentinel — so any failure before the last step leaves the application pointing at the old
/// tree, which is still there and still correct.
/// </para>
/// </summary>
public static class RebrandMigrationRunner
{
    /// <summary>Where the index lives, relative to the library root.</summary>
    public const string IndexRelativePath = @".index\library.db";

    /// <param name="oldRoot">The tree being migrated.</param>
    /// <param name="newRoot">The destination.</param>
    /// <param name="sentinelPath">Written last, and only on success.</param>
    /// <param name="report">Optional progress callback — phases, not per-file.</param>
    public static MigrationOutcome Run(
        string oldRoot, string newRoot, string sentinelPath, Action<MigrationPhase>? report = null)
    {
        if (!Directory.Exists(oldRoot))
        {
            throw new DirectoryNotFoundException(
                $"Refusing to migrate: there is nothing at {oldRoot}. A migration that 'succeeded' over " +
                $"an empty source would write a sentinel and point the app at nothing.");
        }
        if (File.Exists(sentinelPath))
        {
            throw new InvalidOperationException(
                $"Refusing to migrate: {sentinelPath} already exists, so the application is already " +
                $"reading the new tree. Running again would copy over live data.");
        }

        // Computed up front and held: it is the thing verification runs against, and taking it
        // again afterwards would be comparing the source to itself.
        var manifest = RebrandMigration.BuildManifest(oldRoot);

        // Targeted, deliberately: the destination may already hold the user's own files and
        // must not be overwritten. And it is a list, not a count — naming the files gives the
        // user something to act on.
        var preexisting = ExistingRelativePaths(newRoot);
        // Source paths are normalised to backslashes to match how ExistingRelativePaths stores the
        // destination's files.
        var collisions = manifest
            .Select(e => Normalise(e.RelativePath))
            .Where(preexisting.Contains)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (collisions.Count > 0)
        {
            // Nothing has been copied at this point, so the phase stays NotStarted and the count
            // is zero.
            return new MigrationOutcome(MigrationPhase.NotStarted, 0, null, null, Array.Empty<TreeDifference>())
            { Collisions = collisions };
        }

        // The receipt is written before anything is copied, so a run that stops or fails from here
        // on can still be rolled back.
        var receiptDirectory = Path.GetDirectoryName(sentinelPath);
        if (!string.IsNullOrEmpty(receiptDirectory)) { Directory.CreateDirectory(receiptDirectory); }
        File.WriteAllLines(ReceiptPathFor(sentinelPath), manifest.Select(e => e.RelativePath));

        RebrandMigration.Copy(oldRoot, newRoot, report);

        // What verification is allowed to see: only the files the migration was responsible for.
        // Files that were already at the destination are not the migration's files to judge.
        var differences = RebrandMigration.Verify(manifest, newRoot)
            .Where(d => !preexisting.Contains(Normalise(d.RelativePath)))
            .ToList();
        if (differences.Count > 0)
        {
            // Copying, not Verified, so a caller knows the copy did not match and no rewrite ran.
            return new MigrationOutcome(MigrationPhase.Copying, manifest.Count, null, null, differences);
        }
        report?.Invoke(MigrationPhase.Verified);

        var newIndex = Path.Combine(newRoot, IndexRelativePath);
        IndexPathRewrite? indexRewrite = null;
        if (File.Exists(newIndex))
        {
            // On the copy — never on the source. Rewriting the source and then failing would leave
            // the old index in a state that matches neither tree.
            indexRewrite = RebrandIndexMigration.RewritePaths(newIndex, oldRoot, newRoot);
        }

        // Runs whether or not an index was found; sidecars are rewritten independently of it.
        var sidecarRewrite = RebrandSidecarMigration.RewriteSourcePaths(newRoot, oldRoot, newRoot);

        // Checked again, after the rewrite: files the rewrite was expected to change are set aside,
        // and everything else must still match the manifest taken before the copy.
        var afterRewrite = RebrandMigration.Verify(manifest, newRoot)
            .Where(d => !IsDeliberatelyRewritten(d.RelativePath))
            .Where(d => !preexisting.Contains(Normalise(d.RelativePath)))
            .ToList();
        if (afterRewrite.Count > 0)
        {
            return new MigrationOutcome(
                MigrationPhase.Verified, manifest.Count, indexRewrite, sidecarRewrite, afterRewrite);
        }

        // Zero remaining rows under the old root is the condition for switching over; any other
        // count throws without writing the sentinel.
        if (indexRewrite is not null && RebrandIndexMigration.RowsStillUnder(newIndex, oldRoot) != 0)
        {
            throw new InvalidOperationException(
                "The index still has rows pointing at the old folder after the rewrite. Not switching over.");
        }

        // Last, and only now: an interruption before this line leaves the app on the old folder,
        // which is still intact. Writing it earlier would strand a user with half a library.
        var sentinelDirectory = Path.GetDirectoryName(sentinelPath);
        if (!string.IsNullOrEmpty(sentinelDirectory)) { Directory.CreateDirectory(sentinelDirectory); }

        File.WriteAllText(sentinelPath,
            $"Migrated {manifest.Count} files, verified by SHA256, {DateTimeOffset.Now:O}");
        report?.Invoke(MigrationPhase.Complete);

        return new MigrationOutcome(
            MigrationPhase.Complete, manifest.Count, indexRewrite, sidecarRewrite, Array.Empty<TreeDifference>());
    }

    /// <summary>
    /// Backs out a migration that got as far as copying.
    ///
    /// <para>
    /// Nothing is touched unless the receipt says what the migration copied. The destination is
    /// shared with Windows' own screenshots, so deleting it wholesale would destroy them; deleting
    /// <i>the files the migration wrote</i> is the rollback that is actually correct, and the
    /// receipt is what lets it tell the two apart.
    /// </para>
    ///
    /// <para>
    /// It also cannot mistake the user's own files for the copy: the run refuses earlier when a
    /// source file would land on one (<see cref="MigrationOutcome.Collisions"/>).
    /// </para>
    /// </summary>
    public static bool RollBack(string oldRoot, string newRoot, string sentinelPath)
    {
        if (!Directory.Exists(oldRoot))
        {
            throw new InvalidOperationException(
                $"Refusing to roll back: the original tree at {oldRoot} is not there, so removing " +
                $"the copy would leave nothing. Investigate by hand.");
        }

        // The receipt sits beside the sentinel, so this rollback must be given the same sentinel
        // path the run used.
        var receipt = ReceiptPathFor(sentinelPath);
        if (!File.Exists(receipt))
        {
            throw new InvalidOperationException(
                $"Refusing to roll back: there is no receipt at {receipt}, so there is no record of " +
                $"which files in {newRoot} this migration put there. That folder is shared with " +
                $"Windows' own screenshots, and deleting it wholesale would destroy them.");
        }

        if (File.Exists(sentinelPath)) { File.Delete(sentinelPath); }

        // Blank lines are skipped so a trailing newline does not name the root itself.
        foreach (var relativePath in File.ReadAllLines(receipt).Where(l => l.Length > 0))
        {
            // Receipt paths use '/', which Windows path APIs accept as a separator.
            var file = Path.Combine(newRoot, relativePath);
            try
            {
                // Only files the migration recorded are deleted; anything else in the destination
                // is left alone.
                if (File.Exists(file)) { File.Delete(file); }
            }
            catch (IOException)
            {
                // Locked (open in an editor, or held by cloud sync): left in place rather than
                // failing the whole rollback.
            }
        }

        RemoveEmptyFoldersUnder(newRoot);
        // Deleted last, so a rollback interrupted before this point can be run again from the same
        // list.
        File.Delete(receipt);

        return Directory.Exists(oldRoot) && !File.Exists(sentinelPath);
    }

    /// <summary>
    /// Where the receipt sits: beside the sentinel, not inside the user's library.
    /// </summary>
    public static string ReceiptPathFor(string sentinelPath) =>
        Path.Combine(Path.GetDirectoryName(sentinelPath) ?? ".", ".rebrand-receipt");

    /// <summary>
    /// Removes folders the migration left behind, deepest first, and only when empty.
    ///
    /// <para>
    /// Empty-only is the part that keeps the user's own files safe: a folder survives whenever
    /// anything of the user's own is still inside it.
    /// </para>
    /// </summary>
    private static void RemoveEmptyFoldersUnder(string root)
    {
        if (!Directory.Exists(root)) { return; }
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                     .OrderByDescending(d => d.Length))
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any()) { Directory.Delete(directory); }
            }
            catch (IOException)
            {
                // Raced with something writing into it; leaving a folder behind is safe, deleting
                // one that has just gained content is not.
            }
        }
    }

    private static HashSet<string> ExistingRelativePaths(string root)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(root)) { return set; }

        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // Strips the root and one separator, e.g. root "C:\lib\" and file "C:\lib\a\b.png"
            // leave "a\b.png".
            set.Add(Normalise(file[(root.TrimEnd(Path.DirectorySeparatorChar).Length + 1)..]));
        }
        return set;
    }

    private static string Normalise(string relativePath) =>
        relativePath.Replace('/', '\\');

    /// <summary>
    /// Files the migration is <i>expected</i> to have changed after copying.
    ///
    /// <para>
    /// The index and <c>.snapx</c> bundles are rewritten on purpose, at the destination, and the
    /// hash check would otherwise flag them as the migration having corrupted the copy.
    /// </para>
    /// </summary>
    private static bool IsDeliberatelyRewritten(string relativePath) =>
        Normalise(relativePath).StartsWith(IndexRelativePath, StringComparison.OrdinalIgnoreCase)
        || relativePath.EndsWith(".snapx", StringComparison.OrdinalIgnoreCase);
}
