using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Security;
using Zenrenor.Core.Storage;

namespace Zenrenor.Core.Library;

/// <summary>
/// The searchable index over the captures on disk: tags, colour flags, collections and
/// the text recognised in each one.
///
/// <para>
/// The files on disk stay the source of truth, and this database is a rebuildable cache
/// of everything that would otherwise have to be read back off them, so that search is
/// cheap.
/// </para>
/// <para>
/// Concurrency comes from SQLite's write-ahead log and not from a scheme of our own:
/// readers can search while one connection writes, and nothing in here needs a file lock.
/// </para>
/// </summary>
public sealed class LibraryIndex : IDisposable
{
    /// <summary>Data source for a database that lives only in memory.</summary>
    public const string InMemory = ":memory:";

    private readonly SqliteConnection _connection;
    private readonly IRecycleBin? _recycleBin;
    private readonly ThumbnailStore? _thumbnails;
    private readonly LibraryCrypto? _crypto;
    private readonly byte[]? _blindIndexKey;
    private readonly VideoDimensionProbe? _videoDimensions;
    private readonly object _gate = new();
    private bool _disposed;

    /// <summary>
    /// Yields the file name without its folder. The inner replace calls strip every slash and
    /// backslash from the path, and rtrim then removes those characters from the end of the path,
    /// which leaves the folder part including its last separator. Replacing that prefix with
    /// nothing leaves the name. For "C:\shots\a.png" rtrim keeps "C:\shots\" and the result is
    /// "a.png". Both separators are counted, so paths written with either style work.
    /// </summary>
    private const string FileNameExpression =
        @"replace(c.path, rtrim(c.path, replace(replace(c.path, '/', '\'), '\', '')), '')";

    private const string SelectColumns = @"SELECT c.id, c.path, c.created_utc, c.app_name, c.app_exe, c.window_title, c.url,
       c.monitor_id, c.width, c.height, c.dpi, c.bytes, c.capture_mode,
       c.has_annotations, c.favourite, c.flag, c.thumb_path, c.ocr_state, c.duration_ms,
       c.content_length, c.content_modified_ticks";

    /// <summary>
    /// Test hook run inside the gate just before the encryption migration opens its transaction, so
    /// a test can hold one process there while another finishes the same migration.
    /// </summary>
    internal static Action? TestSyncBeforeMigrationTransaction;

    /// <summary>
    /// Opens or creates the index at <paramref name="databasePath"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When <paramref name="recycleBin"/> is supplied, <see cref="Delete(long)"/> puts the
    /// file in it and removes the row only once the result says the file was removed.
    /// When it is not, <see cref="Delete(long)"/> says it cannot rather than deleting
    /// anything.
    /// </para>
    /// <para>
    /// Pass <paramref name="keyProvider"/> to store the free-text columns encrypted at rest.
    /// The blind-index FTS keys are derived from that same key, so full-text search still
    /// works. Omit it for a plain unencrypted database.
    /// </para>
    /// </remarks>
    public LibraryIndex(
        string databasePath,
        IRecycleBin? recycleBin = null,
        ThumbnailStore? thumbnails = null,
        ILibraryKeyProvider? keyProvider = null,
        VideoFrameDecoder? videoFrameDecoder = null,
        VideoDimensionProbe? videoDimensions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        _recycleBin = recycleBin;
        // The key is fetched or created once, here. The blind-index key is derived from it, so the
        // encrypted columns and the searchable tokens always come from the same secret.
        _crypto = keyProvider is null ? null : new LibraryCrypto(keyProvider.GetOrCreateKey());
        _blindIndexKey = _crypto?.DeriveBlindIndexKey();
        _videoDimensions = videoDimensions;
        // Every file-backed library gets a thumbnail store. In-memory libraries have no file
        // to find a cache file beside, so they stay without one unless a caller supplies one.
        _thumbnails = thumbnails ?? (databasePath == InMemory
            ? null
            : ThumbnailStore.BesideDatabase(databasePath, _crypto, videoFrameDecoder));

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = databasePath == InMemory ? SqliteOpenMode.Memory : SqliteOpenMode.ReadWriteCreate,
            Cache = databasePath == InMemory ? SqliteCacheMode.Shared : SqliteCacheMode.Default,
            Pooling = false,
        };

        if (databasePath != InMemory)
        {
            // The folder is created up front because SQLite creates the file but not the folders
            // on its way.
            var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        }

        _connection = new SqliteConnection(builder.ToString());
        _connection.Open();
        // When initialisation throws, the connection has to be closed here: the constructor never
        // returns, so no caller holds an instance it could dispose.
        try
        {
            Initialise(databasePath);
        }
        catch
        {
            _connection.Dispose();
            throw;
        }

        // Set only after initialisation succeeds, so an instance that exists always has a migrated
        // schema.
        DatabasePath = databasePath;
    }

    /// <summary>
    /// The pragmas and the migration are split out of the constructor so that
    /// <see cref="OpenOrRecover"/> can catch a damaged-file failure around them, quarantine the
    /// file and open a fresh library. The migration is the part that actually reads the database,
    /// so it is where a corrupt file surfaces on start.
    /// </summary>
    private void Initialise(string databasePath)
    {
        // Foreign keys are off by default on every new SQLite connection. The ON DELETE CASCADE on
        // the join tables, which RemoveRowCore relies on, does nothing without this.
        Execute("PRAGMA foreign_keys = ON;");
        if (databasePath != InMemory)
        {
            // WAL is what lets a listing window search while a worker is writing,
            // with neither of them waiting on the other.
            Execute("PRAGMA journal_mode = WAL;");
        }
        Execute("PRAGMA synchronous = NORMAL;");
        // A second process writing to the same file makes this connection wait up to five seconds
        // for the lock instead of failing at once with SQLITE_BUSY.
        Execute("PRAGMA busy_timeout = 5000;");
        // Nothing we delete should be recoverable from what we leave behind in our own
        // bookkeeping.
        Execute("PRAGMA secure_delete = ON;");

        Migrate();
    }

    // SQLITE_CORRUPT and SQLITE_NOTADB.
    private static bool IsCorruption(SqliteException ex) =>
        ex.SqliteErrorCode is 11 or 26;

    /// <summary>
    /// Opens the library index, or — when the database file exists but SQLite reports it corrupt —
    /// quarantines it and opens a fresh one, reporting the recovery rather than crashing.
    /// </summary>
    /// <remarks>
    /// What is lost is exactly what the index contains beyond the files themselves: tags, colour
    /// flags, collections and recognised text. Upsert on a later capture rebuilds the per-file rows,
    /// which is the same behaviour as first run. The damaged file is kept beside the new one
    /// (timestamped, never overwritten).
    ///
    /// Returns <see cref="LibraryRecoveryReport.None"/> in every non-corruption case. On
    /// recovery, <paramref name="recovery"/> carries a user-visible notice naming the quarantined
    /// file so the caller can surface it.
    /// </remarks>
    public static LibraryIndex OpenOrRecover(
        string databasePath,
        out LibraryRecoveryReport recovery,
        IRecycleBin? recycleBin = null,
        ThumbnailStore? thumbnails = null,
        ILibraryKeyProvider? keyProvider = null,
        VideoFrameDecoder? videoFrameDecoder = null,
        VideoDimensionProbe? videoDimensions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        try
        {
            var library = new LibraryIndex(
                databasePath,
                recycleBin,
                thumbnails,
                keyProvider,
                videoFrameDecoder,
                videoDimensions);
            recovery = LibraryRecoveryReport.None;
            return library;
        }
        catch (SqliteException ex) when (IsCorruption(ex) && databasePath != InMemory && File.Exists(databasePath))
        {
            // The constructor that failed has already disposed its connection, and pooling is off,
            // so no handle from this process still holds the file when it is moved.
            var quarantinedTo = QuarantineDamagedDatabase(databasePath);

            // A brand-new library. Anything that fails here is left to propagate rather than
            // being swallowed by another recovery pass.
            var library = new LibraryIndex(
                databasePath,
                recycleBin,
                thumbnails,
                keyProvider,
                videoFrameDecoder,
                videoDimensions);

            recovery = new LibraryRecoveryReport
            {
                Recovered = true,
                QuarantinedTo = quarantinedTo,
                Notice =
                    "The capture library's index file was damaged, so it has been rebuilt. " +
                    "Your captures themselves are untouched. Tags, colour flags and collections " +
                    "could not be carried over; the damaged file was kept at " + quarantinedTo +
                    " in case they can be recovered.",
            };
            return library;
        }
    }

    /// <summary>
    /// Moves the damaged database (and any WAL/SHM sidecars) to a uniquely named file so the
    /// replacement cannot collide with it.
    /// </summary>
    private static string QuarantineDamagedDatabase(string databasePath)
    {
        // The timestamp is in UTC with second resolution, for example
        // "index.db.corrupt-20240131-154500". The loop below makes the name unique when it has to.
        var quarantined = $"{databasePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}";

        // Two recoveries in the same second would otherwise collide; File.Move refuses to overwrite.
        var attempt = quarantined;
        var n = 2;
        // The numbering starts at 2, so a second clash in the same second gives "...-154500-2",
        // then "-3", and so on.
        while (File.Exists(attempt))
        {
            attempt = $"{quarantined}-{n}";
            n++;
        }
        quarantined = attempt;

        // Every pooled handle onto the database has to close before the file can be moved.
        SqliteConnection.ClearAllPools();

        // The main file is moved before its sidecars. When this move fails, the exception leaves
        // everything in place, and no fresh database is created beside a half-moved set.
        File.Move(databasePath, quarantined);

        // The damaged file's sidecars are useless against a fresh database and are moved with
        // it rather than deleted, in case they hold data.
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var sidecar = databasePath + suffix;
            if (File.Exists(sidecar))
            {
                try
                {
                    // Overwrite is allowed only for the sidecars, whose names derive from the
                    // quarantine name, which was just checked to be free.
                    File.Move(sidecar, quarantined + suffix, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A leftover sidecar that cannot be moved would be reattached by the very next
                    // open and could corrupt the fresh database, so it is removed rather than kept.
                    try
                    {
                        File.Delete(sidecar);
                    }
                    catch
                    {
                        // Best effort. A sidecar that is still locked will be reported as
                        // corruption again on the next open and recovered then.
                    }
                }
            }
        }

        return quarantined;
    }

    /// <summary>
    /// Where the index lives, or <see cref="InMemory"/> when there is no file behind it.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// The thumbnail cache this library evicts from, or <see langword="null"/> when it has none.
    ///
    /// <para>
    /// Exposed because evicting a cache entry is the store's job: anything that rewrites a
    /// capture's file outside <see cref="NoteFileRewritten"/> has to evict through here, or a
    /// reader is shown a preview of the file as it was before the rewrite.
    /// </para>
    /// </summary>
    public ThumbnailStore? Thumbnails => _thumbnails;

    /// <summary>The video dimension probe supplied at construction, or <see langword="null"/>.</summary>
    public VideoDimensionProbe? VideoDimensions => _videoDimensions;

    /// <summary>
    /// Raised after anything that changes what <see cref="Search"/> would return:
    /// a capture indexed, OCR finished, a tag added, a flag, a favourite, a collection
    /// membership.
    /// </summary>
    /// <remarks>
    /// Raised from whichever thread made the change, so a UI has to marshal before
    /// touching its own state.
    /// </remarks>
    public event EventHandler? Changed;

    // ---------------------------------------------------------------- writes

    /// <summary>
    /// Inserts a capture, or updates it if one already exists at that path.
    /// Path is the natural key — there is no other stable identity for a file on disk.
    /// </summary>
    /// <returns>The row's id.</returns>
    public long Upsert(CaptureRecord record)
    {
        // A null record fails before the gate is taken and before a transaction is opened.
        ArgumentNullException.ThrowIfNull(record);

        lock (_gate)
        {
            using var tx = _connection.BeginTransaction();
            var id = UpsertCore(tx, record);
            tx.Commit();
            // Raised while still holding the gate, so a handler that calls back into this index on
            // the same thread re-enters the lock; one on another thread waits until this write has
            // finished.
            RaiseChanged();
            return id;
        }
    }

    /// <summary>
    /// Indexes a batch in one transaction. Returns how many rows were written.
    /// </summary>
    public int UpsertRange(System.Collections.Generic.IEnumerable<CaptureRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        var count = 0;
        lock (_gate)
        {
            using var tx = _connection.BeginTransaction();
            foreach (var record in records)
            {
                UpsertCore(tx, record);
                count++;
            }
            tx.Commit();
        }

        // An empty batch commits an empty transaction but raises nothing, because nothing a search
        // returns has changed.
        if (count > 0) RaiseChanged();
        return count;
    }

    private long UpsertCore(SqliteTransaction tx, CaptureRecord record)
    {
        // The path is made absolute before lookup, so the same file reached by a relative path and
        // by a full path maps to one row, not two under the unique path index.
        var path = NormalisePath(record.Path);

        // Read BEFORE the write that changes what the row says, so the stamp compared is the
        // one recorded for the file as it was.
        var existingId = FindIdByPath(tx, path);
        // Stat the file first, then compare it with the recorded stamp. A new row has nothing
        // recorded, so it is never treated as stale.
        var onDisk = ContentStamp.Of(path);
        var recorded = existingId.HasValue ? ReadStamp(tx, existingId.Value) : ContentStamp.Unknown;

        // The text the capture's own recorded stamp no longer describes.
        var staleText = existingId is not null && onDisk.Differs(recorded);

        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            if (existingId is null)
            {
                // Only an INSERT sets favourite, flag and OCR state from the record. On an UPDATE
                // they keep what is already stored.
                cmd.CommandText = @"INSERT INTO captures(
  path, created_utc, app_name, app_exe, window_title, url, monitor_id,
  width, height, dpi, bytes, capture_mode, has_annotations,
  favourite, flag, thumb_path, ocr_state, duration_ms,
  content_length, content_modified_ticks)
VALUES(
  $path, $created, $app, $exe, $title, $url, $monitor,
  $width, $height, $dpi, $bytes, $mode, $annotated,
  $favourite, $flag, $thumb, $ocr, $duration,
  $length, $ticks);";
                cmd.Parameters.AddWithValue("$path", path);
                cmd.Parameters.AddWithValue("$favourite", record.Favourite ? 1 : 0);
                cmd.Parameters.AddWithValue("$flag", (int)record.Flag);
                // A new row takes its OCR state from the record. This is how Duplicate queues its
                // copy by passing Pending.
                cmd.Parameters.AddWithValue("$ocr", ToDbState(record.OcrState));
            }
            else
            {
                // Tags, flag, favourite and collections are deliberately NOT touched
                // here, or re-indexing a file would wipe what the person did to it.
                cmd.CommandText = @"UPDATE captures SET
  created_utc = $created, app_name = $app, app_exe = $exe,
  window_title = $title, url = $url, monitor_id = $monitor,
  width = $width, height = $height, dpi = $dpi, bytes = $bytes,
  capture_mode = $mode, has_annotations = $annotated,
  thumb_path = $thumb, duration_ms = $duration,
  content_length = $length, content_modified_ticks = $ticks
WHERE id = $id;";
                cmd.Parameters.AddWithValue("$id", existingId.Value);
            }

            // When the file is not reachable, the stamp already recorded is kept rather than
            // replaced by a value nobody measured.
            cmd.Parameters.AddWithValue("$length",
                onDisk.IsKnown ? onDisk.Length : OrNull(recorded.Length, recorded.IsKnown));
            cmd.Parameters.AddWithValue("$ticks",
                onDisk.IsKnown ? onDisk.ModifiedTicksUtc : OrNull(recorded.ModifiedTicksUtc, recorded.IsKnown));

            cmd.Parameters.AddWithValue("$created", Iso(record.CreatedUtc));
            cmd.Parameters.AddWithValue("$app", (object?)record.AppName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$exe", (object?)record.AppExecutable ?? DBNull.Value);
            // Empty and null titles and URLs are both stored as NULL, with no ciphertext of an
            // empty string. ReadRecord gives null back for either.
            cmd.Parameters.AddWithValue("$title", EncryptedNullableTextOrPlain(record.WindowTitle));
            cmd.Parameters.AddWithValue("$url", EncryptedNullableTextOrPlain(record.Url));
            cmd.Parameters.AddWithValue("$monitor", (object?)record.MonitorId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$width", record.Width);
            cmd.Parameters.AddWithValue("$height", record.Height);
            cmd.Parameters.AddWithValue("$dpi", record.Dpi);
            cmd.Parameters.AddWithValue("$bytes", record.Bytes);
            // The mode is stored by enum name, so renaming a CaptureMode member makes ReadRecord
            // fall back to Image for rows written under the old name.
            cmd.Parameters.AddWithValue("$mode", record.Mode.ToString());
            cmd.Parameters.AddWithValue("$annotated", record.HasAnnotations ? 1 : 0);
            cmd.Parameters.AddWithValue("$thumb", (object?)record.ThumbPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$duration", (object?)record.DurationMs ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        long id;
        if (existingId is not null)
        {
            id = existingId.Value;
        }
        else
        {
            // SQLite's own account of what it just assigned.
            using var idCmd = _connection.CreateCommand();
            idCmd.Transaction = tx;
            // Read on the same connection and inside the transaction straight after the INSERT.
            // The gate keeps any other insert from running in between.
            idCmd.CommandText = "SELECT last_insert_rowid();";
            id = Convert.ToInt64(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        if (record.Tags.Count > 0)
        {
            // Tags are only ever added here, never removed. A tag the person took off stays off
            // unless the record carries it again.
            foreach (var tag in record.Tags) AttachTag(tx, id, tag);
        }

        if (staleText)
        {
            // The text is no longer TRUE of the file: it would keep matching on words this
            // capture is no longer about.
            PurgeRecognisedTextCore(tx, id, refreshTextIndex: false);

            // A cached thumbnail would keep showing the file being replaced.
            EvictThumbnail(path);
        }

        // For stale text, a null OcrText becomes an empty string, which clears the old words from
        // search. Otherwise null keeps whatever text the mirror already holds, for example when a
        // re-index of an unchanged file arrives without text.
        RefreshTextIndex(tx, id,
            newOcrText: staleText ? record.OcrText ?? string.Empty : record.OcrText,
            newTranscriptText: null);
        return id;
    }

    /// <summary>
    /// There is no measured value to store where a capture predates stamping. Rather than
    /// invent a length of zero, the value is only stored with the flag that says it was measured.
    /// </summary>
    private static object OrNull(long value, bool known) => known ? value : DBNull.Value;

    private ContentStamp ReadStamp(SqliteTransaction? tx, long captureId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT content_length, content_modified_ticks FROM captures WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", captureId);

        using var reader = cmd.ExecuteReader();
        // NULL stamp columns are read back as zero. ContentStamp decides how a zero stamp
        // compares, and a row with no row at all gives Unknown.
        return reader.Read()
            ? new ContentStamp(
                reader.IsDBNull(0) ? 0 : reader.GetInt64(0),
                reader.IsDBNull(1) ? 0 : reader.GetInt64(1))
            : ContentStamp.Unknown;
    }

    /// <summary>
    /// Drops a cached thumbnail, best-effort: a failed eviction costs a stale <i>preview</i>,
    /// which is a smaller loss than failing the write that made it necessary.
    /// </summary>
    private void EvictThumbnail(string path)
    {
        try
        {
            // A library with no thumbnail store has nothing to evict.
            _thumbnails?.Invalidate(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A cache file that cannot be removed is stale metadata; the capture
            // itself is untouched and nothing here depends on the eviction.
        }
    }

    /// <summary>The row for <paramref name="id"/>, or <see langword="null"/> if it does not exist.</summary>
    public CaptureRecord? Get(long id)
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = SelectColumns + " FROM captures c WHERE c.id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;
            var record = ReadRecord(reader);
            // The reader is closed before the tag query, because this connection cannot run that
            // second command while this reader is still open.
            reader.Close();
            return WithTags(record);
        }
    }

    /// <summary>
    /// The row for the capture at <paramref name="path"/>, or <see langword="null"/>.
    /// Cheaper than <see cref="Search"/>, because nothing is filtered or counted.
    /// </summary>
    public CaptureRecord? GetByPath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = SelectColumns + " FROM captures c WHERE c.path = $path;";
            // Normalised the same way Upsert stores paths, or a relative path would never match
            // its row.
            cmd.Parameters.AddWithValue("$path", NormalisePath(path));
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;
            var record = ReadRecord(reader);
            reader.Close();
            return WithTags(record);
        }
    }

    private CaptureRecord WithTags(CaptureRecord record)
    {
        // One lookup rather than a parallel copy of the tag query: AttachTags already
        // batches by the set of ids it is handed, so a single row costs the same as ten.
        return AttachTags([record])[0];
    }

    /// <summary>How many rows are indexed at all, regardless of any filter.</summary>
    public int Count()
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM captures;";
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    // ----------------------------------------------------------------- reads

    /// <summary>
    /// Searches the index. Filters combine with AND: each one narrows the set.
    /// Tags match case-insensitively.
    /// </summary>
    public IReadOnlyList<CaptureRecord> Search(LibraryQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            BuildSearch(cmd, query, countOnly: false);
            var list = new List<CaptureRecord>();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read()) list.Add(ReadRecord(reader));
            }
            return AttachTags(list);
        }
    }

    /// <summary>How many rows match the query's filters, without reading any of them.</summary>
    public int CountMatching(LibraryQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            BuildSearch(cmd, query, countOnly: true);
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Every application that has produced a capture, most used first.</summary>
    public IReadOnlyList<string> Applications()
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"SELECT app_name FROM captures
WHERE app_name IS NOT NULL AND app_name <> ''
GROUP BY app_name ORDER BY COUNT(*) DESC, app_name;";
            var list = new List<string>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(reader.GetString(0));
            return list;
        }
    }

    private void BuildSearch(SqliteCommand command, LibraryQuery query, bool countOnly)
    {
        var sql = new StringBuilder();
        sql.Append(countOnly ? "SELECT COUNT(*)" : SelectColumns);
        sql.Append(" FROM captures c");

        if (query.CollectionId is { } collectionId)
        {
            // An inner join, so a collection filter also restricts the rows to that collection's
            // members. It also makes ci.position available to the ORDER BY.
            sql.Append(" JOIN collection_items ci ON ci.capture_id = c.id AND ci.collection_id = $collection");
            command.Parameters.AddWithValue("$collection", collectionId);
        }

        var where = new List<string>();
        if (query.HasText)
        {
            // A null result means the text has no token to match. With a blind-index key the built
            // query is made of keyed tokens, the same form the index stores.
            var match = FtsQuery.Build(query.Text, _blindIndexKey);
            if (match is null)
            {
                // Punctuation-only text has no searchable token of its own and is
                // what sends FTS5 into a syntax error, so it is a plain substring match.
                where.Add(FileNameExpression + @" LIKE $like ESCAPE '\'");
                // Substring match on the file name only. Window titles and recognised text cannot
                // be searched this way, because they may be stored encrypted.
                command.Parameters.AddWithValue("$like", FtsQuery.LikePattern(query.Text));
            }
            else
            {
                where.Add(@"(c.id IN (SELECT rowid FROM capture_text WHERE capture_text MATCH $match)
 OR " + FileNameExpression + @" LIKE $like ESCAPE '\')");
                command.Parameters.AddWithValue("$match", match);
                command.Parameters.AddWithValue("$like", FtsQuery.LikePattern(query.Text));
            }
        }

        if (query.From is { } from)
        {
            where.Add("c.created_utc >= $from");
            // Both ends of the range are inclusive. Iso gives every stored value the same
            // fixed-width text form, so the string comparison matches time order.
            command.Parameters.AddWithValue("$from", Iso(from));
        }

        if (query.To is { } to)
        {
            where.Add("c.created_utc <= $to");
            command.Parameters.AddWithValue("$to", Iso(to));
        }

        if (!string.IsNullOrWhiteSpace(query.AppName))
        {
            where.Add("c.app_name = $app");
            // An exact, case-sensitive match on the stored application name.
            command.Parameters.AddWithValue("$app", query.AppName);
        }

        if (query.Flag is { } flag)
        {
            where.Add("c.flag = $flagValue");
            command.Parameters.AddWithValue("$flagValue", (int)flag);
        }

        if (query.Favourite is { } favourite)
        {
            where.Add("c.favourite = $favouriteValue");
            command.Parameters.AddWithValue("$favouriteValue", favourite ? 1 : 0);
        }

        if (query.HasAnnotations is { } annotated)
        {
            where.Add("c.has_annotations = $annotatedValue");
            command.Parameters.AddWithValue("$annotatedValue", annotated ? 1 : 0);
        }

        if (query.Mode is { } mode)
        {
            where.Add("c.capture_mode = $modeValue");
            command.Parameters.AddWithValue("$modeValue", mode.ToString());
        }

        if (!string.IsNullOrWhiteSpace(query.Extension))
        {
            where.Add(@"lower(c.path) LIKE $ext ESCAPE '\'");
            // Matches the path's ending, so "png", ".png" and ".PNG" all give "%.png". The pattern
            // does not escape underscore or percent inside the extension itself.
            command.Parameters.AddWithValue(
                "$ext", "%." + query.Extension.TrimStart('.').ToLowerInvariant());
        }

        if (query.MinWidth is { } minWidth)
        {
            where.Add("c.width >= $minWidth");
            command.Parameters.AddWithValue("$minWidth", minWidth);
        }

        if (query.MaxWidth is { } maxWidth)
        {
            where.Add("c.width <= $maxWidth");
            command.Parameters.AddWithValue("$maxWidth", maxWidth);
        }

        if (query.MinHeight is { } minHeight)
        {
            where.Add("c.height >= $minHeight");
            command.Parameters.AddWithValue("$minHeight", minHeight);
        }

        if (query.MaxHeight is { } maxHeight)
        {
            where.Add("c.height <= $maxHeight");
            command.Parameters.AddWithValue("$maxHeight", maxHeight);
        }

        // Tag names use COLLATE NOCASE in the schema, so the equality below ignores case.
        if (query.Tags is { Count: > 0 })
        {
            // AND, not IN: a capture counts only if it carries every tag asked for.
            for (var i = 0; i < query.Tags.Count; i++)
            {
                // One parameter per tag ($tag0, $tag1, …), so the count of requested tags is not
                // bounded by anything but SQLite's own parameter limit.
                var parameter = "$tag" + i.ToString(CultureInfo.InvariantCulture);
                where.Add(@"EXISTS (SELECT 1 FROM capture_tags ct JOIN tags t ON t.id = ct.tag_id
        WHERE ct.capture_id = c.id AND t.name = " + parameter + ")");
                command.Parameters.AddWithValue(parameter, query.Tags[i]);
            }
        }

        if (where.Count > 0) sql.Append(" WHERE ").Append(string.Join(" AND ", where));

        if (!countOnly)
        {
            var direction = query.Descending ? "DESC" : "ASC";
            // An unrecognised sort, and Relevance inside a collection, order by collection
            // position when there is a collection. Without one they order by creation time.
            // Position is always ascending, whatever Descending says.
            var order = query.Sort switch
            {
                LibrarySort.Name => "c.path " + direction,
                LibrarySort.Size => "c.bytes " + direction,
                LibrarySort.Dimensions => "(c.width * c.height) " + direction,
                LibrarySort.Application => "c.app_name " + direction + ", c.created_utc DESC",
                // Relevance only means anything with a query; without one it is newest first.
                LibrarySort.Relevance when query.CollectionId is null => "c.created_utc " + direction,
                _ => query.CollectionId is not null
                    ? "ci.position ASC"
                    : "c.created_utc " + direction,
            };

            // Id is the last sort key, so rows that tie on the main key still come back in a fixed
            // order and paging neither skips nor repeats them.
            sql.Append(" ORDER BY ").Append(order).Append(", c.id ").Append(direction);
            sql.Append(" LIMIT $limit OFFSET $offset;");
            // In SQLite a LIMIT of -1 means no limit, so a zero or negative Limit returns every
            // row. A negative offset is raised to zero.
            command.Parameters.AddWithValue("$limit", query.Limit <= 0 ? -1 : query.Limit);
            command.Parameters.AddWithValue("$offset", Math.Max(0, query.Offset));
        }
        else
        {
            sql.Append(';');
        }

        command.CommandText = sql.ToString();
    }

    // ------------------------------------------------------------ organising

    /// <summary>Attaches a tag. Attaching one already present is not an error.</summary>
    public void AddTag(long captureId, string tag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        lock (_gate)
        {
            using (var tx = _connection.BeginTransaction())
            {
                AttachTag(tx, captureId, tag);
                RefreshTextIndex(tx, captureId);
                tx.Commit();
                // Runs after the commit and still inside the gate. The file write reads the
                // committed tags in a transaction of its own, and SQLite allows only one open
                // transaction per connection at a time.
                SyncMetadataToFile(captureId);
            }
        }
        RaiseChanged();
    }

    /// <summary>Attaches several tags to one capture in a single transaction.</summary>
    public void AddTags(long captureId, IEnumerable<string> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);

        // Blank and null names are dropped before the lock is taken, so a list with nothing usable
        // in it writes nothing and raises nothing.
        var wanted = tags
            .Select(t => t?.Trim())
            .Where(t => !string.IsNullOrEmpty(t))
            .ToList();
        if (wanted.Count == 0) return;

        lock (_gate)
        {
            using (var tx = _connection.BeginTransaction())
            {
                foreach (var tag in wanted) AttachTag(tx, captureId, tag!);
                RefreshTextIndex(tx, captureId);
                tx.Commit();
            }
            SyncMetadataToFile(captureId);
        }
        RaiseChanged();
    }

    /// <summary>Detaches a tag. The tag itself survives if other captures still carry it.</summary>
    public void RemoveTag(long captureId, string tag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        lock (_gate)
        {
            using (var tx = _connection.BeginTransaction())
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"DELETE FROM capture_tags
WHERE capture_id = $id
  AND tag_id IN (SELECT id FROM tags WHERE name = $name);";
                    cmd.Parameters.AddWithValue("$id", captureId);
                    // Trimmed to match the way AttachTag stores names. The comparison ignores case
                    // because of the NOCASE collation.
                    cmd.Parameters.AddWithValue("$name", tag.Trim());
                    cmd.ExecuteNonQuery();
                }
                RefreshTextIndex(tx, captureId);
                tx.Commit();
                SyncMetadataToFile(captureId);
            }
        }
        RaiseChanged();
    }

    /// <summary>
    /// Writes the capture's current tags, flag, favourite and collections through to
    /// the file when the format supports embedded metadata; unsupported extensions
    /// are a silent no-op. Called after every local metadata mutation so the file
    /// follows the index without waiting for the next ingestion pass.
    /// </summary>
    private void SyncMetadataToFile(long captureId)
    {
        try
        {
            var path = PathOf(captureId);
            if (path is null) return;
            if (!CaptureFileTags.Supports(path)) return;

            // A transaction of its own, so the new stamp and the rollback on failure cover only
            // this sync, never the caller's change. Every caller has committed its own transaction
            // before this runs.
            using var tx = _connection.BeginTransaction();
            var metadata = new CaptureFileMetadata
            {
                Tags = CaptureTagNames(tx, captureId).ToList(),
                Flag = FlagOf(tx, captureId),
                Favourite = FavouriteOf(tx, captureId),
                Collections = CollectionNamesOf(tx, captureId),
            };

            // A false result means the file was not rewritten. Rolling back leaves the stamp
            // describing the file as it still is.
            if (!CaptureFileTags.WriteAll(path, metadata))
            {
                tx.Rollback();
                return;
            }

            // The write just changed the file, so its new stamp is recorded before anything
            // else mistakes the rewrite for an outside change.
            var written = ContentStamp.Of(path);
            // The new stamp is recorded only if the file could be stat'ed again. Otherwise the old
            // stamp stays, and the next check treats the file as changed.
            if (written.IsKnown)
            {
                using var stamp = _connection.CreateCommand();
                stamp.Transaction = tx;
                stamp.CommandText = @"UPDATE captures SET content_length = $length, content_modified_ticks = $ticks
WHERE id = $id;";
                stamp.Parameters.AddWithValue("$length", written.Length);
                stamp.Parameters.AddWithValue("$ticks", written.ModifiedTicksUtc);
                stamp.Parameters.AddWithValue("$id", captureId);
                stamp.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch (Exception)
        {
            // A failed metadata sync must never abort the user's operation.
        }
    }

    private void SyncMetadataToFiles(IEnumerable<long> captureIds)
    {
        foreach (var id in captureIds)
            SyncMetadataToFile(id);
    }

    /// <summary>
    /// Renames a tag. When <paramref name="to"/> already exists its memberships survive
    /// and <paramref name="from"/> disappears, and the union of the two tag sets is
    /// what every affected file receives.
    /// </summary>
    public void RenameTag(string from, string to)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentException.ThrowIfNullOrWhiteSpace(to);
        lock (_gate)
        {
            using (var tx = _connection.BeginTransaction())
            {
                // Read before the rename: once it happens the old name no longer
                // matches, and the captures that carried the tag would be unknowable.
                var affected = CaptureIdsWithTag(tx, from);

                // The rename would break the unique index on tag names when the target exists, so
                // the two tags are merged: memberships move to the target and the source row is
                // deleted, its capture_tags rows going with it through the cascade.
                if (TagId(tx, to) is { } existing && existing != TagId(tx, from))
                {
                    // OR IGNORE, because some affected captures may already carry the target.
                    using (var cmd = _connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT OR IGNORE INTO capture_tags(capture_id, tag_id)
SELECT ct.capture_id, $target FROM capture_tags ct
JOIN tags t ON t.id = ct.tag_id WHERE t.name = $from;";
                        cmd.Parameters.AddWithValue("$target", existing);
                        cmd.Parameters.AddWithValue("$from", from.Trim());
                        cmd.ExecuteNonQuery();
                    }
                    using var del = _connection.CreateCommand();
                    del.Transaction = tx;
                    del.CommandText = "DELETE FROM tags WHERE name = $from;";
                    del.Parameters.AddWithValue("$from", from.Trim());
                    del.ExecuteNonQuery();
                }
                else
                {
                    using var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    // No target yet, so the row keeps its id and every capture_tags link stays
                    // valid.
                    cmd.CommandText = "UPDATE tags SET name = $to WHERE name = $from;";
                    cmd.Parameters.AddWithValue("$to", to.Trim());
                    cmd.Parameters.AddWithValue("$from", from.Trim());
                    cmd.ExecuteNonQuery();
                }

                // Each affected capture's search row holds the tag names as text, so each one is
                // rewritten with the new name.
                foreach (var captureId in affected) RefreshTextIndex(tx, captureId);

                tx.Commit();
                SyncMetadataToFiles(affected);
            }
        }
        RaiseChanged();
    }

    /// <summary>Removes a tag from every capture and deletes the tag itself.</summary>
    public void DeleteTag(string tag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        lock (_gate)
        {
            using (var tx = _connection.BeginTransaction())
            {
                // Read before the delete. The cascade removes the links, and after that nothing
                // says which captures carried the tag.
                var affected = CaptureIdsWithTag(tx, tag);

                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM tags WHERE name = $name;";
                    cmd.Parameters.AddWithValue("$name", tag.Trim());
                    cmd.ExecuteNonQuery();
                }

                foreach (var captureId in affected) RefreshTextIndex(tx, captureId);

                tx.Commit();
                SyncMetadataToFiles(affected);
            }
        }
        RaiseChanged();
    }

    /// <summary>Every tag in the library with how many captures carry it. <paramref name="prefix"/> narrows by name.</summary>
    public IReadOnlyList<TagCount> Tags(string? prefix = null)
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = string.IsNullOrWhiteSpace(prefix)
                ? @"SELECT t.id, t.name, COUNT(ct.capture_id)
FROM tags t LEFT JOIN capture_tags ct ON ct.tag_id = t.id
GROUP BY t.id, t.name ORDER BY COUNT(ct.capture_id) DESC, t.name;"
                : @"SELECT t.id, t.name, COUNT(ct.capture_id)
FROM tags t LEFT JOIN capture_tags ct ON ct.tag_id = t.id
WHERE t.name LIKE $prefix ESCAPE '\'
GROUP BY t.id, t.name ORDER BY COUNT(ct.capture_id) DESC, t.name;";
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                // The leading % is trimmed from the substring pattern, so this is a prefix match.
                // The pattern's escaping keeps % and _ in the typed prefix literal.
                cmd.Parameters.AddWithValue("$prefix", FtsQuery.LikePattern(prefix!).TrimStart('%'));
            }

            var list = new List<TagCount>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Tags with no captures still appear, with a count of 0, because of the LEFT JOIN.
                list.Add(new TagCount
                {
                    Id = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    Count = reader.GetInt32(2),
                });
            }
            return list;
        }
    }

    /// <summary>Sets a capture's colour flag. <see cref="ColourFlag.None"/> clears it.</summary>
    public void SetFlag(long captureId, ColourFlag flag)
    {
        lock (_gate)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "UPDATE captures SET flag = $flag WHERE id = $id;";
                cmd.Parameters.AddWithValue("$flag", (int)flag);
                cmd.Parameters.AddWithValue("$id", captureId);
                cmd.ExecuteNonQuery();
            }
        }

        // The lock is taken a second time for the file sync. Another writer may run in between,
        // and the sync then writes whatever state it finds.
        lock (_gate)
        {
            SyncMetadataToFile(captureId);
        }
        RaiseChanged();
    }

    /// <summary>Marks or unmarks a capture as a favourite.</summary>
    public void SetFavourite(long captureId, bool favourite)
    {
        lock (_gate)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "UPDATE captures SET favourite = $value WHERE id = $id;";
                cmd.Parameters.AddWithValue("$value", favourite ? 1 : 0);
                cmd.Parameters.AddWithValue("$id", captureId);
                cmd.ExecuteNonQuery();
            }
        }

        lock (_gate)
        {
            SyncMetadataToFile(captureId);
        }
        RaiseChanged();
    }

    /// <summary>Records whether a capture carries annotations, feeding <see cref="LibraryQuery.HasAnnotations"/>.</summary>
    public void SetHasAnnotations(long captureId, bool hasAnnotations)
    {
        lock (_gate)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "UPDATE captures SET has_annotations = $value WHERE id = $id;";
                cmd.Parameters.AddWithValue("$value", hasAnnotations ? 1 : 0);
                cmd.Parameters.AddWithValue("$id", captureId);
                cmd.ExecuteNonQuery();
            }
        }
        // There is no file sync, because annotations are not among the metadata written into the
        // file.
        RaiseChanged();
    }

    /// <summary>
    /// Records where a capture's thumbnail was written. Null records that none exists.
    /// </summary>
    public void SetThumbnail(long captureId, string? thumbPath)
    {
        // This only changes the row. Nothing is raised, since a thumbnail path does not affect
        // what Search returns.
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE captures SET thumb_path = $value WHERE id = $id;";
            cmd.Parameters.AddWithValue("$value", (object?)thumbPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", captureId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Creates a named collection and returns its id. Creating one that already exists returns the existing id.</summary>
    public long CreateCollection(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"INSERT INTO collections(name) VALUES($name)
ON CONFLICT(name) DO UPDATE SET name = excluded.name
RETURNING id;";
            cmd.Parameters.AddWithValue("$name", name.Trim());
            var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            RaiseChanged();
            return id;
        }
    }

    /// <summary>Renames a collection.</summary>
    public void RenameCollection(long id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE collections SET name = $name WHERE id = $id;";
            cmd.Parameters.AddWithValue("$name", name.Trim());
            cmd.Parameters.AddWithValue("$id", id);
            // Renaming to a name another collection already has, in any case, fails on the unique
            // index and throws.
            cmd.ExecuteNonQuery();
        }
        RaiseChanged();
    }

    /// <summary>Deletes a collection. The captures in it are untouched.</summary>
    public void DeleteCollection(long id)
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM collections WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        RaiseChanged();
    }

    /// <summary>Adds a capture to a collection. Adding one already present is not an error.</summary>
    public void AddToCollection(long collectionId, long captureId)
    {
        lock (_gate)
        {
            using (var cmd = _connection.CreateCommand())
            {
                // The new member goes to the end: its position is one past the current largest, or
                // 0 for an empty collection. Adding a member that is already present keeps its
                // position.
                cmd.CommandText = @"INSERT OR IGNORE INTO collection_items(collection_id, capture_id, position)
VALUES($collection, $capture,
       COALESCE((SELECT MAX(position) + 1 FROM collection_items
                 WHERE collection_id = $collection), 0));";
                cmd.Parameters.AddWithValue("$collection", collectionId);
                cmd.Parameters.AddWithValue("$capture", captureId);
                cmd.ExecuteNonQuery();
            }
        }

        lock (_gate)
        {
            SyncMetadataToFile(captureId);
        }
        RaiseChanged();
    }

    /// <summary>Removes a capture from a collection.</summary>
    public void RemoveFromCollection(long collectionId, long captureId)
    {
        lock (_gate)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = @"DELETE FROM collection_items
WHERE collection_id = $collection AND capture_id = $capture;";
                cmd.Parameters.AddWithValue("$collection", collectionId);
                cmd.Parameters.AddWithValue("$capture", captureId);
                cmd.ExecuteNonQuery();
            }
        }

        lock (_gate)
        {
            SyncMetadataToFile(captureId);
        }
        RaiseChanged();
    }

    /// <summary>Every collection in the library, with how many captures each holds.</summary>
    public IReadOnlyList<CaptureCollection> Collections()
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"SELECT c.id, c.name, COUNT(ci.capture_id)
FROM collections c LEFT JOIN collection_items ci ON ci.collection_id = c.id
GROUP BY c.id, c.name ORDER BY c.name;";

            var list = new List<CaptureCollection>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new CaptureCollection
                {
                    Id = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    Count = reader.GetInt32(2),
                });
            }
            return list;
        }
    }

    // ---------------------------------------------------------- recognition

    /// <summary>
    /// The next captures waiting for text recognition, newest first, up to
    /// <paramref name="limit"/>. This is the work queue the background recogniser drains,
    /// and it survives a restart because it is the database rather than memory.
    ///
    /// <para>
    /// <paramref name="exclude"/> removes ids from that allowance rather than merely filtering
    /// them out afterwards, so ids a caller is still working on do not shrink the batch.
    /// </para>
    /// </summary>
    public IReadOnlyList<CaptureRecord> PendingRecognition(
        int limit,
        IReadOnlySet<long>? exclude = null)
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = SelectColumns + @"
FROM captures c
WHERE c.ocr_state = 'pending'
ORDER BY c.created_utc DESC
LIMIT $limit;";
            // The query over-fetches by the size of the exclude set, so that after those ids are
            // skipped up to limit rows are still left. For example, limit 10 with 3 excluded reads
            // 13 rows.
            cmd.Parameters.AddWithValue("$limit", limit + (exclude?.Count ?? 0));

            var list = new List<CaptureRecord>();
            using var reader = cmd.ExecuteReader();
            // Stops as soon as limit rows are collected. A limit of zero or less returns an empty
            // list.
            while (reader.Read() && list.Count < limit)
            {
                var candidate = ReadRecord(reader);
                if (exclude is null || !exclude.Contains(candidate.Id)) list.Add(candidate);
            }
            return list;
        }
    }

    /// <summary>How many captures still await recognition. Cheap: one indexed count.</summary>
    public int PendingRecognitionCount()
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM captures WHERE ocr_state = 'pending';";
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Records what a capture says, replacing any earlier reading of it.
    /// The flattened column feeds full-text search; the word boxes are kept so overlays
    /// can be laid back over the picture.
    /// </summary>
    public void SetRecognisedText(long captureId, RecognisedText text, ContentStamp readFrom = default)
    {
        ArgumentNullException.ThrowIfNull(text);

        lock (_gate)
        {
            // Checked before the write, against the file as it is now rather than the one the
            // words were computed from. A mismatch means the picture on disk is not the one
            // recognised: the words are discarded and the state driven back to pending, so the
            // capture is read again rather than left in a 'done' state whose text belongs to a
            // different picture.
            if (readFrom.IsKnown)
            {
                // A capture whose row was deleted while recognition ran is dropped without a word.
                var path = PathOf(captureId);
                if (path is null) return;
                if (ContentStamp.Of(path).Differs(readFrom))
                {
                    using var stale = _connection.BeginTransaction();
                    // Sent back to pending so PendingRecognition picks it up again. Nothing else
                    // is written, and no event is raised.
                    SetOcrStateCore(stale, captureId, OcrState.Pending);
                    stale.Commit();
                    return;
                }
            }

            using (var tx = _connection.BeginTransaction())
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO capture_ocr(capture_id, language, recognised_utc, words_json)
VALUES($id, $language, $when, $words)
ON CONFLICT(capture_id) DO UPDATE SET
  language = excluded.language,
  recognised_utc = excluded.recognised_utc,
  words_json = excluded.words_json;";
                    cmd.Parameters.AddWithValue("$id", captureId);
                    cmd.Parameters.AddWithValue("$language", (object?)text.Language ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$when", Iso(DateTimeOffset.UtcNow));
                    cmd.Parameters.AddWithValue(
                        "$words",
                        EncryptedTextOrPlain(RecognisedWordJson.Serialise(text.Words)));
                    cmd.ExecuteNonQuery();
                }

                SetOcrStateCore(tx, captureId, OcrState.Done);

                if (readFrom.IsKnown)
                {
                    // Remembered against the file the words were computed from, so a later
                    // re-index of that same file does not throw the work away.
                    using var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    // Writes the stamp the caller measured, not a fresh stat, so the stamp matches
                    // the exact file the words were read from.
                    cmd.CommandText = @"UPDATE captures SET content_length = $length, content_modified_ticks = $ticks
WHERE id = $id;";
                    cmd.Parameters.AddWithValue("$length", readFrom.Length);
                    cmd.Parameters.AddWithValue("$ticks", readFrom.ModifiedTicksUtc);
                    cmd.Parameters.AddWithValue("$id", captureId);
                    cmd.ExecuteNonQuery();
                }

                // Replaces only the OCR text. The transcript column stays as it is, because its
                // parameter is left null.
                RefreshTextIndex(tx, captureId, newOcrText: text.Text);
                tx.Commit();
            }
        }

        RaiseChanged();
    }

    /// <summary>Records that recognition has run (or failed) for a capture without changing its text.</summary>
    public void SetOcrState(long captureId, OcrState state)
    {
        lock (_gate)
        {
            using var tx = _connection.BeginTransaction();
            SetOcrStateCore(tx, captureId, state);
            // Nothing is raised. A state change alone does not alter the text Search matches.
            tx.Commit();
        }
    }

    /// <summary>
    /// Replaces a recording's spoken-word text and refreshes its search row.
    ///
    /// <para>
    /// Stored in its own column of the search mirror rather than in <c>ocr_text</c>: the
    /// recognition queue owns <c>ocr_text</c> and <see cref="PurgeRecognisedText"/> clears
    /// it outright, which would take the transcript with it, and <see cref="RecognisedText"/>
    /// reads <c>ocr_text</c> back as the flat text aligned to word boxes.
    /// </para>
    /// </summary>
    public void SetTranscriptText(long captureId, string? text)
    {
        lock (_gate)
        {
            using var tx = _connection.BeginTransaction();
            // A null text is turned into an empty string, which clears the transcript. Passing
            // null straight through would keep the old one.
            RefreshTextIndex(tx, captureId, newTranscriptText: text ?? string.Empty);
            tx.Commit();
        }
        RaiseChanged();
    }

    /// <summary>
    /// Path-keyed form of <see cref="SetTranscriptText(long,string?)"/> for a caller that has
    /// no id in hand. Returns false when no row exists yet, so the caller can retry after a
    /// rescan rather than silently dropping the text.
    /// </summary>
    public bool SetTranscriptText(string capturePath, string? text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
        var record = GetByPath(capturePath);
        // The row is looked up in one lock and written in another, so if it is deleted in between
        // the write becomes a no-op and the method still returns true.
        if (record is null) return false;
        SetTranscriptText(record.Id, text);
        return true;
    }

    /// <summary>
    /// Discards what has been recognised from a capture's picture and sends it back for
    /// another read. Called once a redaction has been saved, so that text read before the
    /// redaction does not stay searchable.
    /// </summary>
    /// <remarks>
    /// <see cref="PurgeOutcome.ComesBackOnNextPass"/> is <see langword="true"/> when the file on
    /// disk is still the one the text was recorded against, so the next recognition pass will
    /// read the same words again; the outcome then carries a warning saying so.
    /// </remarks>
    public PurgeOutcome PurgeRecognisedText(long captureId)
    {
        string? path;
        bool comesBack;
        lock (_gate)
        {
            path = PathOf(captureId);
            if (path is null) return PurgeOutcome.NotFound;

            // Checked before the purge, against the stamp recorded for the row.
            comesBack = SourceWouldReproduceIt(path, ReadStamp(null, captureId));

            using var tx = _connection.BeginTransaction();
            PurgeRecognisedTextCore(tx, captureId, refreshTextIndex: true);
            tx.Commit();
        }

        // A cached thumbnail would otherwise keep showing the picture as it was.
        EvictThumbnail(path);
        RaiseChanged();

        return new PurgeOutcome
        {
            Purged = true,
            ComesBackOnNextPass = comesBack,
            Warning = comesBack
                ? "The capture file still contains what was just removed from the index, so it " +
                  "will be read again and become searchable a second time. Save the redacted " +
                  "image over the capture to make this permanent."
                : null,
        };
    }

    /// <summary>
    /// Whether the file at <paramref name="path"/> is still the one its recognised text was
    /// recorded against, so that recognising it again would reproduce the same text.
    /// </summary>
    private static bool SourceWouldReproduceIt(string path, ContentStamp recordedAgainst)
    {
        var current = ContentStamp.Of(path);
        // An unreadable file never counts as reproducing its text, so a missing file brings no
        // warning.
        return current.IsKnown && !current.Differs(recordedAgainst);
    }

    /// <summary>
    /// Records that a capture's picture was rewritten in place: discards its recognised text,
    /// stamps the row with the file as written and clears its thumbnail.
    /// </summary>
    /// <remarks>
    /// When the file on disk is unchanged from what the text was recorded against, the save
    /// does not appear to have happened, and the outcome carries a warning saying so.
    /// </remarks>
    public PurgeOutcome NoteFileRewritten(long captureId)
    {
        string? path;
        bool comesBack;
        lock (_gate)
        {
            path = PathOf(captureId);
            if (path is null) return PurgeOutcome.NotFound;

            // Read once, before the purge changes the row.
            var written = ContentStamp.Of(path);
            comesBack = SourceWouldReproduceIt(path, ReadStamp(null, captureId));

            using var tx = _connection.BeginTransaction();
            PurgeRecognisedTextCore(tx, captureId, refreshTextIndex: true);

            // Stamped as part of the same write that purges, and only when the file is
            // reachable: inventing a zero would report a size the file has never had.
            if (written.IsKnown)
            {
                using var cmd = _connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"UPDATE captures
SET content_length = $length, content_modified_ticks = $ticks,
    bytes = $length, thumb_path = NULL
WHERE id = $id;";
                cmd.Parameters.AddWithValue("$length", written.Length);
                cmd.Parameters.AddWithValue("$ticks", written.ModifiedTicksUtc);
                cmd.Parameters.AddWithValue("$id", captureId);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }

        EvictThumbnail(path);
        RaiseChanged();

        return new PurgeOutcome
        {
            Purged = true,
            ComesBackOnNextPass = comesBack,
            Warning = comesBack
                ? "This capture was reported as rewritten, but the file on disk is byte for " +
                  "byte the one the recognised text came from, so the save does not appear to " +
                  "have happened. The original pixels are still on disk."
                : null,
        };
    }

    /// <summary>
    /// Checks a capture's recorded stamp against the file and, only when they disagree,
    /// throws the text away on that file's behalf.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="true"/> when the index was wrong. Called by
    /// <see cref="RecognisedText"/>, which would otherwise hand stale text straight back, and
    /// by <see cref="PurgeStaleRecognisedText"/>.
    /// </remarks>
    public bool InvalidateIfFileChanged(long captureId)
    {
        string? path;
        lock (_gate)
        {
            path = PathOf(captureId);
            if (path is null) return false;

            var onDisk = ContentStamp.Of(path);

            // When the stamps match, nothing is written and no event is raised. How an unknown
            // stamp on either side compares is decided by ContentStamp.Differs.
            if (!onDisk.Differs(ReadStamp(null, captureId))) return false;

            using var tx = _connection.BeginTransaction();
            PurgeRecognisedTextCore(tx, captureId, refreshTextIndex: true);

            // Stored against what was read above, so the row knows which file it now describes.
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"UPDATE captures SET content_length = $length, content_modified_ticks = $ticks
WHERE id = $id;";
                // The stamp can be unknown here, for example if the file has vanished. Its zero
                // fields are then written as they are.
                cmd.Parameters.AddWithValue("$length", onDisk.Length);
                cmd.Parameters.AddWithValue("$ticks", onDisk.ModifiedTicksUtc);
                cmd.Parameters.AddWithValue("$id", captureId);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }

        EvictThumbnail(path);
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Discards every recognised result whose file has been written again since the text was
    /// recorded, returning how many.
    /// </summary>
    public int PurgeStaleRecognisedText(CancellationToken cancellationToken = default)
    {
        // Collected first and checked one by one afterwards, so the gate is not held
        // across a stat of every file in the library.
        var done = new List<(long Id, string Path)>();
        lock (_gate)
        {
            // Every row that still has something to discard, not only the 'done' rows.
            using var cmd = _connection.CreateCommand();
            // Also takes rows in other states that still have a capture_ocr row, so boxes left
            // behind are checked too.
            cmd.CommandText = @"SELECT c.id, c.path FROM captures c
WHERE c.ocr_state = 'done' OR EXISTS(SELECT 1 FROM capture_ocr o WHERE o.capture_id = c.id);";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) done.Add((reader.GetInt64(0), reader.GetString(1)));
        }

        var purged = 0;
        foreach (var (id, _) in done)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each check takes the gate on its own, so other callers can get in between files. A
            // row deleted meanwhile is skipped, because its path lookup returns null.
            if (InvalidateIfFileChanged(id)) purged++;
        }
        return purged;
    }

    private void PurgeRecognisedTextCore(SqliteTransaction tx, long captureId, bool refreshTextIndex)
    {
        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM capture_ocr WHERE capture_id = $id;";
            cmd.Parameters.AddWithValue("$id", captureId);
            cmd.ExecuteNonQuery();
        }

        // Whatever state the capture was in, it goes back to the queue once its text is gone.
        SetOcrStateCore(tx, captureId, OcrState.Pending);

        if (refreshTextIndex)
        {
            RefreshTextIndex(tx, captureId, newOcrText: string.Empty);
        }
    }

    private ColourFlag FlagOf(SqliteTransaction? tx, long captureId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT flag FROM captures WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", captureId);
        var scalar = cmd.ExecuteScalar();
        // A missing row reads as no flag, rather than throwing.
        return scalar is null or DBNull ? ColourFlag.None : (ColourFlag)Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
    }

    private bool FavouriteOf(SqliteTransaction? tx, long captureId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT favourite FROM captures WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", captureId);
        var scalar = cmd.ExecuteScalar();
        return scalar is not null and not DBNull && Convert.ToInt32(scalar, CultureInfo.InvariantCulture) != 0;
    }

    private List<string> CollectionNamesOf(SqliteTransaction? tx, long captureId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT c.name FROM collections c
JOIN collection_items ci ON ci.collection_id = c.id
WHERE ci.capture_id = $id ORDER BY c.name;";
        cmd.Parameters.AddWithValue("$id", captureId);
        var names = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    private string? PathOf(long captureId)
    {
        using var cmd = _connection.CreateCommand();
        // Runs without a transaction, so it only works while no transaction is open on this
        // connection. Every caller calls it either inside the gate before BeginTransaction, or
        // after Commit.
        cmd.CommandText = "SELECT path FROM captures WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", captureId);
        var scalar = cmd.ExecuteScalar();
        return scalar is null or DBNull ? null : (string)scalar;
    }

    /// <summary>
    /// Puts every recognition that failed back in the queue and reports how many rows that was.
    /// </summary>
    /// <remarks>
    /// Touches only <see cref="OcrState.Failed"/> and <see cref="OcrState.Deferred"/>: what the
    /// recogniser already dealt with is left alone, so retrying never throws away work that
    /// succeeded.
    /// </remarks>
    public int RetryFailedRecognition()
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            // Deferred as well as Failed: both are captures the recogniser has not yet read.
            cmd.CommandText = @"UPDATE captures SET ocr_state = 'pending'
WHERE ocr_state IN ('failed', 'deferred');";
            var count = cmd.ExecuteNonQuery();
            // Raised even when no row changed.
            RaiseChanged();
            return count;
        }
    }

    /// <summary>
    /// The recognised text for a capture exactly as recorded, or <see langword="null"/> when
    /// none has been recorded yet.
    /// </summary>
    public RecognisedText? RecognisedText(long captureId)
    {
        // Co-located with the read so every caller inherits it: without this, a reader could
        // be shown text recognised from a picture the file no longer holds.
        // InvalidateIfFileChanged takes the gate itself, so it runs *before* the lock below
        // rather than nested inside it.
        InvalidateIfFileChanged(captureId);

        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"SELECT o.language, o.words_json, s.ocr_text
FROM capture_ocr o
LEFT JOIN capture_text_source s ON s.capture_id = o.capture_id
WHERE o.capture_id = $id;";
            cmd.Parameters.AddWithValue("$id", captureId);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;

            var language = reader.IsDBNull(0) ? null : reader.GetString(0);
            string words;
            string flat;
            if (_crypto is null)
            {
                words = reader.GetString(1);
                flat = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            }
            else
            {
                // Encrypted values are read as blobs. A value that does not decrypt, for example
                // under a different key, sends the capture back for recognition instead of
                // returning garbage.
                var decryptedWords = _crypto.TryDecryptText((byte[])reader.GetValue(1));
                if (decryptedWords is null)
                {
                    // Closed before SetOcrState. That call opens a transaction, which cannot start
                    // while this reader is still open. The gate is re-entered on the same thread,
                    // which Monitor allows.
                    reader.Close();
                    SetOcrState(captureId, OcrState.Pending);
                    return null;
                }

                words = decryptedWords;
                // Flat text that fails to decrypt comes back empty, while the boxes stay. Only a
                // words_json that will not decrypt resets the state.
                flat = reader.IsDBNull(2) ? string.Empty : DecryptMirrorColumn(reader, 2);
            }

            var boxes = RecognisedWordJson.Deserialise(words);
            return new RecognisedText
            {
                Text = flat,
                Words = boxes,
                Language = language,
            };
        }
    }

    /// <summary>
    /// Produces a copy of a capture as a <i>new</i> row, with its own id and a path nothing
    /// else has claimed.
    ///
    /// <para>
    /// The copy is never tagged, flagged, favourited or added to a collection, so the
    /// original's organisation cannot be misattributed to a picture that has the same bytes
    /// but was never organised at all.
    /// </para>
    /// </summary>
    public DuplicateResult Duplicate(long captureId)
    {
        var record = Get(captureId);
        if (record is null) return DuplicateResult.NotFound;

        var directory = Path.GetDirectoryName(record.Path);
        if (string.IsNullOrEmpty(directory))
        {
            return DuplicateResult.Failed(record.FileName + " has no folder to be copied into.");
        }

        if (!File.Exists(record.Path))
        {
            return DuplicateResult.Failed(record.FileName + " is no longer on disk.");
        }

        string copyPath;
        // Only the name is made unique here. The copy below refuses to overwrite, so a file that
        // appears at that path in the meantime makes the copy fail, and nothing is clobbered.
        copyPath = FilenameTemplate.MakeUnique(
            directory,
            Path.GetFileNameWithoutExtension(record.Path) + " copy",
            Path.GetExtension(record.Path));

        try
        {
            File.Copy(record.Path, copyPath, overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DuplicateResult.Failed(ex.Message);
        }

        long duplicateId;
        CaptureRecord? duplicate;
        // Tags, favourite and flag are cleared here, so the INSERT path gives the copy none of the
        // original's organisation.
        duplicateId = Upsert(record with
        {
            Id = 0,
            Tags = [],
            Favourite = false,
            Flag = ColourFlag.None,
            Path = copyPath,
            CreatedUtc = DateTimeOffset.UtcNow,
            Bytes = new FileInfo(copyPath).Length,
            OcrState = OcrState.Pending,
            OcrText = null,
            ThumbPath = null,
        });
        duplicate = Get(duplicateId);

        return duplicate is null
            ? DuplicateResult.Failed(Path.GetFileName(copyPath) + " was copied but could not be indexed.")
            : DuplicateResult.Of(duplicate);
    }

    // ---------------------------------------------------------------- deletion

    /// <summary>
    /// Deletes a capture: the file goes to the Recycle Bin and the row is removed.
    ///
    /// <para>
    /// The row is removed only once the Recycle Bin service reports the file gone. A partly
    /// removed state — row gone, file present — is the one that cannot be repaired: nothing
    /// would remember that the file exists at all.
    /// </para>
    /// </summary>
    public RecycleResult Delete(long captureId)
    {
        var record = Get(captureId);
        if (record is null) return RecycleResult.NotFound;

        if (_recycleBin is null)
        {
            // Refused rather than deleted outright.
            return RecycleResult.Failed(
                "This library has no Recycle Bin service, so it will not delete anything.");
        }

        var result = _recycleBin.SendToRecycleBin(record.Path);
        // Any result that does not report the file removed leaves the row in place and is handed
        // straight back.
        if (!result.Removed) return result;

        RemoveRow(captureId);
        RaiseChanged();
        return result;
    }

    /// <summary>
    /// Deletes the file at <paramref name="path"/>: through <see cref="Delete(long)"/> when it
    /// is indexed, or straight to the Recycle Bin when it is not.
    /// </summary>
    public RecycleResult DeleteByPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var indexed = GetByPath(path);
        // An indexed file is routed through Delete, so its row goes only once the file has.
        if (indexed is not null) return Delete(indexed.Id);

        if (_recycleBin is null)
        {
            return RecycleResult.Failed(
                "This library has no Recycle Bin service, so it will not delete anything.");
        }

        return _recycleBin.SendToRecycleBin(path);
    }

    /// <summary>
    /// Deletes several captures and reports the result for each, keyed by id.
    /// </summary>
    public IReadOnlyDictionary<long, RecycleResult> Delete(IEnumerable<long> captureIds)
    {
        ArgumentNullException.ThrowIfNull(captureIds);

        var results = new Dictionary<long, RecycleResult>();
        foreach (var captureId in captureIds)
        {
            // Each id is handled on its own. A failure is recorded and the rest still run, and a
            // repeated id keeps only its last result.
            results[captureId] = Delete(captureId);
        }
        return results;
    }

    /// <summary>
    /// Does not raise Changed. Callers do that themselves; Delete raises it after this call.
    /// </summary>
    internal void RemoveRow(long captureId)
    {
        // The path is read before the row goes, so its cached thumbnail can be evicted after.
        string? path;
        lock (_gate)
        {
            path = PathOf(captureId);

            using var tx = _connection.BeginTransaction();
            RemoveRowCore(tx, captureId);
            tx.Commit();
        }

        if (path is null) return;
        EvictThumbnail(path);
    }

    private void RemoveRowCore(SqliteTransaction tx, long captureId)
    {
        // Must come before the row delete. The cascade removes the mirror row, and the FTS
        // 'delete' command needs the mirror's values.
        DeleteTextIndexRow(tx, captureId);

        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        // Every join table cascades; capture_text has no foreign key and
        // is reconciled above first, while the source text still exists to be
        // deleted from the index.
        cmd.CommandText = "DELETE FROM captures WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", captureId);
        cmd.ExecuteNonQuery();
    }

    // --------------------------------------------------------------- helpers

    private CaptureRecord ReadRecord(SqliteDataReader reader)
    {
        // The title is read first so the flag saying it failed to decrypt can be passed on; a
        // title and one that will not decrypt both become null.
        var title = DecryptTextColumnDetailed(reader, 5, out var titleUnavailable);
        return new CaptureRecord
        {
            Id = reader.GetInt64(0),
            Path = reader.GetString(1),
            CreatedUtc = ParseIso(reader.GetString(2)),
            AppName = reader.IsDBNull(3) ? null : reader.GetString(3),
            AppExecutable = reader.IsDBNull(4) ? null : reader.GetString(4),
            WindowTitle = title,
            TitleUnavailable = titleUnavailable,
            Url = DecryptTextColumn(reader, 6),
            MonitorId = reader.IsDBNull(7) ? null : reader.GetString(7),
            Width = reader.GetInt32(8),
            Height = reader.GetInt32(9),
            Dpi = reader.GetInt32(10),
            Bytes = reader.GetInt64(11),
            Mode = Enum.TryParse(reader.GetString(12), out CaptureMode mode) ? mode : CaptureMode.Image,
            HasAnnotations = reader.GetInt32(13) != 0,
            Favourite = reader.GetInt32(14) != 0,
            Flag = (ColourFlag)reader.GetInt32(15),
            ThumbPath = reader.IsDBNull(16) ? null : reader.GetString(16),
            OcrState = FromDbState(reader.GetString(17)),
            DurationMs = reader.IsDBNull(18) ? null : reader.GetInt32(18),
            Content = new ContentStamp(
                reader.IsDBNull(19) ? 0 : reader.GetInt64(19),
                reader.IsDBNull(20) ? 0 : reader.GetInt64(20)),
        };
    }

    /// <summary>
    /// Loads the tags for a page of records in one query rather than one per row,
    /// so a 500-capture library does not become 500 round trips.
    /// </summary>
    private IReadOnlyList<CaptureRecord> AttachTags(List<CaptureRecord> records)
    {
        if (records.Count == 0) return records;

        var map = new Dictionary<long, List<string>>(records.Count);
        using (var cmd = _connection.CreateCommand())
        {
            // The ids travel as one JSON array expanded by json_each, which dodges SQLite's
            // bound-parameter limit however many rows a page holds.
            cmd.CommandText = @"SELECT ct.capture_id, t.name
FROM capture_tags ct JOIN tags t ON t.id = ct.tag_id
WHERE ct.capture_id IN (SELECT value FROM json_each($ids))
ORDER BY t.name;";
            // For example, ids 4 and 17 are passed as the single text "[4,17]".
            cmd.Parameters.AddWithValue("$ids", "[" + string.Join(",",
                records.Select(r => r.Id.ToString(CultureInfo.InvariantCulture))) + "]");
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var captureId = reader.GetInt64(0);
                if (!map.TryGetValue(captureId, out var tags))
                {
                    tags = [];
                    map[captureId] = tags;
                }

                tags.Add(reader.GetString(1));
            }
        }

        // No record had any tags, so the list is returned unchanged.
        if (map.Count == 0) return records;

        for (var i = 0; i < records.Count; i++)
        {
            // Records are immutable. Each one that has tags is replaced in the list by a copy
            // carrying them, and records without any keep their existing Tags.
            if (map.TryGetValue(records[i].Id, out var tags)) records[i] = records[i] with { Tags = tags };
        }
        return records;
    }

    private long? FindIdByPath(SqliteTransaction tx, string path)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT id FROM captures WHERE path = $path;";
        cmd.Parameters.AddWithValue("$path", path);
        var scalar = cmd.ExecuteScalar();
        return scalar is null or DBNull ? null : Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
    }

    private long? TagId(SqliteTransaction? tx, string name)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT id FROM tags WHERE name = $name;";
        cmd.Parameters.AddWithValue("$name", name.Trim());
        var scalar = cmd.ExecuteScalar();
        return scalar is null or DBNull ? null : Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
    }

    private void AttachTag(SqliteTransaction tx, long captureId, string tag)
    {
        // A name that is blank after trimming is skipped, not stored.
        var name = tag.Trim();
        if (name.Length == 0) return;

        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR IGNORE INTO tags(name) VALUES($name);";
            cmd.Parameters.AddWithValue("$name", name);
            cmd.ExecuteNonQuery();
        }

        using var link = _connection.CreateCommand();
        link.Transaction = tx;
        // The tag id is taken from the row inserted above, or from an existing one of the same
        // name in any case, so this never links to NULL.
        link.CommandText = @"INSERT OR IGNORE INTO capture_tags(capture_id, tag_id)
VALUES($capture, (SELECT id FROM tags WHERE name = $name));";
        link.Parameters.AddWithValue("$capture", captureId);
        link.Parameters.AddWithValue("$name", name);
        link.ExecuteNonQuery();
    }

    private List<long> CaptureIdsWithTag(SqliteTransaction tx, string tag)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT ct.capture_id FROM capture_tags ct
JOIN tags t ON t.id = ct.tag_id WHERE t.name = $name;";
        cmd.Parameters.AddWithValue("$name", tag.Trim());
        var ids = new List<long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) ids.Add(reader.GetInt64(0));
        return ids;
    }

    private void SetOcrStateCore(SqliteTransaction tx, long captureId, OcrState state)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE captures SET ocr_state = $state WHERE id = $id;";
        cmd.Parameters.AddWithValue("$state", ToDbState(state));
        cmd.Parameters.AddWithValue("$id", captureId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Rewrites one row of the FTS index. FTS5 has no UPDATE, so changing a row's text
    /// is delete-then-insert, and the delete must be handed the values the row was
    /// indexed with — which is why every path that alters those columns reads them back
    /// first instead of trusting the new record.
    /// </summary>
    private void RefreshTextIndex(
        SqliteTransaction tx,
        long captureId,
        string? newOcrText = null,
        string? newTranscriptText = null)
    {
        // The old row must be removed first, using the values it was indexed with. Without that, a
        // contentless FTS5 table keeps the old tokens matching forever.
        DeleteTextIndexRow(tx, captureId);

        string window, url, app, ocr, transcript;
        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"SELECT c.window_title, c.url, COALESCE(c.app_name, ''), s.ocr_text, s.transcript_text
FROM captures c
LEFT JOIN capture_text_source s ON s.capture_id = c.id
WHERE c.id = $id;";
            cmd.Parameters.AddWithValue("$id", captureId);
            using var reader = cmd.ExecuteReader();
            // A capture with no row is skipped. Its old FTS row has already been deleted above.
            if (!reader.Read()) return;

            window = DecryptTextColumn(reader, 0) ?? string.Empty;
            url = DecryptTextColumn(reader, 1) ?? string.Empty;
            app = reader.GetString(2);
            // A null argument keeps the mirror's current text. An empty string clears it.
            ocr = newOcrText ?? (reader.IsDBNull(3) ? string.Empty : DecryptMirrorColumn(reader, 3));
            transcript = newTranscriptText ?? (reader.IsDBNull(4) ? string.Empty : DecryptMirrorColumn(reader, 4));
        }

        var tagText = string.Join(' ', CaptureTagNames(tx, captureId));

        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO capture_text_source(capture_id, window_title, url, app_name, ocr_text, tags, transcript_text)
VALUES($id, $title, $url, $app, $ocr, $tags, $transcript)
ON CONFLICT(capture_id) DO UPDATE SET
  window_title = excluded.window_title, url = excluded.url,
  app_name = excluded.app_name, ocr_text = excluded.ocr_text,
  tags = excluded.tags, transcript_text = excluded.transcript_text;";
            cmd.Parameters.AddWithValue("$id", captureId);
            // All the free-text columns in the mirror are stored encrypted when a key is set, and
            // app_name and tags always plainly. This is the same split that DeleteTextIndexRow
            // reads back.
            cmd.Parameters.AddWithValue("$title", EncryptedTextOrPlain(window));
            cmd.Parameters.AddWithValue("$url", EncryptedTextOrPlain(url));
            cmd.Parameters.AddWithValue("$app", app);
            cmd.Parameters.AddWithValue("$ocr", EncryptedTextOrPlain(ocr));
            cmd.Parameters.AddWithValue("$tags", tagText);
            cmd.Parameters.AddWithValue("$transcript", EncryptedTextOrPlain(transcript));
            cmd.ExecuteNonQuery();
        }

        using var insert = _connection.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = @"INSERT INTO capture_text(rowid, window_title, url, app_name, ocr_text, tags)
VALUES($id, $title, $url, $app, $searchText, $tags);";
        insert.Parameters.AddWithValue("$id", captureId);
        insert.Parameters.AddWithValue("$title", IndexableText(window));
        insert.Parameters.AddWithValue("$url", IndexableText(url));
        insert.Parameters.AddWithValue("$app", app);
        insert.Parameters.AddWithValue("$tags", tagText);
        // The transcript has no field of its own in FTS5. It is folded into ocr_text, so the
        // delete command has to combine the two in the same way.
        BindSearchText(insert, ocr, transcript);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// The two texts joined into the single string the FTS5 table's ocr_text field indexes.
    /// They are stored in separate columns of the mirror, so a recognition pass replacing
    /// OCR text never reaches a recording's transcript.
    /// </summary>
    private static string CombinedSearchText(string? ocrText, string? transcriptText)
    {
        // For example, "Invoice" and "hello" are combined as "Invoice\nhello". If either is empty
        // the other comes back alone, with no separator, so deleting an OCR-only row gives the
        // same string it was inserted with.
        if (string.IsNullOrEmpty(transcriptText)) return ocrText ?? string.Empty;
        if (string.IsNullOrEmpty(ocrText)) return transcriptText;
        return ocrText + "\n" + transcriptText;
    }

    /// <summary>
    /// Binds one row's search text the way <c>capture_text</c> stores it. With a blind index
    /// configured the value has to be tokenised *here*, because the index stores tokens and
    /// the query is tokenised at search time; storing the plaintext would match nothing.
    /// It is not stored as plaintext anywhere else — <c>capture_text_source</c> holds the
    /// encrypted original.
    /// </summary>
    private void BindSearchText(SqliteCommand command, string? ocrText, string? transcriptText) =>
        command.Parameters.AddWithValue(
            "$searchText", IndexableText(CombinedSearchText(ocrText, transcriptText)));

    /// <summary>
    /// Deletes this row's contribution from the index using the FTS5 'delete' command,
    /// the only way to remove a row from a contentless FTS5 table. It is issued as an
    /// INSERT with the special value 'delete' and the exact column values that were indexed.
    /// </summary>
    private void DeleteTextIndexRow(SqliteTransaction tx, long captureId)
    {
        string? window, url, app, ocr, tagText, transcript;
        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            // A capture with no mirror row has nothing indexed, so nothing is deleted.
            cmd.CommandText = "SELECT window_title, url, app_name, ocr_text, tags, transcript_text\r\nFROM capture_text_source WHERE capture_id = $id;";
            cmd.Parameters.AddWithValue("$id", captureId);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return;

            // Values must come back exactly as indexed. A decryption failure yields an empty
            // string, and a 'delete' with different values leaves the index out of step with the
            // mirror.
            window = DecryptMirrorColumn(reader, 0);
            url = DecryptMirrorColumn(reader, 1);
            app = reader.GetString(2);
            ocr = DecryptMirrorColumn(reader, 3);
            tagText = reader.GetString(4);
            transcript = DecryptMirrorColumn(reader, 5);
        }

        using var delete = _connection.CreateCommand();
        delete.Transaction = tx;
        delete.CommandText = @"INSERT INTO capture_text(capture_text, rowid, window_title, url, app_name, ocr_text, tags)
VALUES('delete', $id, $title, $url, $app, $searchText, $tags);";
        delete.Parameters.AddWithValue("$id", captureId);
        delete.Parameters.AddWithValue("$title", IndexableText(window));
        delete.Parameters.AddWithValue("$url", IndexableText(url));
        delete.Parameters.AddWithValue("$app", app);
        delete.Parameters.AddWithValue("$tags", tagText);
        BindSearchText(delete, ocr, transcript);
        delete.ExecuteNonQuery();
    }

    /// <summary>
    /// Tag names for one capture, alphabetically.
    /// </summary>
    private List<string> CaptureTagNames(SqliteTransaction tx, long captureId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT t.name FROM capture_tags ct JOIN tags t ON t.id = ct.tag_id
WHERE ct.capture_id = $id ORDER BY t.name;";
        cmd.Parameters.AddWithValue("$id", captureId);
        var names = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>
    /// Discards and rebuilds the whole search index from the mirror table.
    /// </summary>
    public void RebuildTextIndex()
    {
        lock (_gate)
        {
            RebuildTextIndexCore();
        }

        RaiseChanged();
    }

    private void RebuildTextIndexCore()
    {
        // delete-all before reinsert: the documented way to empty a contentless FTS5 index.
        using (var tx = _connection.BeginTransaction())
        {
            using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = tx;
                // Everything is done in one transaction, so if the rebuild fails partway the old
                // index survives.
                clear.CommandText = "INSERT INTO capture_text(capture_text) VALUES('delete-all');";
                clear.ExecuteNonQuery();
            }

            // All rows are buffered first. This connection cannot run the inserts while this
            // reader is still open.
            var rows = new List<(long Id, string? Title, string? Url, string App, string? Ocr, string Tags, string? Transcript)>();
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"SELECT capture_id, window_title, url, app_name, ocr_text, tags, transcript_text
FROM capture_text_source;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    rows.Add((reader.GetInt64(0), DecryptMirrorColumn(reader, 1),
                        DecryptMirrorColumn(reader, 2),
                        reader.GetString(3), DecryptMirrorColumn(reader, 4), reader.GetString(5),
                        DecryptMirrorColumn(reader, 6)));
                }
            }

            foreach (var row in rows)
            {
                using var insert = _connection.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = @"INSERT INTO capture_text(rowid, window_title, url, app_name, ocr_text, tags)
VALUES($id, $title, $url, $app, $searchText, $tags);";
                insert.Parameters.AddWithValue("$id", row.Id);
                insert.Parameters.AddWithValue("$title", IndexableText(row.Title));
                insert.Parameters.AddWithValue("$url", IndexableText(row.Url));
                insert.Parameters.AddWithValue("$app", row.App);
                insert.Parameters.AddWithValue("$tags", row.Tags);
                BindSearchText(insert, row.Ocr, row.Transcript);
                insert.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    // ------------------------------------------------------------- migration

    private void Migrate()
    {
        // Read before anything can create the meta table: on a genuinely new library this
        // is 0, and the version is how *existing* libraries are told apart from new ones.
        var foundVersion = ReadSchemaVersion();
        // A library that predates the version key also reads 0; unlike a new one it already has a
        // captures table, and it needs the upgrade.
        var predatesKey = foundVersion == 0 && HasTable("captures");

        // Every statement uses IF NOT EXISTS, so this block runs on every open without effect on a
        // library that already has the schema.
        Execute(@"CREATE TABLE IF NOT EXISTS schema_meta(
  key   TEXT PRIMARY KEY,
  value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS captures(
  id              INTEGER PRIMARY KEY,
  path            TEXT    NOT NULL,
  created_utc     TEXT    NOT NULL,
  app_name        TEXT,
  app_exe         TEXT,
  window_title    TEXT,
  url             TEXT,
  monitor_id      TEXT,
  width           INTEGER NOT NULL DEFAULT 0,
  height          INTEGER NOT NULL DEFAULT 0,
  dpi             INTEGER NOT NULL DEFAULT 96,
  bytes           INTEGER NOT NULL DEFAULT 0,
  capture_mode    TEXT    NOT NULL DEFAULT 'Region',
  has_annotations INTEGER NOT NULL DEFAULT 0,
  favourite       INTEGER NOT NULL DEFAULT 0,
  flag            INTEGER NOT NULL DEFAULT 0,
  thumb_path      TEXT,
  ocr_state       TEXT    NOT NULL DEFAULT 'pending',
  duration_ms     INTEGER,
  content_length         INTEGER,
  content_modified_ticks INTEGER
);
-- content_length and content_modified_ticks are what the file measured the last time the
-- index looked at it. Written only from a real stat, never from a value a caller passed
-- in, so a comparison against them means ""the file system disagrees with what we
-- recorded"" and nothing else.
--
-- The comment sits outside the CREATE TABLE deliberately. SQLite keeps the statement
-- text verbatim and rewrites it in place for ALTER TABLE ... DROP COLUMN, which fails
-- with ""incomplete input"" when there is a comment inside the parentheses. A table that
-- cannot be altered later is a migration we would not be able to write.

CREATE UNIQUE INDEX IF NOT EXISTS ux_captures_path      ON captures(path);
CREATE INDEX        IF NOT EXISTS ix_captures_created   ON captures(created_utc);
CREATE INDEX        IF NOT EXISTS ix_captures_app       ON captures(app_name);
CREATE INDEX        IF NOT EXISTS ix_captures_flag      ON captures(flag);
CREATE INDEX        IF NOT EXISTS ix_captures_favourite ON captures(favourite);
CREATE INDEX        IF NOT EXISTS ix_captures_ocr       ON captures(ocr_state);

CREATE TABLE IF NOT EXISTS tags(
  id   INTEGER PRIMARY KEY,
  name TEXT NOT NULL COLLATE NOCASE
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_tags_name ON tags(name);

CREATE TABLE IF NOT EXISTS capture_tags(
  capture_id INTEGER NOT NULL REFERENCES captures(id) ON DELETE CASCADE,
  tag_id     INTEGER NOT NULL REFERENCES tags(id)     ON DELETE CASCADE,
  PRIMARY KEY(capture_id, tag_id)
);
CREATE INDEX IF NOT EXISTS ix_capture_tags_tag ON capture_tags(tag_id, capture_id);

CREATE TABLE IF NOT EXISTS collections(
  id   INTEGER PRIMARY KEY,
  name TEXT NOT NULL COLLATE NOCASE
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_collections_name ON collections(name);

CREATE TABLE IF NOT EXISTS collection_items(
  collection_id INTEGER NOT NULL REFERENCES collections(id) ON DELETE CASCADE,
  capture_id    INTEGER NOT NULL REFERENCES captures(id)    ON DELETE CASCADE,
  position      INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY(collection_id, capture_id)
);
CREATE INDEX IF NOT EXISTS ix_collection_items_pos
  ON collection_items(collection_id, position);

CREATE TABLE IF NOT EXISTS capture_text_source(
  capture_id      INTEGER PRIMARY KEY REFERENCES captures(id) ON DELETE CASCADE,
  window_title    TEXT NOT NULL DEFAULT '',
  url             TEXT NOT NULL DEFAULT '',
  app_name        TEXT NOT NULL DEFAULT '',
  ocr_text        TEXT NOT NULL DEFAULT '',
  tags            TEXT NOT NULL DEFAULT '',
  transcript_text TEXT NOT NULL DEFAULT ''
);
-- transcript_text is a recording's spoken words, kept in its OWN column even though it
-- shares the FTS5 table's ocr_text field. Two reasons, both found by reading the code
-- rather than guessed. First, the recognition queue owns ocr_text: PendingRecognition
-- has no extension filter, so an .mp4 row goes through it like any other, and
-- PurgeRecognisedText clears that column outright. A transcript sharing the column would
-- be wiped by a recognition pass that knows nothing about it. Second, RecognisedText()
-- reads ocr_text back as the flat text Smart Redact aligns to word boxes; spoken words
-- with no boxes have no business in that answer. The two are combined only on the way
-- into the FTS5 row, in exactly one function -- see LibraryIndex.CombinedSearchText.
--
-- Added in schema version 3. FTS5 has no ALTER TABLE ADD COLUMN, so giving capture_text
-- a sixth column would mean dropping and reindexing the whole search index on every
-- existing library; a normal column on the mirror plus one combining function costs a
-- PRAGMA and an ALTER instead.

CREATE TABLE IF NOT EXISTS capture_ocr(
  capture_id     INTEGER PRIMARY KEY REFERENCES captures(id) ON DELETE CASCADE,
  language       TEXT,
  recognised_utc TEXT,
  words_json     TEXT NOT NULL DEFAULT '[]'
);

CREATE VIRTUAL TABLE IF NOT EXISTS capture_text USING fts5(
  window_title, url, app_name, ocr_text, tags,
  content='', tokenize='porter unicode61'
);");

        // Version 0 is a brand-new library with nothing to discard, unless it predates the
        // version key. Versions 2 and above are already current.
        if (foundVersion is > 0 and < 2 || predatesKey)
        {
            // Anything written before this version cannot be trusted to describe its own
            // file, so it is thrown away rather than presumed current.
            UpgradeToVersion2();
        }

        // A new library already carries this column (it is in the CREATE TABLE above), and an
        // older one cannot be told apart by version alone, so the check is unconditional.
        AddTranscriptTextColumnIfMissing();

        using (var marker = _connection.CreateCommand())
        {
            // Written last, so a crash between the upgrade and this line leaves the old
            // version recorded and the upgrade simply runs again next time.
            marker.CommandText = @"INSERT INTO schema_meta(key, value) VALUES('version', $version)
ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
            marker.Parameters.AddWithValue(
                "$version",
                3.ToString(CultureInfo.InvariantCulture));
            marker.ExecuteNonQuery();
        }

        if (_crypto is not null && !ContentIsEncrypted())
        {
            // Runs after the version marker, so a failure here leaves the version current but the
            // content flag unset, and the next open with a key tries the encryption again.
            EncryptExistingContentInPlace();
        }
    }

    /// <summary>
    /// The version this library was last written by, or 0 when that has never been recorded.
    /// </summary>
    /// <remarks>
    /// A library that simply predates this key and one whose table has never existed are
    /// reported the same way — 0. Both are rebuildable caches, so nothing needs to tell
    /// them apart.
    /// </remarks>
    private int ReadSchemaVersion()
    {
        try
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT value FROM schema_meta WHERE key = 'version';";
            // A value that is missing or not a number reads as 0, the same as an absent table.
            var value = cmd.ExecuteScalar() as string;
            return value is not null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? v
                : 0;
        }
        catch (SqliteException)
        {
            // No schema_meta at all.
            return 0;
        }
    }

    private bool HasTable(string name)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name;";
        cmd.Parameters.AddWithValue("$name", name);
        return cmd.ExecuteScalar() is not null;
    }

    private void AddTranscriptTextColumnIfMissing()
    {
        AddColumnIfMissing("capture_text_source", "transcript_text", "TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>
    /// Adds a column to an existing table when it is not already there.
    ///
    /// <para>
    /// SQLite's <c>ALTER TABLE</c> has no <c>IF NOT EXISTS</c>, so the schema is asked
    /// directly through <c>PRAGMA table_info</c> rather than guessing from an exception.
    /// </para>
    /// </summary>
    private void AddColumnIfMissing(string table, string column, string type)
    {
        using (var cmd = _connection.CreateCommand())
        {
            // Table names are joined into the statement as text. Every caller passes a fixed
            // literal.
            cmd.CommandText = "PRAGMA table_info(" + table + ");";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The column name is the second field of each table_info row, and SQLite column
                // names ignore case.
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        Execute($"ALTER TABLE {table} ADD COLUMN {column} {type};");
    }

    /// <summary>
    /// Adds the file-identity columns, discards the recognised text recorded by version 1 and
    /// arranges for every capture to be read afresh.
    /// </summary>
    /// <remarks>
    /// The rows themselves — path, timing, tags, collections — are kept. Cached thumbnails are
    /// discarded too, because nothing stored against a version-1 library can be taken to
    /// describe its file.
    /// </remarks>
    private void UpgradeToVersion2()
    {
        AddColumnIfMissing("captures", "content_length", "INTEGER");
        AddColumnIfMissing("captures", "content_modified_ticks", "INTEGER");

        // The FTS index is emptied and refilled from the mirror straight from SQL. The mirror is
        // plain text when a library is this old, which is also the form the index takes with no
        // blind key.
        Execute(@"DELETE FROM capture_ocr;
UPDATE capture_text_source SET ocr_text = '';
UPDATE captures SET ocr_state = 'pending' WHERE ocr_state = 'done';
INSERT INTO capture_text(capture_text) VALUES('delete-all');
INSERT INTO capture_text(rowid, window_title, url, app_name, ocr_text, tags)
SELECT capture_id, window_title, url, app_name, ocr_text, tags FROM capture_text_source;");

        // Best-effort like everywhere else a cache is touched: a thumbnail that survives is
        // stale output, never stale data, and cannot block the upgrade.
        try
        {
            _thumbnails?.Clear();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void Execute(string sql)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Connection access for the store's own sibling types, which share it.</summary>
    internal SqliteConnection Connection => _connection;

    /// <summary>The gate that also serialises them — one queue, not one per call site.</summary>
    internal object Gate => _gate;

    internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    internal static string NormalisePath(string path)
    {
        try
        {
            // Callers compare paths exactly as stored, so this has to produce the same string
            // every time for the same file. If the path cannot be made absolute, it is kept as
            // given.
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    // Encrypt free-text columns when a key was supplied; plaintext otherwise.
    private object EncryptedTextOrPlain(string? text) =>
        _crypto is not null ? _crypto.EncryptText(text) : (object?)text ?? DBNull.Value;

    private object EncryptedNullableTextOrPlain(string? text) =>
        string.IsNullOrEmpty(text)
            ? DBNull.Value
            : _crypto is not null ? _crypto.EncryptText(text) : text;

    private string? DecryptTextColumn(SqliteDataReader reader, int ordinal) =>
        DecryptTextColumnDetailed(reader, ordinal, out _);

    private string? DecryptTextColumnDetailed(
        SqliteDataReader reader, int ordinal, out bool decryptFailed)
    {
        decryptFailed = false;
        if (reader.IsDBNull(ordinal)) return null;
        if (_crypto is null) return reader.GetString(ordinal);

        var plaintext = _crypto.TryDecryptText((byte[])reader.GetValue(ordinal));
        if (plaintext is null)
        {
            decryptFailed = true;
            return null;
        }
        // A title that decrypts to empty is reported as null, to match the plain path, which
        // stores empty values as NULL.
        return plaintext.Length > 0 ? plaintext : null;
    }

    private string DecryptMirrorColumn(SqliteDataReader reader, int ordinal) =>
        _crypto is null
            ? reader.GetString(ordinal)
            : _crypto.TryDecryptText((byte[])reader.GetValue(ordinal)) ?? string.Empty;

    private string IndexableText(string? text) =>
        _blindIndexKey is null ? text ?? string.Empty : string.Join(' ', BlindIndexTokeniser.Tokens(text, _blindIndexKey));

    private bool ContentIsEncrypted() => ContentIsEncrypted(null);

    private bool ContentIsEncrypted(SqliteTransaction? tx)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT value FROM schema_meta WHERE key = 'content_encrypted';";
        // Any value other than "1", or no row at all, counts as unencrypted.
        return cmd.ExecuteScalar() as string == "1";
    }

    private void SetContentEncryptedCore(SqliteTransaction tx)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO schema_meta(key, value) VALUES('content_encrypted', '1')
ON CONFLICT(key) DO UPDATE SET value = '1';";
        cmd.ExecuteNonQuery();
    }

    private void EncryptExistingContentInPlace()
    {
        if (_crypto is null) return;

        lock (_gate)
        {
            TestSyncBeforeMigrationTransaction?.Invoke();
            // Serializable takes the write lock before the flag is checked again. If two processes
            // both saw the flag unset, only one of them encrypts.
            using var tx = _connection.BeginTransaction(IsolationLevel.Serializable);
            if (ContentIsEncrypted(tx))
            {
                // Another process completed the migration while this one waited.
                tx.Rollback();
                return;
            }

            // Every free-text column the crypto helpers decrypt is in this list. A column left out
            // would be read as ciphertext and fail to decrypt.
            EncryptColumnInPlace(tx, "captures", "id", "window_title", preserveNull: true);
            EncryptColumnInPlace(tx, "captures", "id", "url", preserveNull: true);
            EncryptColumnInPlace(tx, "capture_text_source", "capture_id", "window_title");
            EncryptColumnInPlace(tx, "capture_text_source", "capture_id", "url");
            EncryptColumnInPlace(tx, "capture_text_source", "capture_id", "ocr_text");
            EncryptColumnInPlace(tx, "capture_text_source", "capture_id", "transcript_text");
            EncryptColumnInPlace(tx, "capture_ocr", "capture_id", "words_json");
            // The flag is set in the same transaction as the column rewrites, so a crash leaves
            // either all of them plain or all of them encrypted.
            SetContentEncryptedCore(tx);
            tx.Commit();
        }

        // Rebuilt after the commit, so the index is tokenised from the decrypted mirror with the
        // blind key. The old index held plaintext tokens.
        RebuildTextIndexCore();

        // Compact the file and truncate the log, so the pages that held the plaintext are
        // not left behind.
        Execute("VACUUM;");
        Execute("PRAGMA wal_checkpoint(TRUNCATE);");
    }

    /// <param name="preserveNull">
    /// When <see langword="true"/>, <c>NULL</c> and empty values stay <c>NULL</c> instead of
    /// becoming ciphertext of an empty string, matching what new rows of a nullable column store.
    /// </param>
    private void EncryptColumnInPlace(
        SqliteTransaction tx,
        string table,
        string idColumn,
        string column,
        bool preserveNull = false)
    {
        var rows = new List<(long Id, string? Value)>();
        using (var cmd = _connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = $"SELECT {idColumn}, {column} FROM {table};";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The column is read as plain text. That holds only while the flag says
                // unencrypted, and the flag is checked just before.
                rows.Add((reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
            }
        }

        foreach (var (id, value) in rows)
        {
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"UPDATE {table} SET {column} = $value WHERE {idColumn} = $id;";
            var stored = preserveNull && string.IsNullOrEmpty(value)
                ? (object)DBNull.Value
                : _crypto!.EncryptText(value);
            cmd.Parameters.AddWithValue("$value", stored);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    // Round-trip format with a fixed seven fractional digits: the value is stored as text and
    // compared lexicographically in the database, so every stored value must share one shape.
    private static string Iso(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

    private static DateTimeOffset ParseIso(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;

    /// <summary>
    /// Every state without a name of its own maps to pending, so an unknown state goes back into
    /// the queue.
    /// </summary>
    private static string ToDbState(OcrState state) => state switch
    {
        OcrState.Done => "done",
        OcrState.Failed => "failed",
        OcrState.Deferred => "deferred",
        _ => "pending",
    };

    private static OcrState FromDbState(string value) => value switch
    {
        "done" => OcrState.Done,
        "failed" => OcrState.Failed,
        "deferred" => OcrState.Deferred,
        _ => OcrState.Pending,
    };

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before the lock is taken, so a second Dispose returns at once even while
        // the first one is still waiting for the gate.
        _disposed = true;

        lock (_gate)
        {
            _connection.Close();
            _connection.Dispose();
        }
    }
}
