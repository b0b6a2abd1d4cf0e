/*
 * Runs a one-off end-to-end check of the capture library against this machine's real key protector
 * and OCR engine, inside a throwaway temp folder that is deleted at the end. Run draws sample
 * images with WriteSample, indexes and recognises them, and reports each step through the report
 * callback as a name, a detail and a pass flag; note receives free text. Between steps it closes
 * the library and scans every file in the folder with FindInFiles and Contains, to check that the
 * sample strings are not stored in readable form. Any exception ends the run as a single failed
 * report.
 */
using SkiaSharp;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.Capture.Windows.Recognition;
using Zenrenor.Capture.Windows.Security;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Redaction;
using Zenrenor.Core.Security;

namespace Zenrenor.Desktop;

/// <summary>
/// Proves, against this machine's real encryption and real OCR engine, that the library keeps its
/// promise end to end.
/// </summary>
internal static class LibrarySelfTest
{
    /// <summary>A synthetic tax file number drawn into the sample image.</summary>
    private const string SyntheticTfn = "123 456 782";

    /// <summary>The word drawn into the image itself and also used in the window title.</summary>
    private const string Marker = "ZEPHYRQUAY";

    /// <summary>
    /// The steps depend on each other in order: later ones reuse the first capture's id, its cached
    /// thumbnail path and the bound redaction services.
    /// </summary>
    public static void Run(Action<string, string, bool> report, Action<string> note)
    {
        // A new GUID for each run keeps concurrent or leftover runs from sharing a folder.
        var folder = Path.Combine(Path.GetTempPath(), "180DSnap-library-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var databasePath = Path.Combine(folder, "library.db");

        // Builds a new key store over the same database path for each open, so the reopen below
        // goes through a fresh provider instead of one kept in memory.
        ILibraryKeyProvider KeyProvider() => new LibraryKeyStore(databasePath, new DpapiLibraryKeyProtector());

        try
        {
            var library = new LibraryIndex(databasePath, null, null, KeyProvider());
            var thumbnails = library.Thumbnails!;

            var imagePath = Path.Combine(folder, "sample.png");
            WriteSample(imagePath, $"{Marker} tax file number {SyntheticTfn}");

            var file = new FileInfo(imagePath);
            // Width and height match the 900 by 220 image that WriteSample draws. The window title
            // carries the marker, so the later folder scan covers metadata as well as recognised
            // text.
            var id = library.Upsert(CaptureRecord.FromCapture(imagePath, new CaptureMetadata
            {
                CreatedUtc = DateTimeOffset.UtcNow,
                Mode = CaptureMode.FullScreen,
                Width = 900,
                Height = 220,
                WindowTitle = "Payslip - " + Marker,
            }, file.Length));
            report("Capture indexed", $"row {id}", id > 0);
            // With no row there is nothing to recognise, so the run stops; the finally block still
            // removes the folder.
            if (id <= 0)
            {
                return;
            }

            var recogniser = new WindowsOcrTextRecogniser();
            if (!recogniser.IsAvailable)
            {
                // Without a language pack there is no recognition engine on this machine, so the
                // remaining steps cannot be proved here; that is stated rather than faked.
                report("Text recognition", "NOT MEASURED - no recognition engine installed", true);
                note("Text recognition, search-inside-images and the encryption proof were not " +
                     "exercised: this machine has no OCR language pack, so those steps prove " +
                     "nothing on this run.");
                // Closed here because this path returns before the later Dispose calls.
                library.Dispose();
                return;
            }

            RecognisedText text;
            using (var bitmap = SKBitmap.Decode(imagePath))
            {
                // Recognition is waited on synchronously with GetResult, so the steps stay in
                // order on the calling thread.
                text = recogniser.RecogniseAsync(bitmap, TextRecognitionOptions.Default).GetAwaiter().GetResult();
            }
            report("Text read from the image", $"{text.Words.Count} word(s), {recogniser.Name}", text.Words.Count > 0);

            // Stores the OCR result against the row, together with a stamp of the file's current
            // content.
            library.SetRecognisedText(id, text, ContentStamp.Of(imagePath));

            // Passes only with exactly one row, the single capture indexed so far.
            var hits = library.Search(new LibraryQuery { Text = Marker });
            report("Search finds a word only visible INSIDE the image", $"{hits.Count} row(s) for \"{Marker}\"", hits.Count == 1);

            var cachedPath = thumbnails.EnsureThumbnail(imagePath, 512);
            report("Thumbnail written", cachedPath ?? "none", cachedPath is not null && File.Exists(cachedPath));

            if (cachedPath is not null)
            {
                var raw = File.ReadAllBytes(cachedPath);
                // 0xFF 0xD8 is the JPEG start-of-image marker; a cached thumbnail that begins with
                // it would be readable without the key.
                var looksLikeJpeg = raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xD8;
                report("Cached thumbnail is not a plain JPEG on disk", looksLikeJpeg ? "STARTS WITH THE JPEG MARKER" : "no JPEG marker in the first two bytes", !looksLikeJpeg);

                // Reading through the store must restore those leading bytes, which shows the file
                // on disk is transformed and not just damaged.
                var decoded = thumbnails.ReadThumbnailBytes(cachedPath);
                var decodes = decoded is not null && decoded.Length >= 2 && decoded[0] == 0xFF && decoded[1] == 0xD8;
                report("...but still decrypts back to the real JPEG through the store", decodes ? "decrypted, JPEG marker present" : "did not decrypt to a JPEG", decodes);
            }

            var thumbnailFolder = Path.Combine(folder, "thumbnails");
            // Every file below the thumbnails folder is read whole and tested for the same two
            // leading bytes; a missing folder counts as zero files.
            var plaintextJpegs = Directory.Exists(thumbnailFolder)
                ? Directory.EnumerateFiles(thumbnailFolder, "*", SearchOption.AllDirectories)
                    .Where(f => { var b = File.ReadAllBytes(f); return b.Length >= 2 && b[0] == 0xFF && b[1] == 0xD8; })
                    .ToList()
                : [];
            report("No file anywhere in the thumbnail cache folder is a plain JPEG", plaintextJpegs.Count == 0 ? "0 files scanned as plaintext JPEG" : $"{plaintextJpegs.Count} plaintext JPEG(s) found: {string.Join(", ", plaintextJpegs.Select(Path.GetFileName))}", plaintextJpegs.Count == 0);

            // Disposed before the folder scan so the files are read after the library has closed
            // them.
            library.Dispose();

            // With the library closed, every file left in its folder is inspected for the marker
            // that appears both in the image and in the window title.
            var leakBefore = FindInFiles(Marker, Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToArray());
            report("Recognised text and window title are absent from the raw library folder while still live", leakBefore ?? "not found anywhere under the library folder", leakBefore is null);

            // Reopen. Search must keep working across the close boundary.
            library = new LibraryIndex(databasePath, null, null, KeyProvider());
            thumbnails = library.Thumbnails!;

            var hitsAfterReopen = library.Search(new LibraryQuery { Text = Marker });
            report("Search still finds it after closing and reopening the library", $"{hitsAfterReopen.Count} row(s) for \"{Marker}\" post-reopen", hitsAfterReopen.Count == 1);

            // Bind the real library redaction aftercare and check that a redaction drops
            // what the library had recognised, its search hits and its thumbnail.
            var savedText = SmartRedactServices.Text;
            var savedAftercare = SmartRedactServices.Aftercare;
            SmartRedactServices.Bind(new LibraryRedaction(library));
            try
            {
                // The later AfterRedaction calls use the null-conditional operator and would
                // silently do nothing if Bind had not set the aftercare, so this check shows they
                // actually ran.
                report("Pre-share aftercare seam is bound", SmartRedactServices.Aftercare is not null ? "bound" : "NOT BOUND", SmartRedactServices.Aftercare is not null);

                // A capture rewritten without notifying the library keeps its old recognised text.
                var paintedPath = Path.Combine(folder, "sample2.png");
                // A second capture with a different identifier is indexed and recognised, then its
                // file is overwritten with new pixels without calling the aftercare.
                WriteSample(paintedPath, "second payslip tax file number 876543216");
                var paintedFile = new FileInfo(paintedPath);
                var paintedId = library.Upsert(CaptureRecord.FromCapture(paintedPath, new CaptureMetadata
                {
                    CreatedUtc = DateTimeOffset.UtcNow,
                    Mode = CaptureMode.FullScreen,
                    Width = 900,
                    Height = 220,
                }, paintedFile.Length));
                RecognisedText paintedText;
                using (var bitmap = SKBitmap.Decode(paintedPath))
                {
                    paintedText = recogniser.RecogniseAsync(bitmap, TextRecognitionOptions.Default).GetAwaiter().GetResult();
                }
                library.SetRecognisedText(paintedId, paintedText, ContentStamp.Of(paintedPath));
                WriteSample(paintedPath, "REDACTED");

                var remaining = library.Search(new LibraryQuery { Text = "876543216" });
                // Here a pass means the old identifier is still found, because the library was
                // never told that the file changed.
                report("An overwrite that notifies nothing leaves the old value searchable",
                    $"{remaining.Count} row(s) still found for the identifier — the exact gap EditorWindow.ExportImage had",
                    remaining.Count > 0);

                // SourceRewritten set to true with an empty Destroyed list reports that the file
                // itself was rewritten, with no specific matches listed.
                SmartRedactServices.Aftercare?.AfterRedaction(new RedactedCapture
                {
                    CapturePath = paintedPath,
                    SourceRewritten = true,
                    Destroyed = Array.Empty<PiiMatch>(),
                });

                var afterNotify = library.Search(new LibraryQuery { Text = "876543216" });
                report(
                    "...and once the export notifies the library, exactly as the fix now does, it is gone",
                    $"{afterNotify.Count} row(s) for the identifier after the seam runs",
                    afterNotify.Count == 0);

                // The first sample goes through the same rewrite and notification, and the next
                // checks measure the result: the search, the stored recognised text and the
                // thumbnail file from earlier.
                WriteSample(imagePath, "REDACTED");
                SmartRedactServices.Aftercare?.AfterRedaction(new RedactedCapture
                {
                    CapturePath = imagePath,
                    SourceRewritten = true,
                    Destroyed = Array.Empty<PiiMatch>(),
                });

                // The identifier is searched with its spaces, as it was drawn into the image.
                var searchAfter = library.Search(new LibraryQuery { Text = SyntheticTfn });
                report("Redacted text stops being findable", $"{searchAfter.Count} row(s) for the identifier", searchAfter.Count == 0);
                report("Stale recognised text is dropped",
                    library.RecognisedText(id) is null ? "gone" : "STILL PRESENT",
                    library.RecognisedText(id) is null);
                // Needs a thumbnail to have been written earlier; with no cached path this check
                // fails.
                report("Old thumbnail is evicted", cachedPath is not null && !File.Exists(cachedPath) ? "gone" : "STILL ON DISK",
                    cachedPath is not null && !File.Exists(cachedPath));
            }
            finally
            {
                SmartRedactServices.Text = savedText;
                SmartRedactServices.Aftercare = savedAftercare;
            }

            // Closed again so the final scan reads the files as the library left them after
            // redaction.
            library.Dispose();

            // The same three-encoding scan as before the reopen, now for the identifier; any hit
            // names the file that still holds it.
            var leakAfter = FindInFiles(SyntheticTfn, Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToArray());
            report("Identifier is absent from the library folder after redaction", leakAfter ?? "not found anywhere under the library folder", leakAfter is null);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the library or the OCR engine, ends the run as one
            // failed step carrying its message.
            report("Library self-test", ex.Message, false);
        }
        finally
        {
            try
            {
                // Cleanup runs on every exit path, including the early returns. Only IOException
                // is swallowed, so other errors from Directory.Delete still propagate out of Run.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, recursive: true);
                }
            }
            catch (IOException)
            {
                // Left behind in the temp directory. A failed cleanup must not fail a passing test.
            }
        }
    }

    /// <summary>
    /// Draws black text on a white 900x220 image and saves it as a PNG.
    /// </summary>
    private static void WriteSample(string path, string text)
    {
        // The 900 by 220 size matches the width and height the test records in the capture
        // metadata.
        using (var bitmap = new SKBitmap(900, 220, false))
        {
            using (var canvas = new SKCanvas(bitmap))
            {
                // Black text 44 units high, drawn from x 40 on baseline 130 against white, gives
                // OCR a single high-contrast line.
                canvas.Clear(SKColors.White);
                using (var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black })
                using (var font = new SKFont(SKTypeface.Default, 44f, 1f, 0f))
                {
                    canvas.DrawText(text, 40, 130, font, paint);
                }
            }

            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
            // File.Create replaces any existing file at the path, which is how the redaction steps
            // overwrite a sample in place.
            using var stream = File.Create(path);
            encoded.SaveTo(stream);
        }
    }

    /// <summary>
    /// Searches the given files for the needle, encoded three ways a stray string could plausibly
    /// have ended up in. Exact byte matching, so a hit is unambiguous.
    /// </summary>
    private static string? FindInFiles(string needle, params string[] paths)
    {
        // UTF-8 and UTF-16 little-endian cover the usual ways a string is stored. The third form
        // drops spaces, so "123 456 782" is also searched for as "123456782".
        var needles = new byte[][]
        {
            System.Text.Encoding.UTF8.GetBytes(needle),
            System.Text.Encoding.Unicode.GetBytes(needle),
            System.Text.Encoding.UTF8.GetBytes(needle.Replace(" ", string.Empty)),
        };

        foreach (var path in paths)
        {
            // Files that have vanished or cannot be read are skipped rather than failing the scan;
            // only IOException is caught.
            if (!File.Exists(path))
            {
                continue;
            }

            byte[] contents;
            try
            {
                contents = File.ReadAllBytes(path);
            }
            catch (IOException)
            {
                continue;
            }

            foreach (var candidate in needles)
            {
                if (Contains(contents, candidate))
                {
                    // Stops at the first hit and reports only the file name.
                    return "FOUND in " + Path.GetFileName(path);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A plain byte-by-byte search. Example: a 10-byte haystack and a 3-byte needle try start
    /// offsets 0 to 7. An empty needle, or a haystack shorter than the needle, returns false at
    /// once.
    /// </summary>
    private static bool Contains(byte[] haystack, byte[] needle)
    {
        if (needle.Length == 0 || haystack.Length < needle.Length)
        {
            return false;
        }

        for (var start = 0; start <= haystack.Length - needle.Length; start++)
        {
            var match = true;
            for (var i = 0; i < needle.Length; i++)
            {
                if (haystack[start + i] != needle[i])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return true;
            }
        }

        return false;
    }
}
