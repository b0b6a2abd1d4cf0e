/*
 * Tests for the capture library: the SQLite index and its text search with and without encryption,
 * reindexing and orphan repair, tag and duplicate rules, opening an older schema, rolling back an
 * interrupted folder migration, rewriting a PNG's density chunk and sealing values with the
 * library key. Each test starts from a folder made by DocumentTests.Folder.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Security;
using Zenrenor.Core.Storage;

namespace Zenrenor.Core.Tests;

public class LibraryTests
{
    /// <summary>
    /// Returns the same 32 bytes, 1 to 32, on every call, so an index and a LibraryCrypto built
    /// from it share one key.
    /// </summary>
    private sealed class FixedKey : ILibraryKeyProvider
    {
        public byte[] GetOrCreateKey() => Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    }

    /// <summary>
    /// Puts the words on one line, each 40 pixels wide and 12 high, the Nth starting at x = N × 50.
    /// </summary>
    private static RecognisedText Words(params string[] words) =>
        RecognisedText.FromLines([words.Select((w, i) => (w, new SKRectI(i * 50, 0, i * 50 + 40, 12))).ToList()]);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void IndexedCaptureIsFoundByAWordOfItsRecognisedText(bool encrypted)
    {
        var folder = DocumentTests.Folder();
        var database = Path.Combine(folder, "library.db");
        // The index is disposed before the raw files are read below.
        using (var index = new LibraryIndex(database, keyProvider: encrypted ? new FixedKey() : null))
        {
            long Add(string name, RecognisedText text)
            {
                var path = Path.Combine(folder, name);
                File.WriteAllBytes(path, [1, 2, 3]);
                var id = index.Upsert(new CaptureRecord { Path = path, CreatedUtc = DateTimeOffset.UtcNow, Width = 10, Height = 10 });
                index.SetRecognisedText(id, text);
                return id;
            }

            var invoice = Add("a.png", Words("Quarterly", "invoice", "total"));
            Add("b.png", Words("Holiday", "photos"));

            var found = index.Search(new LibraryQuery { Text = "invoice" });

            // Only the capture holding the word comes back, and its stored words keep their order,
            // so index 1 is "invoice".
            Assert.Equal([invoice], found.Select(r => r.Id));
            Assert.Equal("invoice", index.RecognisedText(invoice)!.Words[1].Text);
            Assert.Empty(index.Search(new LibraryQuery { Text = "budget" }));
        }

        // The library.db* pattern also takes in sidecar files beside the database; with a key the
        // word must appear in none, without one it must be readable.
        var stored = string.Concat(Directory.GetFiles(folder, "library.db*").Select(f => Encoding.UTF8.GetString(File.ReadAllBytes(f))));
        Assert.Equal(!encrypted, stored.Contains("Quarterly"));
    }

    [Fact]
    public void ReindexAndRepairLeaveTheLibrarysOwnFolderOut()
    {
        var folder = DocumentTests.Folder();
        var own = Directory.CreateDirectory(Path.Combine(folder, ".index", "thumbnails")).FullName;
        File.WriteAllBytes(Path.Combine(own, "a-1.jpg"), [1, 2, 3]);
        using (var bitmap = new SKBitmap(8, 8))
            File.WriteAllBytes(Path.Combine(folder, "placed.png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        // The database lives inside .index beside a thumbnail, the library's own folder that
        // maintenance must skip.
        using var index = new LibraryIndex(Path.Combine(folder, ".index", "library.db"));

        // Only placed.png is added; the thumbnail under .index is not counted.
        Assert.Equal(1, LibraryMaintenance.Reindex(index, folder).Added);
        // A record pointing into .index is forced in, and orphan repair removes it even though its
        // file exists.
        index.Upsert(new CaptureRecord { Path = Path.Combine(own, "a-1.jpg"), CreatedUtc = DateTimeOffset.UtcNow });
        Assert.Equal(1, LibraryMaintenance.OrphanRepair(index, folder).Removed);
        Assert.Equal(["placed.png"], index.Search(LibraryQuery.All).Select(r => r.FileName));
    }

    [Fact]
    public void ACaseOnlyTagRenameKeepsTheTagAndADuplicateStartsWithoutTheOriginalsOrganisation()
    {
        var folder = DocumentTests.Folder();
        using var index = new LibraryIndex(Path.Combine(folder, "library.db"));
        var path = Path.Combine(folder, "a.png");
        File.WriteAllBytes(path, [1, 2, 3]);
        var id = index.Upsert(new CaptureRecord { Path = path, CreatedUtc = DateTimeOffset.UtcNow });
        index.AddTag(id, "foo");
        index.SetFavourite(id, true);
        index.SetFlag(id, ColourFlag.Red);

        // A rename that changes only letter case must keep the tag, now spelled Foo.
        index.RenameTag("foo", "Foo");
        // The copy must carry none of the tag, favourite mark or flag set on the original.
        var copy = index.Duplicate(id).Capture!;

        Assert.Equal(["Foo"], index.Get(id)!.Tags);
        Assert.Empty(copy.Tags);
        Assert.False(copy.Favourite);
        Assert.Equal(ColourFlag.None, copy.Flag);
    }

    [Fact]
    public void ALibraryFromBeforeTheSchemaVersionKeyOpensWithItsCaptures()
    {
        var database = Path.Combine(DocumentTests.Folder(), "library.db");
        // Pooling=False makes disposing the connection release the file, so LibraryIndex opens it
        // afresh.
        using (var old = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            old.Open();
            using var create = old.CreateCommand();
            // The captures table as it stood before content_length and content_modified_ticks.
            create.CommandText = """
                CREATE TABLE captures(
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
                  duration_ms     INTEGER
                );
                INSERT INTO captures(path, created_utc) VALUES('/old/a.png', '2020-01-02T03:04:05.0000000Z');
                """;
            create.ExecuteNonQuery();
        }

        // Opening must bring this table up to date without losing the one inserted row.
        using var index = new LibraryIndex(database);

        Assert.Equal(["a.png"], index.Search(LibraryQuery.All).Select(r => r.FileName));
    }

    [Fact]
    public void AMigrationStoppedAfterCopyingRollsBackItsCopyAndKeepsTheUsersOwnFile()
    {
        var folder = DocumentTests.Folder();
        var (oldRoot, newRoot) = (Path.Combine(folder, "old"), Path.Combine(folder, "new"));
        var sentinel = Path.Combine(folder, "state", "migrated");
        Directory.CreateDirectory(Path.Combine(oldRoot, "2024"));
        File.WriteAllText(Path.Combine(oldRoot, "2024", "shot.png"), "capture");
        Directory.CreateDirectory(newRoot);
        File.WriteAllText(Path.Combine(newRoot, "mine.png"), "the user's own");

        // The callback throws once the Copied phase is reported, stopping the run after files
        // reached the new root.
        Assert.Throws<OperationCanceledException>(() => RebrandMigrationRunner.Run(oldRoot, newRoot, sentinel,
            phase => { if (phase == MigrationPhase.Copied) throw new OperationCanceledException("closed mid-way"); }));
        Assert.True(File.Exists(Path.Combine(newRoot, "2024", "shot.png")));

        // Rollback removes only what was copied: mine.png stays the sole entry in the new root and
        // the capture is still in the old root.
        Assert.True(RebrandMigrationRunner.RollBack(oldRoot, newRoot, sentinel));
        Assert.Equal([Path.Combine(newRoot, "mine.png")], Directory.GetFileSystemEntries(newRoot));
        Assert.True(File.Exists(Path.Combine(oldRoot, "2024", "shot.png")));
    }

    [Fact]
    public void AStampedPngStampedAgainHoldsOnlyTheNewDensity()
    {
        using var bitmap = new SKBitmap(4, 4);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);

        // Stamping twice must replace the first pHYs chunk, not add a second.
        var twice = PngDensity.Stamp(PngDensity.Stamp(png.ToArray(), 144), 192);

        var text = Encoding.Latin1.GetString(twice);
        var at = text.IndexOf("pHYs", StringComparison.Ordinal);
        Assert.Equal(at, text.LastIndexOf("pHYs", StringComparison.Ordinal));
        // The four bytes after the chunk type are the X density in pixels per metre, big-endian:
        // 192 dpi is 192 / 0.0254 ≈ 7559.05, stored as 7559.
        Assert.Equal(7559, (twice[at + 4] << 24) | (twice[at + 5] << 16) | (twice[at + 6] << 8) | twice[at + 7]);
        // Decoding shows the rewritten file is still a readable PNG.
        using var decoded = SKBitmap.Decode(twice);
        Assert.Equal(4, decoded.Width);
    }

    [Fact]
    public void SealedValuesOpenOnlyUntouchedAndUnderTheirOwnKey()
    {
        var crypto = new LibraryCrypto(new FixedKey().GetOrCreateKey());
        var other = new LibraryCrypto(new byte[32]);
        var sealedText = crypto.EncryptText("card 4111");

        Assert.Equal("card 4111", crypto.TryDecryptText(sealedText));
        Assert.NotEqual(sealedText, crypto.EncryptText("card 4111")); // fresh nonce every time
        // A different key opens nothing and gives null.
        Assert.Null(other.TryDecryptText(sealedText));
        var tampered = (byte[])sealedText.Clone();
        // Flipping one bit of the sealed value, or cutting it to 20 bytes, must also give null.
        tampered[14] ^= 1;
        Assert.Null(crypto.TryDecryptText(tampered));
        Assert.Null(crypto.TryDecrypt(sealedText[..20]));
    }
}
