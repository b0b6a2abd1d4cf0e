using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Zenrenor.Core.Storage;

/// <summary>
/// Carries an existing library INDEX over to a new root: every stored path under the old root is
/// rewritten to sit under the new one, so the records follow the files.
///
/// It works through its own raw SqliteConnections, one database at a time.
/// </summary>
public static class RebrandIndexMigration
{
    /// <summary>
    /// Where a file that lived under the old root resides under the new one, everything after the
    /// prefix unchanged. A path that was never under the old root is returned untouched.
    /// </summary>
    public static string? MovePath(string? path, string oldRoot, string newRoot)
    {
        if (path is null)
        {
            return null;
        }

        // When the path is the root itself there is no separator after it, so it is compared with
        // trailing separators stripped.
        if (string.Equals(Trim(path!), Trim(oldRoot), StringComparison.OrdinalIgnoreCase))
        {
            return Trim(newRoot);
        }

        // The separator is added so that a sibling such as "C:\Shots2" is not treated as lying
        // under "C:\Shots".
        var oldPrefix = WithSeparator(oldRoot);
        if (!StartsWithRoot(path!, oldPrefix))
        {
            return path;
        }

        var newPrefix = WithSeparator(newRoot);
        // The new prefix always ends in this platform's separator, whichever separator the old
        // root was written with.
        return newPrefix + path![oldPrefix.Length..];
    }

    /// <summary>
    /// Row counts of the library's tables, read straight off the tables so that nothing is filtered
    /// out.
    /// </summary>
    public static IReadOnlyDictionary<string, long> CountEverything(string databasePath)
    {
        using var connection = Open(databasePath);
        const string Captures = "SELECT COUNT(*) FROM captures";
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (key, sql) in new[]
        {
            ("captures", Captures),
            ("favourites", "SELECT COUNT(*) FROM captures WHERE favourite <> 0"),
            ("flagged", "SELECT COUNT(*) FROM captures WHERE flag <> 0"),
            ("tags", "SELECT COUNT(*) FROM tags"),
            ("capture_tags", "SELECT COUNT(*) FROM capture_tags"),
            ("collections", "SELECT COUNT(*) FROM collections"),
            ("collection_items", "SELECT COUNT(*) FROM collection_items"),
        })
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            counts[key] = Convert.ToInt64(command.ExecuteScalar());
        }

        return counts;
    }

    /// <summary>How many rows still carry a path under the old root. Zero once the move is complete.</summary>
    public static int RowsStillUnder(string databasePath, string root)
    {
        using var connection = Open(databasePath);
        var prefix = WithSeparator(root);
        return ReadPaths(connection).Count(r =>
            StartsWithRoot(r.Path, prefix) || (r.ThumbPath is { } thumb && StartsWithRoot(thumb, prefix)));
    }

    /// <summary>
    /// Rewrites captures.path and captures.thumb_path for every row under the old root, in one
    /// transaction.
    /// </summary>
    public static IndexPathRewrite RewritePaths(string databasePath, string oldRoot, string newRoot)
    {
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException(
                "Refusing to rewrite index paths: there is no library at " + databasePath + ". "
                + "A migration that silently created an empty index would look like a success and "
                + "lose every tag in the library.",
                databasePath);
        }

        var oldPrefix = WithSeparator(oldRoot);
        var newPrefix = WithSeparator(newRoot);

        using var connection = Open(databasePath);
        // The transaction is taken immediately rather than deferred, so the read and every write
        // see one snapshot and no other writer can get in between.
        using var transaction = connection.BeginTransaction(deferred: false);

        var rows = ReadPaths(connection, transaction);
        // Paths sitting OUTSIDE the rows about to change, so we can refuse rather than move one row
        // on top of another.
        var outside = new HashSet<string>(
            rows.Where(r => !StartsWithRoot(r.Path, oldPrefix)).Select(r => r.Path),
            StringComparer.OrdinalIgnoreCase);

        // Every row is checked before any UPDATE runs, so a refusal leaves the database exactly as
        // it was.
        var rewritten = new List<(long Id, string OldPath, string NewPath, string? NewThumb, bool ThumbMoved)>();
        var untouched = 0;
        var thumbs = 0;

        foreach (var row in rows)
        {
            var moves = StartsWithRoot(row.Path, oldPrefix);
            var thumbMoves = row.ThumbPath is { } thumb && StartsWithRoot(thumb, oldPrefix);
            if (!moves && !thumbMoves)
            {
                untouched++;
                continue;
            }

            // Path and thumbnail move independently: a row may be listed here for its thumbnail
            // alone, with its path unchanged.
            var newPath = moves ? newPrefix + row.Path[oldPrefix.Length..] : row.Path;
            var newThumb = thumbMoves ? newPrefix + row.ThumbPath![oldPrefix.Length..] : row.ThumbPath;

            if (moves && !outside.Add(newPath))
            {
                throw new InvalidOperationException(
                    $"Refusing to rewrite the index: capture {row.Id} would move to {newPath}, "
                    + "where a different row already sits. Two rows cannot share a path, so this "
                    + "needs a human to decide which capture is the real one. Nothing has been changed.");
            }

            if (thumbMoves)
            {
                thumbs++;
            }

            rewritten.Add((row.Id, row.Path, newPath, newThumb, thumbMoves));
        }

        // The thumbnail is always written back, either moved or as it was, which includes keeping
        // a null as NULL.
        foreach (var (id, _, newPath, newThumb, _) in rewritten)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE captures SET path = $path, thumb_path = $thumb WHERE id = $id;";
            command.Parameters.AddWithValue("$path", newPath);
            command.Parameters.AddWithValue("$thumb", (object?)newThumb ?? DBNull.Value);
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }

        transaction.Commit();

        // The count covers only rows whose path text really changed; a row moved for its thumbnail
        // alone, or whose new path equals the old, is not counted here.
        return new IndexPathRewrite(
            CapturesRewritten: rewritten.Count(m => !string.Equals(m.OldPath, m.NewPath, StringComparison.Ordinal)),
            ThumbnailsRewritten: thumbs,
            LeftWhereTheyWere: untouched);
    }

    private sealed record PathRow(long Id, string Path, string? ThumbPath);

    // Only id, path and thumb_path are read, so a captures table without the later columns still
    // answers.
    private static List<PathRow> ReadPaths(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT id, path, thumb_path FROM captures ORDER BY id;";
        var rows = new List<PathRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new PathRow(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2)));
        }

        return rows;
    }

    private static SqliteConnection Open(string databasePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    private static string WithSeparator(string root)
        => Trim(root) + Path.DirectorySeparatorChar;

    private static string Trim(string path)
        => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// The match ignores case, just as Windows paths do, so "c:\shots\" matches "C:\Shots\".
    /// </summary>
    private static bool StartsWithRoot(string path, string rootWithSeparator)
        => path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
}

public sealed record IndexPathRewrite(int CapturesRewritten, int ThumbnailsRewritten, int LeftWhereTheyWere);
