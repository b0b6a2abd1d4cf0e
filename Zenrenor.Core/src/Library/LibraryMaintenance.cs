using System.Data.Common;
using SkiaSharp;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Documents;
using Microsoft.Data.Sqlite;

namespace Zenrenor.Core.Library;

/// <summary>
/// The library's housekeeping, kept off <see cref="LibraryIndex"/> so that class remains a
/// read/write surface and the destructive operations are easy to audit.
/// </summary>
public static class LibraryMaintenance
{
    /// <summary>
    /// The same constant routes both the scan (through IndexedExtensions) and the choice of
    /// dimension reader.
    /// </summary>
    public const string Mp4Extension = ".mp4";

    /// <summary>
    /// Entries must be lower-case and include the dot, because scanned extensions are lower-cased
    /// before lookup.
    /// </summary>
    public static readonly string[] IndexedExtensions =
        [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tif", ".tiff", ".snapx", ".mp4"];

    /// <summary>
    /// The library's own folder inside the capture folder (database, key, thumbnails). Nothing in
    /// it is a capture, so the rebuild does not walk it and repair does not keep rows from it.
    /// </summary>
    private const string LibraryFolderName = ".index";

    // ------------------------------------------------------------------ //
    // Reindex + orphan repair
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Rebuilds the index from the folder it watches.
    ///
    /// Part of the contract is that the library can always be rebuilt from the folder alone:
    /// losing the database costs the tags, flags, collections and searchable text, never the
    /// captures themselves. This is the only supported way to regain that.
    /// </summary>
    public static ReindexReport Reindex(
        LibraryIndex index,
        string rootFolder,
        IProgress<ReindexProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);

        if (!Directory.Exists(rootFolder))
        {
            // Distinguished from "scanned, found nothing": the caller has to surface it, and
            // "your folder is not there" and "your folder is empty" are different problems.
            return new ReindexReport { RootFolder = rootFolder, Aborted = true,
                AbortReason = $"The capture folder does not exist: {rootFolder}" };
        }

        long scanned = 0;
        int added = 0;
        int updated = 0;
        int skippedCloudOnly = 0;
        var unreadable = new List<string>();
        const int batchSize = 256;
        var pending = new List<CaptureRecord>(batchSize);

        // Collections the library already remembers, gathered per capture and restored once at
        // the end. Writing them inside the per-file insert would make the rebuild quadratic on a
        // library where many captures share a collection — exactly the shape of a museum.
        var collectionsByPath = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in EnumerateCaptureFiles(rootFolder, unreadable))
        {
            cancellationToken.ThrowIfCancellationRequested();
            scanned++;

            // Null facts mean the file could not be examined. It goes into Unreadable, the same
            // list that holds directories.
            var facts = CloudFiles.TryReadFacts(path);
            if (facts is null)
            {
                unreadable.Add(path);
                continue;
            }

            var existing = index.GetByPath(path);
            if (existing is not null)
            {
                // Already integrated. Relocating from Range rather than rebuilding because a
                // rescan must not be the thing that reverts a rename or a tag typed seconds ago.
                if (ContentStamp.From(facts).Differs(existing.Content))
                {
                    // Only Bytes is refreshed from disk. Every other field on the existing row is
                    // kept as it is.
                    pending.Add(existing with { Bytes = facts.Bytes });
                    updated++;
                }
                continue;
            }

            var size = ReadDimensions(path, facts, index.VideoDimensions, out bool deferred);
            if (deferred) skippedCloudOnly++;

            // Sidecar tags first, embedded tags as the fallback: a capture arriving from a phone
            // becomes searchable the instant it is integrated, not at the user's convenience.
            var metadata = deferred ? CaptureFileMetadata.Empty : CaptureFileTags.ReadAll(path);
            // Collections are applied after all the upserts, because RestoreCollections looks each
            // record up by path to get its Id.
            if (metadata.Collections.Count > 0) collectionsByPath[path] = metadata.Collections;

            pending.Add(new CaptureRecord
            {
                Path = path,
                CreatedUtc = facts.CreatedUtc,
                // What Zenrenor itself would have written if it had seen this file happen — the
                // same way version-zero manifests fill in a title from the filename.
                WindowTitle = Path.GetFileNameWithoutExtension(path),
                Width = size.Width,
                Height = size.Height,
                Bytes = facts.Bytes,
                Mode = CaptureMode.Imported,
                OcrState = deferred ? OcrState.Failed : OcrState.Pending,
                Tags = metadata.Tags,
                Flag = metadata.Flag,
                Favourite = metadata.Favourite
            });
            added++;

            // Progress is reported only when a batch is flushed and once at the end. Updated is
            // never reported.
            if (pending.Count >= batchSize)
            {
                index.UpsertRange(pending);
                pending.Clear();
                progress?.Report(new ReindexProgress { Scanned = scanned, Added = added });
            }
        }

        if (pending.Count > 0)
            index.UpsertRange(pending);

        RestoreCollections(index, collectionsByPath, cancellationToken);

        progress?.Report(new ReindexProgress { Scanned = scanned, Added = added });

        return new ReindexReport
        {
            RootFolder = rootFolder,
            Scanned = scanned,
            Added = added,
            Updated = updated,
            SkippedCloudOnly = skippedCloudOnly,
            Unreadable = unreadable
        };
    }

    /// <summary>
    /// Drops index rows whose files are no longer where the index says they are.
    ///
    /// This exists outside reconciliation because a file removed while the library is shut
    /// never produces a watcher event. <paramref name="dryRun"/>'s result is the UI's preview.
    /// </summary>
    public static OrphanReport OrphanRepair(
        LibraryIndex index,
        string rootFolder,
        bool dryRun = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);

        int total = index.Count();

        // The whole-library guard apart, the drive test carries the rest of the safety: it is
        // how the captures on a disk that has gone away are told apart from the ones that were
        // deleted. The folder being absent is not enough on its own — a volume that unmounts
        // can leave its empty mount point behind.
        if (!Directory.Exists(rootFolder))
        {
            return new OrphanReport
            {
                Aborted = true,
                AbortReason = $"The capture folder is not reachable ({rootFolder}). Nothing was removed — an unmounted drive looks exactly like every file having been deleted.",
            };
        }

        // Drives that still contain at least one row that is present. A missing row is pruned
        // only when its volume is one of those; a volume with no present row at all looks the
        // same as an unmounted drive, whether its row count is one or 47,000.
        var reachableDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string libraryFolder = Path.Combine(rootFolder, LibraryFolderName) + Path.DirectorySeparatorChar;
        var missing = new List<CaptureRecord>();
        int offset = 0;
        IReadOnlyList<CaptureRecord> page;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            page = index.Search(LibraryQuery.All with { Sort = LibrarySort.Date, Descending = false, Limit = 1000, Offset = offset });
            if (page.Count == 0) break;

            foreach (var record in page)
            {
                // One present file on a volume is enough to make every missing row on that volume
                // eligible. For example, a.png present and b.png gone, both on D:\, means b.png
                // gets pruned.
                // A row in the library's own folder is never a capture, so it counts as missing.
                if (File.Exists(record.Path) && !record.Path.StartsWith(libraryFolder, StringComparison.OrdinalIgnoreCase))
                    reachableDrives.Add(VolumeKeyFor(record.Path));
                else missing.Add(record);
            }
            // The scan only collects here; rows are removed after the paging ends, so the offsets
            // stay valid. A drive counts as reachable once any one of its rows still has its file.
            offset += page.Count;   // not page.Count - removed: the list only shrinks at the end
        } while (page.Count >= 1000);

        // The total is counted before the scan. An empty index (total 0) never trips this guard,
        // because it has nothing that can be missing.
        if (total > 0 && missing.Count == total)
        {
            // Nothing that is actually a library looks like this: every file present is one
            // failure away from reading as "every file missing". A library whose folder has been
            // moved (and that the user is about to repoint) is the one innocent shape that
            // matches it, and that is what the message says.
            return new OrphanReport
            {
                Aborted = true,
                Missing = missing,
                ProtectedByUnreachableVolume = missing,
                AbortReason = "Every indexed file appears to be missing. That is far more likely "
                            + "to be a folder that has not come back yet than a library that "
                            + "was really deleted, so nothing was removed.",
            };
        }

        var eligible = new List<CaptureRecord>();
        var protectedRows = new List<CaptureRecord>();
        foreach (var record in missing)
        {
            if (reachableDrives.Contains(VolumeKeyFor(record.Path))) eligible.Add(record);
            else protectedRows.Add(record);
        }

        if (!dryRun)
        {
            foreach (var record in eligible) index.RemoveRow(record.Id);
            if (eligible.Count > 0) index.RaiseChanged();
        }

        return new OrphanReport
        {
            Missing = missing,
            ProtectedByUnreachableVolume = protectedRows,
            Removed = dryRun ? 0 : eligible.Count,
            DryRun = dryRun,
        };
    }

    private static void RestoreCollections(
        LibraryIndex index,
        IReadOnlyDictionary<string, IReadOnlyList<string>> byPath,
        CancellationToken cancellationToken)
    {
        if (byPath.Count == 0) return;

        var existing = index.Collections()
            .ToDictionary(c => c.Name, c => c.Id, StringComparer.OrdinalIgnoreCase);

        foreach (var (path, names) in byPath)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = index.GetByPath(path);
            if (record is null) continue;   // not in the index after all

            foreach (var name in names)
            {
                // Names match case-insensitively, so "Work" and "work" join one collection. A
                // newly created id is cached, so each name is created at most once per call.
                if (!existing.TryGetValue(name, out long collectionId))
                {
                    collectionId = index.CreateCollection(name);
                    existing[name] = collectionId;
                }
                index.AddToCollection(collectionId, record.Id);
            }
        }
    }

    /// <summary>
    /// A key for "the thing this path lives on": the drive letter on Windows, the /Volumes
    /// mount on macOS.
    /// </summary>
    internal static string VolumeKeyFor(string path)
    {
        // Relative stored paths resolve against the process's current directory before the root or
        // mount is taken.
        string full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            string? root = Path.GetPathRoot(full);
            return string.IsNullOrEmpty(root) ? string.Empty : root;   // non-rooted → "" → no row is ever eligible
        }

        // macOS: /Volumes/NAS/... is its own thing from /Users/...; anything outside /Volumes is
        // the boot volume.
        const string volumes = "/Volumes/";
        // The comparison is ordinal. "/Volumes/NAS/shots/a.png" gives "/Volumes/NAS".
        // "/Volumes/NAS" with no later slash returns the whole path. "/Users/x/a.png" and a
        // lower-case "/volumes/..." both give "/".
        if (!full.StartsWith(volumes, StringComparison.Ordinal)) return "/";
        int slash = full.IndexOf('/', volumes.Length);
        return slash < 0 ? full : full[..slash];
    }

    // ------------------------------------------------------------------ //
    // Backup + restore
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Writes a consistent snapshot of the index to <paramref name="destinationPath"/>.
    ///
    /// This is SQLite's online backup, not a file copy. Copying <c>index.db</c> with the app
    /// running can capture it mid-write and produce a file that was never a valid database — and
    /// the .png files it backed up are untouched, so the user loses nothing, which makes the
    /// missing backup the failure that has no signal at all. The backup API is kept consistent
    /// by SQLite itself.
    /// </summary>
    public static void Backup(LibraryIndex index, string destinationPath)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        string? directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // The gate is held for the whole copy, so nothing else that takes the gate can use the
        // live connection mid-backup.
        lock (index.Gate)
        {
            // The backup is written through its own connection to the destination, fed from the
            // live one. Reaching the live connection at all is why Gate and Connection are
            // exposed — this is one of the callers that needs them.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = destinationPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            };

            using var destination = new SqliteConnection(builder.ToString());
            destination.Open();

            index.Connection.BackupDatabase(destination);
        }
    }

    /// <summary>
    /// Restores the index to the state in <paramref name="backupPath"/>.
    ///
    /// This touches the live database file itself, so the index must not be open on it while
    /// this runs. The previous database and its WAL are set aside for the duration of the copy
    /// and put back if the copy fails.
    /// </summary>
    public static void Restore(string backupPath, string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        if (!File.Exists(backupPath))
            throw new FileNotFoundException("Backup not found.", backupPath);

        string displaced = databasePath + ".before-restore";
        // Copied rather than moved, so the live file stays in place until the backup overwrites
        // it. A previous ".before-restore" file is replaced.
        if (File.Exists(databasePath)) File.Copy(databasePath, displaced, overwrite: true);

        string wal = databasePath + "-wal";
        string shm = databasePath + "-shm";
        string wal2 = wal + ".before-restore";
        string shm2 = shm + ".before-restore";

        // The journal files are moved aside rather than copied, so the restored file opens with no
        // WAL or SHM beside it.
        if (File.Exists(wal)) File.Move(wal, wal2, overwrite: true);
        if (File.Exists(shm)) File.Move(shm, shm2, overwrite: true);

        try
        {
            File.Copy(backupPath, databasePath, overwrite: true);
        }
        catch
        {
            // The database goes back first, then its WAL and SHM, so the journal is never restored
            // next to the backup's file.
            if (File.Exists(displaced)) File.Copy(displaced, databasePath, overwrite: true);
            if (File.Exists(wal2)) File.Move(wal2, wal, overwrite: true);
            if (File.Exists(shm2)) File.Move(shm2, shm, overwrite: true);
            throw;
        }
        finally
        {
            // A WAL left beside the restored file belongs to the file we just replaced, and
            // SQLite applies a WAL positionally rather than checking it is its own — so leaving
            // it makes the restore serve pages out of the future, or corrupt.
            if (File.Exists(displaced)) File.Delete(displaced);
            // This runs after success and after failure alike. After a failed copy the journal
            // files have already been moved back, so only the displaced copy is left to delete.
            if (File.Exists(wal2)) File.Delete(wal2);
            if (File.Exists(shm2)) File.Delete(shm2);
        }
    }

    // ------------------------------------------------------------------ //
    // Retention
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Moves captures older than <paramref name="olderThan"/> to the OS recycle bin.
    ///
    /// Defaults to a dry run because this is the one library operation that takes screenshots
    /// away from the user: a dry-run report is how a caller shows what it is *about* to do
    /// before doing it, and how a test asserts "4 captures would go" without losing anything
    /// to find out.
    ///
    /// Flagged, favourited and collected captures are kept even when older than the cutoff, and
    /// so are imported ones. Those are the ones somebody decided were worth keeping — an age
    /// threshold is a blunt tool and must not be able to demote a decision made with more
    /// information.
    /// </summary>
    public static RetentionReport ApplyRetention(
        LibraryIndex index,
        TimeSpan olderThan,
        bool dryRun = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(index);

        if (olderThan <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(olderThan), "Retention age must be positive.");

        // Example: an olderThan of 30 days, run at noon UTC, puts the cutoff at noon UTC 30 days
        // earlier, and To selects captures up to it.
        var cutoff = DateTimeOffset.UtcNow - olderThan;

        // Unbounded rather than paged: deleting between pages would shift the later rows out of
        // the window. The result is "what this found", read once.
        var older = index.Search(LibraryQuery.All with
        {
            To = cutoff,
            Favourite = false,
            Flag = ColourFlag.None,
            Limit = int.MaxValue,
            Sort = LibrarySort.Date,
            Descending = false
        });

        // A collection must outlive the period it was made in. Check its *membership*, not its
        // existence: a library carries collections nobody put anything in, and a check that asks
        // only whether the user "has collections at all" then refuses to run on any library with a
        // single empty one. The cost of the narrower check is that retention can now empty a
        // collection entirely; a collection with nothing in it is still there and shows a count of
        // zero. A user who collected captures into a collection has opted them into being kept.
        var protectedIds = CollectionMemberIds(index);

        // Imported captures are counted in NotOurs. Collected ones are dropped afterwards and
        // counted nowhere. Example: 10 older rows, 3 imported and 2 collected give NotOurs 3 and 5
        // candidates.
        var deletable = older
            .Where(c => c.Mode != CaptureMode.Imported)
            .ToList();

        int notOurs = older.Count - deletable.Count;

        var candidates = deletable.Where(c => !protectedIds.Contains(c.Id)).ToList();

        // A dry run returns before any Delete call, so Deleted stays 0.
        if (dryRun)
            return new RetentionReport { Cutoff = cutoff, Candidates = candidates, NotOurs = notOurs, DryRun = true };

        int deleted = 0;
        var failures = new List<string>();
        foreach (var record in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A failed delete is recorded and the loop carries on. Cancelling throws, which leaves
            // earlier deletions done and returns no report.
            var outcome = index.Delete(record.Id);
            if (outcome.Removed) deleted++;
            else failures.Add($"{record.FileName}: {outcome.Message}");
        }

        return new RetentionReport
        {
            Cutoff = cutoff,
            Candidates = candidates,
            NotOurs = notOurs,
            Deleted = deleted,
            Failures = failures
        };
    }

    // ------------------------------------------------------------------ //
    // Thumbnail sweep
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Removes thumbnail pyramids that no current index row refers to.
    ///
    /// Lives beside the other housekeeping rather than on <see cref="ThumbnailStore"/> because
    /// telling an orphan from a current thumbnail needs the *index* — a thumbnail keyed by a
    /// stamp the index no longer holds is unreachable, but is not something the store can know.
    ///
    /// The orphans are not only from deletions: every move or edit re-keys a capture and strands
    /// the previous pyramid, so a working library accretes them as a matter of course.
    /// </summary>
    public static ThumbnailSweepReport SweepOrphanedThumbnails(
        LibraryIndex index,
        ThumbnailStore thumbnails,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(thumbnails);

        // Every row's current key, paged, rather than one unbounded read: the library is the
        // thing that is large.
        var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int rows = 0;
        int offset = 0;
        IReadOnlyList<CaptureRecord> page;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            page = index.Search(LibraryQuery.All with { Limit = 1000, Offset = offset });
            if (page.Count == 0) break;
            rows += page.Count;

            foreach (var record in page)
            {
                // The stamp is read from the file on disk now. A row whose stamp is not known adds
                // no key, so no pyramid is kept on its behalf.
                var content = ContentStamp.Of(record.Path);
                if (content.IsKnown) current.Add(thumbnails.PathFor(record.Path, content));
            }
            offset += page.Count;
        } while (page.Count >= 1000);

        // Every pyramid whose path is not in this set is removed. Paths are compared
        // case-insensitively.
        int removed = thumbnails.SweepExcept(current);

        return new ThumbnailSweepReport
        {
            RowsChecked = rows,
            CurrentThumbnails = current.Count,
            Removed = removed,
        };
    }

    private static HashSet<long> CollectionMemberIds(LibraryIndex index)
    {
        var ids = new HashSet<long>();

        // The index's own connection rather than a new method on LibraryIndex for one caller:
        // the schema is the only contract this reads.
        lock (index.Gate)
        {
            using var cmd = index.Connection.CreateCommand();
            // Only membership rows are read, so an empty collection protects nothing, and DISTINCT
            // folds a capture that sits in several collections into one id.
            cmd.CommandText = "SELECT DISTINCT capture_id FROM collection_items;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetInt64(0));
        }

        return ids;
    }

    // ------------------------------------------------------------------ //
    // Scanning
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Capture files under the root, recursively.
    ///
    /// Hand-rolled rather than <see cref="SearchOption.AllDirectories"/> so one locked or
    /// cloud-only subfolder is recorded and skipped instead of aborting the whole enumeration —
    /// on a large library this walk can run for minutes, and losing the end of it to one bad
    /// directory would make reindex look broken.
    /// </summary>
    private static IEnumerable<string> EnumerateCaptureFiles(string rootFolder, List<string> unreadable)
    {
        var stack = new Stack<string>();
        // The walk is depth-first through an explicit stack and follows no particular order.
        // Subfolders are pushed before the current folder's files are yielded.
        stack.Push(rootFolder);

        while (stack.Count > 0)
        {
            string directory = stack.Pop();

            string[] subdirectories;
            try
            {
                subdirectories = Directory.GetDirectories(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // If listing the subfolders fails, the whole directory is skipped, including its
                // own files.
                unreadable.Add(directory);
                continue;
            }

            // The library's own folder is left out; its files are the library's, not captures.
            foreach (var subdirectory in subdirectories)
                if (!string.Equals(subdirectory, Path.Combine(rootFolder, LibraryFolderName), StringComparison.OrdinalIgnoreCase))
                    stack.Push(subdirectory);

            string[] files;
            try
            {
                files = Directory.GetFiles(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // If only the file listing fails, the subfolders already pushed are still walked.
                unreadable.Add(directory);
                continue;
            }

            foreach (var file in files)
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                // The extension is lower-cased first, so ".PNG" matches. A file with no extension
                // gives "" and is skipped.
                if (Array.IndexOf(IndexedExtensions, extension) >= 0) yield return file;
            }
        }
    }

    /// <param name="deferred">
    /// True when the file could not be read but still exists — a cloud-only placeholder. It is
    /// indexed without dimensions rather than left out, because leaving it out would have the
    /// next reconcile add it properly and call that a change.
    /// </param>
    private static SKSizeI ReadDimensions(
        string path,
        FileFacts facts,
        VideoDimensionProbe? videoDimensions,
        out bool deferred)
    {
        deferred = false;

        if (facts.IsCloudOnly)
        {
            deferred = true;
            return SKSizeI.Empty;
        }

        // A null or unreadable manifest gives Empty dimensions but is not marked deferred.
        if (string.Equals(Path.GetExtension(path), ".snapx", StringComparison.OrdinalIgnoreCase))
        {
            // Parse the manifest directly rather than loading the whole document.
            try
            {
                var manifest = SnapxFormat.ReadManifest(path);
                return manifest is null ? SKSizeI.Empty : new SKSizeI(manifest.Width, manifest.Height);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
            {
                return SKSizeI.Empty;
            }
        }

        if (string.Equals(Path.GetExtension(path), Mp4Extension, StringComparison.OrdinalIgnoreCase))
        {
            // A video answers dimensions exactly as an image does — from the file's header,
            // without decoding a frame. The probe is optional so the library shell can be built
            // where there is no player to ask (CLI, tests); a file indexed without it is left with
            // Empty dimensions rather than handed to SKCodec, which would only fail on it.
            if (videoDimensions is null)
            {
                deferred = true;
                return SKSizeI.Empty;
            }
            try
            {
                // If the probe returns false or throws, the result is Empty and not deferred. Only
                // a missing probe defers the file.
                return videoDimensions(path, out int w, out int h) ? new SKSizeI(w, h) : SKSizeI.Empty;
            }
            catch (Exception)
            {
                return SKSizeI.Empty;   // indexed with unknown dimensions
            }
        }

        // Header only, deliberately. SKBitmap.Decode would decode the whole file on the calling
        // thread and hold the entire bitmap in memory. SKCodec reads the encoded header and
        // stops.
        try
        {
            using var stream = new SKFileStream(path);
            using var codec = SKCodec.Create(stream);
            // SKCodec.Create returns null for a format it does not recognise, which gives Empty
            // dimensions.
            return codec is null ? SKSizeI.Empty : new SKSizeI(codec.Info.Width, codec.Info.Height);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The same exception carries two failures, and only one of them is a placeholder:
            // a file whose cloud content could not be brought local is deferred so it is picked
            // up once its content arrives; anything else is simply left without dimensions.
            deferred = CloudFiles.IsHydrationFailure(ex);
            return SKSizeI.Empty;
        }
    }
}
