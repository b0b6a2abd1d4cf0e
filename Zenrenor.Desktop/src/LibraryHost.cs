/*
 * Opens the capture library under a storage folder and keeps it fed while the app runs. Create
 * opens or recovers the index beside the captures, sets up Windows OCR when an engine is present,
 * runs best-effort cleanup, and starts whichever reindex and sidecar sweep the folder's state
 * calls for. The background ones are exposed as tasks. Record and CatchUpFromDisk add rows to the
 * index, and each then asks for a text recognition pass; a shared flag lets only one drain run at
 * a time. Dispose stops the recognition queue before closing the index it was built on.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Zenrenor.Capture;
using Zenrenor.Capture.Windows.Recognition;
using Zenrenor.Capture.Windows.Recording;
using Zenrenor.Capture.Windows.Security;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Recording.Transcription;
using Zenrenor.Core.Security;
using Zenrenor.Core.Storage;

namespace Zenrenor.Desktop;

/// <summary>
/// Owns the capture library for the running app: the index, its thumbnails, background text
/// recognition, transcripts and auto-tag settings.
/// </summary>
internal sealed class LibraryHost : IDisposable
{
    private readonly LibraryIndex _index;
    private readonly ThumbnailStore _thumbnails;
    /// <summary>
    /// The queue and the recogniser are both null when no OCR engine is available or when setting
    /// one up threw, so each use checks for null first.
    /// </summary>
    private readonly TextRecognitionQueue? _recognition;
    private readonly WindowsOcrTextRecogniser? _recogniser;
    private readonly TranscriptSidecarStore _transcripts;
    private readonly AutoTagSettings _autoTags;
    /// <summary>
    /// Holds 0 while no recognition pass is running and 1 while one is. It is changed only through
    /// Interlocked, so concurrent callers agree on its value.
    /// </summary>
    private int _passRunning;

    /// <summary>
    /// Private, so instances come only from Create, which does the opening, recovery and background
    /// work before handing the pieces over.
    /// </summary>
    private LibraryHost(
        LibraryIndex index,
        ThumbnailStore thumbnails,
        TextRecognitionQueue? recognition,
        WindowsOcrTextRecogniser? recogniser,
        TranscriptSidecarStore transcripts,
        AutoTagSettings autoTags)
    {
        _index = index;
        _thumbnails = thumbnails;
        _recognition = recognition;
        _recogniser = recogniser;
        _transcripts = transcripts;
        _autoTags = autoTags;
    }

    public AutoTagSettings AutoTags => _autoTags;

    public LibraryIndex Index => _index;

    public ThumbnailStore Thumbnails => _thumbnails;

    public TranscriptSidecarStore Transcripts => _transcripts;

    /// <summary>
    /// False when OCR could not be set up, because the recogniser field is then null.
    /// </summary>
    public bool RecognitionAvailable => _recogniser?.IsAvailable ?? false;

    /// <summary>
    /// Set by Create only when opening the database needed recovery; null otherwise.
    /// </summary>
    public string? RecoveryNotice { get; private init; }

    /// <summary>
    /// Non-null only when Create found no database file and the newly opened index was empty, so
    /// the first scan of the storage folder runs in the background.
    /// </summary>
    public Task<ReindexReport>? CatchUpReindex { get; private set; }

    /// <summary>
    /// Null when the completion file from an earlier clean sweep already exists in the index
    /// folder.
    /// </summary>
    public Task<SidecarMigrationReport>? SidecarSweep { get; private set; }

    /// <summary>
    /// Indexes every PNG under the storage folder that the library does not know yet. Returns the
    /// number of captures added, or 0 when the folder could not be read.
    /// </summary>
    public int CatchUpFromDisk(string storageFolder)
    {
        try
        {
            // Files under the .index subfolder are skipped so that the library's own files are
            // never indexed as captures. The match is a case-insensitive substring test on the
            // full path.
            var files = Directory.EnumerateFiles(storageFolder, "*.png", SearchOption.AllDirectories)
                .Where(p => !p.Contains(Path.Combine(storageFolder, ".index"), StringComparison.OrdinalIgnoreCase));

            var added = 0;
            foreach (var path in files)
            {
                // Paths the index already knows are left untouched, so running this again adds
                // only new files.
                if (_index.GetByPath(path) is not null)
                {
                    continue;
                }

                var file = new FileInfo(path);
                // The image is decoded only to fill in its size. When decoding returns null, the
                // record is still added, with width and height 0.
                using (var bitmap = ThumbnailStore.DecodeScaled(path, 64, null))
                {
                    _index.Upsert(CaptureRecord.FromCapture(path, new CaptureMetadata
                    {
                        CreatedUtc = file.CreationTimeUtc,
                        Mode = CaptureMode.Imported,
                        Width = bitmap?.Width ?? 0,
                        Height = bitmap?.Height ?? 0,
                    }, file.Length));
                    added++;
                }
            }

            // A recognition pass is requested only when something new was indexed.
            if (added > 0)
            {
                RequestRecognitionPass();
            }

            return added;
        }
        catch (Exception)
        {
            // Any exception, including one partway through the loop, yields 0. Rows already
            // upserted before it stay in the index.
            return 0;
        }
    }

    public static LibraryHost Create(string storageFolder, IShellIntegration shell, ILibraryKeyProvider? keyProvider = null)
    {
        // The index folder lives inside the storage folder, which is why CatchUpFromDisk filters
        // it out.
        var indexFolder = Path.Combine(storageFolder, ".index");
        Directory.CreateDirectory(indexFolder);
        var databasePath = Path.Combine(indexFolder, "library.db");
        // Checked before OpenOrRecover runs, so it records whether a database existed at start-up.
        // That later decides whether a background reindex is needed.
        var existed = File.Exists(databasePath);

        // Without an injected provider, keys come from a store beside the database, protected
        // through DpapiLibraryKeyProtector.
        var keys = keyProvider ?? new LibraryKeyStore(databasePath, new DpapiLibraryKeyProtector());

        LibraryRecoveryReport recovery = default;
        // The shell is cast to IRecycleBin, so a shell that does not implement it throws here. The
        // two video callbacks defined below let the index read the first frame and the size of
        // recordings.
        var index = LibraryIndex.OpenOrRecover(databasePath, out recovery, (IRecycleBin)shell, null, keys, DecodeFirstVideoFrame, ProbeVideoDimensions);
        // Falls back to a store placed beside the database file when the index does not supply
        // one.
        var thumbnails = index.Thumbnails ?? ThumbnailStore.BesideDatabase(index.DatabasePath, null, null);

        WindowsOcrTextRecogniser? recogniser = null;
        TextRecognitionQueue? recognition = null;
        // Any failure while creating the recogniser or the queue leaves recognition off instead of
        // stopping the library from opening.
        try
        {
            recogniser = new WindowsOcrTextRecogniser();
            if (recogniser.IsAvailable)
            {
                // Each queued capture is decoded through DecodeScaled with 2048 before OCR. A file
                // that cannot be decoded yields empty text rather than an error.
                recognition = new TextRecognitionQueue(index, async (path, token) =>
                {
                    using var bitmap = ThumbnailStore.DecodeScaled(path, 2048, null);
                    if (bitmap is null)
                    {
                        return RecognisedText.Empty;
                    }

                    return await recogniser.RecogniseAsync(bitmap, TextRecognitionOptions.Default, token).ConfigureAwait(false);
                }, 2);
            }
        }
        catch (Exception)
        {
            recogniser = null;
            recognition = null;
        }

        try
        {
            // Runs before the host is built; a failure only skips the purge.
            index.PurgeStaleRecognisedText(CancellationToken.None);
        }
        catch (Exception)
        {
            // Best effort: the library still opens.
        }

        try
        {
            LibraryMaintenance.SweepOrphanedThumbnails(index, thumbnails, CancellationToken.None);
        }
        catch (Exception)
        {
            // Best effort: the library still opens.
        }

        // The transcript store shares the index's key provider, and auto-tag settings are kept
        // beside the database.
        var host = new LibraryHost(index, thumbnails, recognition, recogniser, new TranscriptSidecarStore(keys, index), AutoTagSettings.BesideDatabase(databasePath))
        {
            RecoveryNotice = recovery.Recovered ? recovery.Notice : null,
        };

        // A recovered database is rebuilt from the files synchronously, so Create returns only
        // after that reindex. A brand-new, empty database is filled in the background instead, and
        // an existing healthy one is not reindexed at all.
        if (recovery.Recovered)
        {
            try
            {
                LibraryMaintenance.Reindex(index, storageFolder, null, CancellationToken.None);
            }
            catch (Exception)
            {
                // Best effort: the library still opens.
            }
        }
        else if (!existed && index.Count() == 0)
        {
            host.CatchUpReindex = Task.Run(() => LibraryMaintenance.Reindex(index, storageFolder, null, CancellationToken.None));
        }

        var sidecarSweepMarkerPath = Path.Combine(indexFolder, "sidecar-migration.marker");
        var sidecarSweepCompletePath = Path.Combine(indexFolder, "sidecar-migration.complete");
        // The sweep runs again on every start until one finishes cleanly. The marker path is
        // handed to the sweep, while the completion file is written here.
        if (!File.Exists(sidecarSweepCompletePath))
        {
            host.SidecarSweep = Task.Run(() =>
            {
                try
                {
                    var report = SidecarMigration.Sweep(storageFolder, sidecarSweepMarkerPath, false, null, CancellationToken.None);
                    // Completion is recorded only when there was no abort, no failure and no
                    // unreadable folder, so a partial sweep runs again next time.
                    if (!report.Aborted && report.Failures.Count == 0 && report.UnreadableFolders.Count == 0)
                    {
                        File.WriteAllText(sidecarSweepCompletePath, DateTimeOffset.UtcNow.ToString("O"));
                    }

                    return report;
                }
                catch (Exception ex)
                {
                    // An exception becomes an aborted report carrying its message, so the
                    // SidecarSweep task completes instead of faulting.
                    return new SidecarMigrationReport
                    {
                        RootFolder = storageFolder,
                        Aborted = true,
                        AbortReason = ex.Message,
                    };
                }
            });
        }

        return host;
    }

    public void Record(StoredCapture stored)
    {
        try
        {
            var record = CaptureRecord.FromCapture(stored.Path, stored.Metadata, stored.Bytes);
            // The upsert returns the row id, which is used to reload the saved record for
            // auto-tagging.
            var id = _index.Upsert(record);

            try
            {
                // Rules are loaded on every call. With no rules, nothing is reloaded or tagged.
                var rules = _autoTags.Load();
                if (rules.Count > 0)
                {
                    var saved = _index.Get(id);
                    if (saved is not null)
                    {
                        new AutoTagger(_index, _autoTags.HistoryPath).Apply(saved, rules);
                    }
                }
            }
            catch (Exception)
            {
                // Auto-tagging never blocks recording the capture.
            }

            // The 512 thumbnail is built off the calling thread, and Record does not wait for it.
            Task.Run(() =>
            {
                try
                {
                    _thumbnails.EnsureThumbnail(stored.Path, 512);
                }
                catch (Exception)
                {
                    // The thumbnail is rebuilt on demand.
                }
            });

            // Reached only after a successful upsert. An exception in the upsert skips this and is
            // swallowed below.
            RequestRecognitionPass();
        }
        catch (Exception)
        {
            // Recording into the library never fails the capture itself.
        }
    }

    /// <summary>
    /// Starts at most one background drain of the recognition queue. Example: if Record and
    /// CatchUpFromDisk both call this while a drain is running, the exchange returns 1 for each,
    /// and both return at once without starting a second drain.
    /// </summary>
    private void RequestRecognitionPass()
    {
        if (_recognition is null)
        {
            return;
        }

        // Exchange sets the flag to 1 and returns the old value, so only the caller that saw 0
        // goes on to start a drain.
        if (Interlocked.Exchange(ref _passRunning, 1) == 1)
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                await _recognition.DrainAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The next request starts another pass.
            }
            finally
            {
                // Cleared in finally so that a failed drain does not block later passes.
                Interlocked.Exchange(ref _passRunning, 0);
            }
        });
    }

    public void Dispose()
    {
        if (_recognition is not null)
        {
            // The queue is disposed synchronously and before the index, because it was built on
            // that index.
            _recognition.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        _index.Dispose();
    }

    /// <summary>
    /// Handed to the index as its first-frame decoder; any decoder exception becomes null.
    /// </summary>
    internal static SKBitmap? DecodeFirstVideoFrame(string path)
    {
        try
        {
            return Mp4SourceReaderDecoder.TryDecodeFirstFrameForThumbnail(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Handed to the index to size recordings. On an exception the size is 0 by 0 and the result is
    /// false.
    /// </summary>
    private static bool ProbeVideoDimensions(string path, out int width, out int height)
    {
        try
        {
            return Mp4SourceReaderDecoder.TryProbeVideoFormat(path, out width, out height, out _);
        }
        catch (Exception)
        {
            width = 0;
            height = 0;
            return false;
        }
    }
}
