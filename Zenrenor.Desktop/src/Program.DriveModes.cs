/*
 * Runs two scripted self-checks, one of the editor and one of the gallery, inside the live
 * Avalonia app. Each check prints an [ok] or [!!] line, and the app then shuts down with exit code
 * 0 when nothing failed, 1 when anything failed, or 2 when the binary is older than its source.
 * Each drive starts a background task that sends UI work to the dispatcher, waits on conditions
 * through PollAsync, photographs the finished window through the platform backend, and deletes its
 * temp folder in a finally block. Smaller helpers draw sample bitmaps, write PNGs and read the
 * clipboard's file list through native calls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using Zenrenor.App.Editor;
using Zenrenor.App.Settings;
using Zenrenor.Capture.Windows;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Library;

namespace Zenrenor.Desktop;

internal static partial class Program
{
    /// <summary>
    /// Returns at once. The checks run on a thread-pool task, so the UI thread stays free to open
    /// and render the editor whenever the task sends work to it.
    /// </summary>
    private static void DriveEditor(string shotPath)
    {
        // A binary older than its source would report a pass that judged nothing, so refuse before the
        // window opens and say why.
        if (BinaryIsOlderThanSource(out string? stale))
        {
            Console.Error.WriteLine(stale);
            // Post queues the shutdown on the UI thread instead of waiting for it. Exit code 2
            // tells a stale build apart from a run whose checks failed, which exits with 1.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                Lifetime()?.Shutdown(2));
            return;
        }

        // The task is not awaited. Exceptions thrown inside the try are caught below and counted,
        // so they still show up in the exit code.
        _ = Task.Run(async () =>
        {
            // Counts failed checks plus a crash, if one happens. The finally block reads it to
            // choose between exit code 0 and 1.
            int failures = 0;

            // Prints one result line and counts it as a failure when ok is false. Success lines
            // and failure lines differ only in their prefix.
            void Report(string label, string detail, bool ok)
            {
                if (!ok)
                {
                    failures++;
                }

                Console.WriteLine((ok ? "  [ok] " : "  [!!] ") + label + " - " + detail);
            }

            Console.WriteLine("Editor and sharing surfaces");
            Console.WriteLine(new string('-', 62));

            // A unique folder directly under %TEMP%, so every file the drive writes is in one place that
            // is removed again at the end.
            string folder = Path.Combine(Path.GetTempPath(), "180DSnap-driveeditor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            try
            {
                // A fixed wait before the first UI call, so the application has finished starting
                // before the drive opens windows.
                await Task.Delay(800);

                // Forces the share gate on, so that the Copy button below has to pass the
                // pre-share scan. If no recogniser is installed, the gate is switched off again
                // further down.
                Zenrenor.App.Sharing.ShareGateServices.IsEnabled = () => true;
                bool recogniserPresent = Zenrenor.App.Sharing.ShareGateServices.Recognise is not null;
                var drive = new EditorDriveContext
                {
                    SamplePath = Path.Combine(folder, "editor-sample.png"),
                    ExportPath = Path.Combine(folder, "editor-export.png"),
                    ProjectPath = Path.Combine(folder, "editor-project.snapx"),
                };
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(drive.OpenSampleEditor);
                EditorWindow window = drive.Window;

                // The check passes only when the opened sample document carries at least four
                // annotations.
                Report("Editor opened with a real document", $"{window.Session.Document.Width}x{window.Session.Document.Height}, {window.Session.Document.Annotations.Count} annotation(s)", window.Session.Document.Annotations.Count >= 4);

                // Checks every 150 ms, the PollAsync default, for up to 10 s.
                bool recentAllSettled = await PollAsync(drive.IsRecentStripSettledAsync, timeoutMs: 10000);

                Report("Recent filmstrip settled", recentAllSettled ? "every tile resolved" : "still loading after 10 s", recentAllSettled);

                if (!recogniserPresent)
                {
                    // Skipping in silence would read as "the editor drove", so say so and turn the gate off.
                    Console.WriteLine("  NOTE: no recognition engine installed - the pre-share scan was not exercised at run time on this machine.");
                    Zenrenor.App.Sharing.ShareGateServices.IsEnabled = () => false;
                }
                else
                {
                    using SkiaSharp.SKBitmap sampleBitmap = BuildRedactionSample().Bitmap;
                    // The verdict is inverted: the check passes only when the gate refuses to
                    // proceed, because the sample is built to look like a payslip.
                    Zenrenor.App.Sharing.ShareGateBitmapResult verdict = await Zenrenor.App.Sharing.SharePiiGate.CheckAsync(
                        null, sampleBitmap, null, "share this", default,
                        Zenrenor.App.Sharing.ShareDestinationKind.Email);
                    Report("Pre-share scan verdict on a synthetic payslip",
                        verdict.Proceed ? "ALLOWED - the scan failed to stop a payslip" : "blocked, review required", !verdict.Proceed);
                }

                var uiClipboard = new Zenrenor.Capture.Windows.WindowsClipboardService();
                // Writing text replaces whatever was on the clipboard. Any file list read back
                // afterwards must therefore come from the Copy button and not from an earlier
                // copy.
                uiClipboard.SetText("180DSnap editor drive sentinel");
                // ClickCopyButton returns false when it cannot find the button, which is reported
                // separately from a copy that never arrived.
                bool hasCopy = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(drive.ClickCopyButton);
                if (!hasCopy)
                {
                    Report("Copy button placed the image on the clipboard", "the Copy button was not found in the window", false);
                }
                else
                {
                    // Checks every 500 ms for up to 30 s. It passes when any listed file exists
                    // and decodes to 820x470, the same size DrawEditorDriveSample draws.
                    bool copied = await PollAsync(
                        () => Task.FromResult(ReadClipboardFileDrop().Any(file =>
                        {
                            if (!File.Exists(file))
                            {
                                return false;
                            }
                            using SkiaSharp.SKBitmap decoded = SkiaSharp.SKBitmap.Decode(file);
                            return decoded is not null && decoded.Width == 820 && decoded.Height == 470;
                        })),
                        timeoutMs: 30000, stepMs: 500);

                    if (!copied)
                    {
                        // Diagnostics are printed only on failure: the count of scratch PNGs, the
                        // clipboard formats present, and the texts visible in the window.
                        int scratchFiles = Directory.Exists(ClipboardScratch.Shared.Folder)
                            ? Directory.GetFiles(ClipboardScratch.Shared.Folder, "clipboard-*.png").Length
                            : 0;
                        string windowTexts = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(drive.DescribeVisibleText);
                        Console.WriteLine($"  copy diagnostics: {scratchFiles} scratch file(s); formats: {DescribeClipboardFormats()}; window texts: {windowTexts}");
                    }

                    Report("Copy button placed the image on the clipboard", copied ? "file drop decodes to 820x470"
                        + (recogniserPresent ? " after the pre-share scan" : " (scan off: no OCR)") : "no matching file drop within 30 s", copied);
                }

                // The native save-file picker needs real input, so the export is written straight to a known path.
                string exportPath = drive.ExportPath;
                // Writes to drive.ExportPath directly, without showing the save dialog.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(drive.ExportSample);

                // A missing file and an undecodable file both give null here, so both fail the
                // check. The bitmap is disposed as soon as the report is printed.
                using (SkiaSharp.SKBitmap? exported = File.Exists(exportPath) ? SkiaSharp.SKBitmap.Decode(exportPath) : null)
                {
                    Report("Export wrote a flattened image", exported is null ? "missing or unreadable" : $"{exported.Width}x{exported.Height}, decodes", exported is not null);
                }

                Console.WriteLine("  NOTE: the native save-file picker was not driven, and neither were Email, Print, drag-out or the library's export aftercare - the picker and drag-out need real input, Email and Print have no wired caller yet, and aftercare would file a throwaway image into the user's real library.");

                string projectPath = drive.ProjectPath;
                // Saving may finish asynchronously, so the result is checked by polling for up to
                // 10 s rather than right after the call.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(drive.SaveProject);
                bool projectSaved = await PollAsync(drive.ProjectSavedAsync, timeoutMs: 10000);

                Report("Project saved through the retained-content guard", projectSaved ? Path.GetFileName(projectPath) : "no file within 10 s", projectSaved);

                // Runs last, so the image shows the editor after every interaction above.
                await PhotographAsync(window, shotPath, "the editor");
            }
            catch (Exception ex)
            {
                // A crash counts as one failure, which makes the exit code 1 even when every
                // earlier check passed.
                failures++;
                Console.Error.WriteLine("Editor drive crashed: " + ex);
            }
            finally
            {
                // Removes the sample, export and project files before the app shuts down.
                TryDeleteFolder(folder);

                Console.WriteLine(new string('-', 62));
                Console.WriteLine($"Editor drive complete: {failures} failure(s).");
                int exit = failures == 0 ? 0 : 1;
                // Shutdown is awaited on the UI thread, using the exit code chosen from the
                // failure count.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    Lifetime()?.Shutdown(exit));
            }
        });
    }

    /// <summary>
    /// Follows the same shape as DriveEditor, but keeps its state on a GalleryDriveContext. That
    /// way the finally block can reach the failure count, the index and the gallery window even
    /// after a crash.
    /// </summary>
    private static void DriveGallery(string shotPath)
    {
        if (BinaryIsOlderThanSource(out string? stale))
        {
            Console.Error.WriteLine(stale);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                Lifetime()?.Shutdown(2));
            return;
        }

        _ = Task.Run(async () =>
        {
            var drive = new GalleryDriveContext();

            Console.WriteLine("Gallery at run time");
            Console.WriteLine(new string('-', 62));

            string folder = Path.Combine(Path.GetTempPath(), "180DSnap-drivegallery-" + Guid.NewGuid().ToString("N"));
            drive.Folder = folder;
            Directory.CreateDirectory(folder);

            try
            {
                await Task.Delay(800);

                // The library.db path is passed as the folder for both the index and its key
                // store, so every file either one writes stays under the temp folder.
                string libraryFolder = Path.Combine(folder, "library.db");
                // The key file this drive writes lands in its own throwaway folder, never the real library's.
                var index = drive.Index = new LibraryIndex(libraryFolder, null, null, new Zenrenor.Core.Security.LibraryKeyStore(libraryFolder, new Zenrenor.Capture.Windows.Security.DpapiLibraryKeyProtector()));
                // The null-forgiving operator assumes this index always provides a thumbnail
                // store.
                Zenrenor.Core.Library.ThumbnailStore thumbnails = index.Thumbnails!;

                // The three titles share no substring, so a search for "beta" can match only one
                // of them.
                var seeded = new[] { "alpha-invoice", "beta-report", "gamma-dashboard" };
                foreach (string title in seeded)
                {
                    string path = Path.Combine(folder, title + ".png");
                    // The drawn size, 640x360, matches the Width and Height recorded in the
                    // metadata below.
                    using var sample = DrawGallerySample(title);
                    SavePng(sample, path);

                    // The record takes its size from the file just written, so the PNG has to be
                    // saved before Upsert.
                    index.Upsert(CaptureRecord.FromCapture(path, new CaptureMetadata
                    {
                        CreatedUtc = DateTimeOffset.UtcNow,
                        Mode = CaptureMode.Region,
                        Width = 640,
                        Height = 360,
                        WindowTitle = title,
                    }, new FileInfo(path).Length));
                }

                // An empty query counts every record, so the index should hold exactly the three
                // seeded captures.
                drive.Report("Library seeded", $"{seeded.Length} captures in a throwaway index",
                    index.CountMatching(new LibraryQuery()) == seeded.Length);

                // The gallery is opened on the UI thread, with the throwaway index's thumbnail
                // store and the drive context it reports to.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                    new GalleryOpenContext { Thumbnails = thumbnails, Drive = drive }.OpenGallery);

                // The check reads the status line on the UI thread. A change to its wording fails
                // this check.
                bool listed = await PollAsync(drive.ShowsThreeCapturesAsync, timeoutMs: 15000);

                drive.Report("Gallery lists the seeded captures", listed ? $"status reads \"{seeded.Length} captures\"" : "expected status not seen within 15 s", listed);

                // Checks every 250 ms for up to 20 s, because thumbnails are produced by a
                // background loader.
                bool thumbnailsRendered = await PollAsync(drive.HasThreeExportsAsync, timeoutMs: 20000, stepMs: 250);

                drive.Report("Thumbnails rendered", thumbnailsRendered ? $"{seeded.Length} thumbnail files written by the loader" : "fewer than 3 after 20 s", thumbnailsRendered);

                // Of the seeded titles, only "beta-report" contains "beta".
                await drive.SearchAsync("beta");

                bool narrowed = await PollAsync(drive.ShowsOneCaptureAsync, timeoutMs: 15000);

                drive.Report("Search narrows the grid", narrowed ? "\"beta\" matches exactly the one seeded capture" : "expected status not seen within 15 s", narrowed);

                // An empty search string clears the filter, so all three captures should come
                // back.
                await drive.SearchAsync(string.Empty);

                bool restored = await PollAsync(drive.ShowsAllCapturesAsync, timeoutMs: 15000);

                drive.Report("Clearing the search restores the grid", restored ? $"back to {seeded.Length} captures" : "expected status not seen within 15 s", restored);

                await PhotographAsync(drive.Gallery, shotPath, "the gallery");
            }
            catch (Exception ex)
            {
                drive.Failures++;
                Console.Error.WriteLine("Gallery drive crashed: " + ex);
            }
            finally
            {
                // Runs even after a crash. The index is disposed before the folder is deleted,
                // because files it still held open could make the recursive delete fail.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(drive.CloseGallery);
                // Index is null when the LibraryIndex constructor threw, which the
                // null-conditional call tolerates.
                drive.Index?.Dispose();
                TryDeleteFolder(folder);

                Console.WriteLine(new string('-', 62));
                Console.WriteLine($"Gallery drive complete: {drive.Failures} failure(s).");
                int exit = drive.Failures == 0 ? 0 : 1;
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    Lifetime()?.Shutdown(exit));
            }
        });
    }

    /// <summary>
    /// Draws an 820x470 white image with three lines of black text at x = 40, on baselines 60, 104
    /// and 148. The caller owns the returned bitmap and must dispose it.
    /// </summary>
    private static SkiaSharp.SKBitmap DrawEditorDriveSample()
    {
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(820, 470, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        using var canvas = new SkiaSharp.SKCanvas(bitmap);
        canvas.Clear(SkiaSharp.SKColors.White);
        using var text = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, IsAntialias = true, TextSize = 22 };
        // Falls back to the default typeface when Consolas is not installed and FromFamilyName
        // returns null.
        text.Typeface = SkiaSharp.SKTypeface.FromFamilyName("Consolas") ?? SkiaSharp.SKTypeface.Default;
        string[] lines =
        [
            "Quarterly planning notes",
            "The rollout finished on schedule",
            "Every site reported green",
        ];
        float y = 60;
        foreach (string line in lines)
        {
            canvas.DrawText(line, 40, y, text);
            y += 44;
        }
        canvas.Flush();
        return bitmap;
    }

    /// <summary>
    /// Draws a 640x360 light-grey image with the title in black at (40, 80). The caller owns the
    /// returned bitmap.
    /// </summary>
    private static SkiaSharp.SKBitmap DrawGallerySample(string title)
    {
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(640, 360, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        using var canvas = new SkiaSharp.SKCanvas(bitmap);
        canvas.Clear(new SkiaSharp.SKColor(244, 245, 247));
        using var text = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, IsAntialias = true, TextSize = 28 };
        text.Typeface = SkiaSharp.SKTypeface.FromFamilyName("Consolas") ?? SkiaSharp.SKTypeface.Default;
        canvas.DrawText(title, 40, 80, text);
        canvas.Flush();
        return bitmap;
    }

    private static void SavePng(SkiaSharp.SKBitmap bitmap, string path)
    {
        // Creates the parent folder first, so a path into a folder that does not exist yet still
        // saves. File.Create below overwrites any existing file.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using SkiaSharp.SKImage image = SkiaSharp.SKImage.FromBitmap(bitmap);
        using SkiaSharp.SKData data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        using FileStream output = File.Create(path);
        data.SaveTo(output);
    }

    /// <summary>
    /// Asks <paramref name="condition"/> every <paramref name="stepMs"/> milliseconds until it holds or
    /// <paramref name="timeoutMs"/> elapses.
    /// </summary>
    private static async Task<bool> PollAsync(Func<Task<bool>> condition, int timeoutMs, int stepMs = 150)
    {
        // The condition is checked before the first delay, so a condition that already holds
        // returns without waiting. A timeoutMs of zero or less returns false without calling it.
        // With a 10000 ms timeout and 150 ms steps, it makes at most about 67 checks, and fewer
        // when each check takes time.
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            if (await condition())
            {
                return true;
            }

            await Task.Delay(stepMs);
        }

        return false;
    }

    /// <summary>
    /// Finds the window's native handle, readmits it past its own capture protection and photographs it
    /// to <paramref name="path"/>. Reports why, rather than writing a blank image, if the handle could not
    /// be found or captured.
    /// </summary>
    private static async Task PhotographAsync(Avalonia.Controls.Window window, string path, string what)
    {
        // Set inside the UI-thread lambda and read after it returns. Zero means no native handle
        // was found.
        nint hwnd = 0;
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            hwnd = window.TryGetPlatformHandle()?.Handle ?? 0;
            if (hwnd != 0)
            {
                // Runs before the capture, because the window's own capture protection would
                // otherwise keep it out of the photograph.
                _platform!.Windows.ReadmitOwnWindow(hwnd);
            }
        });

        // Brushes and layout settle on the next render pass, not on InvokeAsync's return.
        await Task.Delay(400);

        // The missing handle is checked only after the delay, so the settle wait always runs.
        if (hwnd == 0)
        {
            Console.Error.WriteLine("Could not find " + what + " to photograph.");
            return;
        }

        // The capture result is disposed at the end of the method, so the bitmap is saved before
        // that.
        using var result = _platform!.Backend.CaptureWindow(hwnd, CaptureOptions.Default);
        if (result.Success)
        {
            SavePng(result.Bitmap, path);
            Console.WriteLine($"Captured {what}: {result.Bitmap.Width}x{result.Bitmap.Height} -> {path}");
        }
        else
        {
            Console.Error.WriteLine("Could not capture " + what + ": " + result.Message);
        }
    }

    /// <summary>
    /// Returns the file paths listed on the clipboard, or an empty array when the clipboard cannot
    /// be opened or holds no file list.
    /// </summary>
    private static string[] ReadClipboardFileDrop()
    {
        if (!NativeClipboardRead.OpenClipboard(IntPtr.Zero))
        {
            return [];
        }

        try
        {
            // 15 is the standard Windows CF_HDROP format, a list of dropped file paths.
            IntPtr hDrop = NativeClipboardRead.GetClipboardData(15);
            if (hDrop == IntPtr.Zero)
            {
                return [];
            }

            // Passing 0xFFFFFFFF as the index asks DragQueryFileW for the number of files rather
            // than a name.
            uint count = NativeClipboardRead.DragQueryFileW(hDrop, 0xFFFFFFFF, null, 0);
            var files = new List<string>();
            for (uint i = 0; i < count; i++)
            {
                // With a null buffer, the call returns the path length in characters without the
                // terminating null, which is why the buffer below is one larger.
                uint length = NativeClipboardRead.DragQueryFileW(hDrop, i, null, 0);
                if (length == 0)
                {
                    continue;
                }

                var builder = new StringBuilder((int)length + 1);
                if (NativeClipboardRead.DragQueryFileW(hDrop, i, builder, (uint)builder.Capacity) > 0)
                {
                    files.Add(builder.ToString());
                }
            }

            return [.. files];
        }
        finally
        {
            // Closing in finally releases the clipboard even if reading throws. While this process
            // holds it open, other processes cannot open it.
            NativeClipboardRead.CloseClipboard();
        }
    }

    /// <summary>
    /// Every format currently on the clipboard by name, for use only when reading the files back has
    /// already failed. Tells "the copy never reached the clipboard" apart from "it did, under a format this
    /// process cannot read".
    /// </summary>
    private static string DescribeClipboardFormats()
    {
        if (!NativeClipboardRead.OpenClipboard(IntPtr.Zero))
        {
            return "(clipboard busy)";
        }

        try
        {
            var formats = new List<string>();
            uint format = 0;
            // Enumeration starts from 0, and each call returns the next format until it returns 0
            // at the end.
            while ((format = NativeClipboardRead.EnumClipboardFormats(format)) != 0)
            {
                var name = new StringBuilder(256);
                int read = NativeClipboardRead.GetClipboardFormatNameW(format, name, name.Capacity);
                // Predefined formats have no registered name, so they print as a bare number.
                // Registered formats print as their number, a colon and their name.
                formats.Add(read > 0 ? $"{format}:{name}" : format.ToString());
            }

            return formats.Count == 0 ? "(none)" : string.Join(", ", formats);
        }
        finally
        {
            NativeClipboardRead.CloseClipboard();
        }
    }

    /// <summary>
    /// Deletes <paramref name="folder"/> now. If it cannot be removed, says so instead of throwing.
    /// </summary>
    private static void TryDeleteFolder(string folder)
    {
        // Only IOException and UnauthorizedAccessException are caught and turned into a note.
        // Other exceptions propagate to the caller.
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (IOException)
        {
            Console.WriteLine("  (left " + folder + " behind; it can be deleted by hand)");
        }
        catch (UnauthorizedAccessException)
        {
            Console.WriteLine("  (left " + folder + " behind; it can be deleted by hand)");
        }
    }

    /// <summary>
    /// Returns null when no application is running or when its lifetime is not a classic desktop
    /// one. The drives' Shutdown calls are then skipped.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime? Lifetime() =>
        Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
}
