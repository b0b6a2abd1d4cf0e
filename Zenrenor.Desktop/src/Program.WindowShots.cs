/*
 * Opens one of the app's own windows on invented sample data, photographs it to a PNG and then
 * shuts the app down. Almost every Capture… method here hands a resolve callback to
 * CaptureOwnWindow. That method first refuses stale builds through BinaryIsOlderThanSource. It
 * then waits, builds the window on the UI thread, readmits it to capture through _platform,
 * captures it off the dispatcher, writes the file and shuts down. CaptureDesktopProof photographs
 * the whole virtual desktop instead and sets an exit code. PhotographEveryWindow saves every
 * visible window into a timestamped folder and leaves the app running. The callbacks read shared
 * static state: _platform, _library, _rollingBuffer and SnapApplication.Shell.
 */
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Zenrenor.App;
using Zenrenor.App.Editor;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Redaction;
using Zenrenor.Core.Tools;
using Zenrenor.Capture.Windows;
using Zenrenor.Core.Diagnostics;
using Zenrenor.CrashReporting;
using Velopack;
using Zenrenor.App.Services;
using Zenrenor.App.Views;
using Avalonia.Threading;
using Zenrenor.App.Gallery;
using Zenrenor.App.Recording;
using Zenrenor.App.QuickAnnotate;
using Zenrenor.Capture.Windows.Recording;
using Zenrenor.Core.Recording;

namespace Zenrenor.Desktop;

internal static partial class Program
{
    /// <summary>
    /// When incompleteScan is set, a TruncatedScan is passed to RedactionPlan.Build; otherwise it
    /// gets null. The console summary of candidates, ticked items, boxless items and scan state
    /// lets a run be checked against the picture it produced.
    /// </summary>
    private static void CaptureSmartRedactWindow(string path, bool incompleteScan)
    {
        CaptureOwnWindow(() =>
        {
            // The sample comes back as a bitmap plus recognised text whose word boxes were
            // measured while drawing, so the plan's marks land on the drawn words.
            var (bitmap, recognised) = BuildRedactionSample();

            // Give the document a real source path so the masking pass's copy
            // lands beside it instead of in the current directory.
            var samplePath = Path.Combine(Path.GetTempPath(), "jaldaRex-smartredact-sample.png");
            // The file name is fixed, so each run overwrites the previous sample because
            // File.Create truncates an existing file. The PNG is encoded at quality 100 from the
            // same bitmap the document uses.
            using (var image = SkiaSharp.SKImage.FromBitmap(bitmap))
            using (var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            using (var stream = File.Create(samplePath))
                data.SaveTo(stream);

            // The document wraps the very bitmap just written to disk, so the saved sample and the
            // on-screen image are identical.
            var document = new CaptureDocument(bitmap) { SourcePath = samplePath };
            var plan = RedactionPlan.Build(recognised,
                incompleteScan ? new TruncatedScan() : null);

            // The window is excluded from screen capture as soon as it exists; CaptureOwnWindow
            // readmits it later, just before the shot.
            var window = new SmartRedactWindow(document, plan);
            ExcludeFromCaptures(window);
            window.Show();
            Console.WriteLine(
                $"Smart Redact: {plan.Candidates.Count} candidate(s), {plan.EnabledCount} ticked, " +
                $"{plan.WithoutBoxes.Count} without boxes, " +
                $"scan {(plan.ScanComplete ? "complete" : "INCOMPLETE")}.");
            return window;
        }, path, "the Smart Redact review screen");
    }

    /// <summary>
    /// An invented capture carrying recognised text - nobody's actual data
    /// ever goes here. The words carry boxes because the review places its
    /// marks from those.
    /// </summary>
    private static (SkiaSharp.SKBitmap Bitmap, RecognisedText Recognised) BuildRedactionSample()
    {
        // Six invented lines. The first contains a run of spaces, which the split below collapses
        // into one ordinary word gap.
        var lines = new[]
        {
            "ACME PTY LTD    ABN 51 824 753 556",
            "Employee: A. Sample",
            "Tax file number: 123 456 782",
            "Medicare card: 2123 45670 1",
            "Invoice reference 87654321",
            "Contact: payroll@example.com",
        };

        // A 760 by 300 canvas: baselines start at 44 and step 38, so the sixth sits at 234 and its
        // box bottom at 239, inside the 300-pixel height.
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(760, 300,
            SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(SkiaSharp.SKColors.White);
            using var paint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.Black,
                IsAntialias = true,
                TextSize = 20,
                Typeface = SkiaSharp.SKTypeface.FromFamilyName("Consolas") ?? SkiaSharp.SKTypeface.Default,
            };

            // Word by word, so every word has the box it is drawn at.
            var wordLines = new List<IReadOnlyList<(string Text, SkiaSharp.SKRectI Box)>>();
            float top = 44;
            foreach (var line in lines)
            {
                // Each line gets its own list, so the recognised text keeps the same line
                // structure the canvas shows.
                var words = new List<(string, SkiaSharp.SKRectI)>();
                float x = 32;
                // RemoveEmptyEntries drops the empty pieces between repeated spaces, so "LTD
                // ABN" is drawn with a single measured space rather than four.
                foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var width = paint.MeasureText(word);
                    canvas.DrawText(word, x, top, paint);
                    // Box runs from the baseline minus the 20-pixel text size to five pixels below
                    // the baseline, to take in descenders. The first word, at x 32 and baseline
                    // 44, spans y 24 to 49; the int casts truncate the fractional edges.
                    words.Add((word, new SkiaSharp.SKRectI(
                        (int)x, (int)(top - paint.TextSize), (int)(x + width), (int)(top + 5))));
                    // The pen advances by the word's measured width plus one measured space, the
                    // same advance used when the box's right edge was taken.
                    x += width + paint.MeasureText(" ");
                }
                wordLines.Add(words);
                // Baselines step 38 pixels per line.
                top += 38;
            }
            // Flushing the canvas before the recognised text is built ensures every drawn word is
            // in the bitmap the caller receives.
            canvas.Flush();

            // Recognition is built from the same word boxes that were drawn, not from reading the
            // pixels, so text and positions agree exactly.
            var recognised = RecognisedText.FromLines(wordLines);

            // Text with no word boxes behind it.
            var combined = new RecognisedText
            {
                Text = recognised.Text + "\nSecondary TFN 876 543 210",
                Words = recognised.Words,
                Language = recognised.Language,
            };

            // The combined text is returned, not the box-only one, and the caller owns the bitmap.
            return (bitmap, combined);
        }
    }

    /// <summary>
    /// The batch dialog, opened on its own for a capture.
    /// </summary>
    private static void CaptureBatchDialog(string path) =>
        CaptureOwnWindow(() =>
        {
            // No arguments are needed; the dialog is shown bare and excluded from capture until
            // CaptureOwnWindow readmits it.
            var window = new BatchDialogWindow();
            ExcludeFromCaptures(window);
            window.Show();
            return window;
        }, path, "the batch dialog");

    /// <summary>
    /// A null, blank or missing path, or a file SkiaSharp cannot decode, all fall through to the
    /// drawn sample.
    /// </summary>
    private static SkiaSharp.SKBitmap LoadOrDrawSample(string samplePath)
    {
        if (!string.IsNullOrWhiteSpace(samplePath) && File.Exists(samplePath))
        {
            var decoded = SkiaSharp.SKBitmap.Decode(samplePath);
            if (decoded is not null) return decoded;
        }

        // No sample to load - draw an invented one so the editor still has
        // text and blur targets.
        var image = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(760, 460,
            SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        using var canvas = new SkiaSharp.SKCanvas(image);
        // The drawn sample is 760 by 460, the size PlaceSampleMarks lays its marks out for, so
        // they scale by exactly 1 on this image.
        canvas.Clear(new SkiaSharp.SKColor(0xF4, 0xF5, 0xF7));
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        paint.Color = new SkiaSharp.SKColor(0xFF, 0xFF, 0xFF);
        // DrawRect takes x, y, width and height: this header panel covers 24..736 across and
        // 24..116 down.
        canvas.DrawRect(24, 24, 712, 92, paint);

        paint.Color = new SkiaSharp.SKColor(0x1B, 0x1D, 0x22);
        // SKFont arguments are typeface, size 22, horizontal scale 1 and skew 0.
        using (var header = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 22, 1, 0))
            canvas.DrawText("Invoice 4192 — payment failed", 44, 78, header, paint);

        paint.Color = new SkiaSharp.SKColor(0xFF, 0xFF, 0xFF);
        // Body panel covering 140..436 down; the text lines below land at baselines 190, 224 and
        // 258 from 190 + i * 34.
        canvas.DrawRect(24, 140, 712, 296, paint);

        paint.Color = new SkiaSharp.SKColor(0x6B, 0x73, 0x82);
        using var body = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 16, 1, 0);
        string[] lines =
        {
            "Card ending 4242 was declined by the issuing bank.",
            "Reference: TXN-88213-AU   Account: alex@billing.example",
            "Retry the payment or use a different card.",
        };
        for (var i = 0; i < lines.Length; i++)
            canvas.DrawText(lines[i], 48, 190 + (i * 34), body, paint);

        paint.Color = new SkiaSharp.SKColor(0xE5, 0x48, 0x4A);
        // Button rectangle 48..216 across and 330..374 down, with its label baseline at 358 inside
        // it.
        canvas.DrawRect(48, 330, 168, 44, paint);
        paint.Color = SkiaSharp.SKColors.White;
        canvas.DrawText("Retry payment", 68, 358, body, paint);

        return image;
    }

    /// <summary>
    /// Puts a shape, an arrow, a blur and a step onto the supplied document, so
    /// a capture of the editor shows real output to judge.
    /// </summary>
    private static void PlaceSampleMarks(CaptureDocument document)
    {
        // Scale everything off the document's size: the marks were laid out
        // for a 760 by 460 sample.
        var scaleX = document.Width / 760f;
        var scaleY = document.Height / 460f;

        document.Add(new ShapeObject
        {
            Kind = ShapeKind.Rectangle,
            Rect = SkiaSharp.SKRect.Create(40 * scaleX, 168 * scaleY, 520 * scaleX, 34 * scaleY),
            Style = ToolDefaults.For(ToolKind.Shape, document.Width, document.Height),
        });

        document.Add(new ArrowObject
        {
            Start = new SkiaSharp.SKPoint(600 * scaleX, 120 * scaleY),
            End = new SkiaSharp.SKPoint(430 * scaleX, 176 * scaleY),
            Style = ToolDefaults.For(ToolKind.Arrow, document.Width, document.Height),
        });

        document.Add(new BlurObject
        {
            Rect = SkiaSharp.SKRect.Create(232 * scaleX, 210 * scaleY, 268 * scaleX, 26 * scaleY),
            Mode = ObscureMode.Blur,
            Style = ToolDefaults.For(ToolKind.Blur, document.Width, document.Height),
        });

        // A step has to name a sequence, so it is attached to whichever sequence the document
        // reports as active.
        var steps = document.ActiveSequence;
        document.Add(new StepObject
        {
            Centre = new SkiaSharp.SKPoint(70 * scaleX, 352 * scaleY),
            SequenceId = steps.Id,
            Style = ToolDefaults.For(ToolKind.Step, document.Width, document.Height),
        });
    }

    /// <summary>
    /// The settings window is opened through the bar, then found afterwards as the last
    /// SettingsWindow in the desktop lifetime. A non-desktop lifetime or no match yields null, and
    /// CaptureOwnWindow logs that it found nothing.
    /// </summary>
    private static void CaptureSettingsWindow(
        CaptureBarWindow bar, string path, bool toEnd = false)
    {
        CaptureOwnWindow(() =>
        {
            bar.OpenSettings();
            var life = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var window = life?.Windows.OfType<SettingsWindow>().LastOrDefault();
            if (toEnd)
                window?.ScrollToEnd();
            return window;
        }, path, toEnd ? "the settings window, scrolled down" : "the settings window");
    }

    /// <summary>
    /// The first-run wizard, opened at the given step.
    /// </summary>
    private static void CaptureFirstRunWindow(string path, int step)
    {
        CaptureOwnWindow(() =>
        {
            var shell = SnapApplication.Shell;
            // Without a shell there is nothing to build the wizard on, so the callback returns
            // null and no capture is attempted.
            if (shell is null) return null;
            var window = new FirstRunWindow(shell);
            ExcludeFromCaptures(window);
            window.Show();
            // step counts from 1 here: step 1 calls GoToStep(0), and 0 or less leaves the wizard
            // wherever it opens.
            if (step > 0) window.GoToStep(step - 1);
            return window;
        }, path, "the first-run wizard");
    }

    /// <summary>
    /// True when the checked-out source is newer than the binary that is
    /// running - which means a build has failed or not happened, and anything
    /// photographed now is of the wrong version.
    ///
    /// Walks up from the binary to find a checkout rather than assuming one,
    /// and says nothing when there is no checkout at all.
    /// </summary>
    private static bool BinaryIsOlderThanSource(out string reason)
    {
        // reason stays empty on every path that returns false.
        reason = string.Empty;
        try
        {
            var exe = Environment.ProcessPath;
            // ProcessPath can be null; then there is no binary to date, and the check stays
            // silent.
            if (exe is null) return false;

            var built = File.GetLastWriteTimeUtc(exe);

            var dir = new DirectoryInfo(Path.GetDirectoryName(exe)!);
            // Climbs parent directories until one holds a "src" folder; reaching the filesystem
            // root without one leaves dir null.
            while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "src")))
                dir = dir.Parent;
            if (dir is null) return false;

            // Finds the most recently written .cs file under src, skipping anything inside obj or
            // bin folders. Example: exe written 10:00 UTC and a source file saved 10:05 UTC gives
            // true; equal times count as current.
            var latest = new DirectoryInfo(Path.Combine(dir.FullName, "src"))
                .EnumerateFiles("*.cs", SearchOption.AllDirectories)
                .Where(f => !f.FullName.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                         && !f.FullName.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latest is null || latest.LastWriteTimeUtc <= built) return false;

            // Times are printed in local time as hours, minutes and seconds only, alongside the
            // executable's and the newest source file's names.
            reason = $"REFUSING: this build is older than the source.{Environment.NewLine}" +
                     $"  built  {built.ToLocalTime():HH:mm:ss}  {Path.GetFileName(exe)}{Environment.NewLine}" +
                     $"  edited {latest.LastWriteTimeUtc.ToLocalTime():HH:mm:ss}  {latest.Name}{Environment.NewLine}" +
                     "A screenshot of a stale build looks exactly like a screenshot of a current one. Rebuild, then run this again.";
            return true;
        }
        catch (Exception)
        {
            // Any exception while probing, such as an unreadable folder, is treated as not stale,
            // so the capture goes ahead.
            return false;
        }
    }

    /// <summary>
    /// Every window this process currently has open writes to its own file in
    /// a fresh folder, and the folder opens when at least one has landed.
    ///
    /// Most of these windows are excluded from screen capture, so each one is
    /// readmitted before it is photographed.
    /// </summary>
    private static void PhotographEveryWindow()
    {
        // Without a platform there is no capture backend, so the request is dropped.
        if (_platform is null) return;

        // Runs as a detached task; all failures are caught inside and written to the crash log
        // rather than surfacing.
        _ = Task.Run(async () =>
        {
            // The folder is named to the second in local time, so two runs within one second share
            // a folder and overwrite same-named files.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            var folder = Path.Combine(DeveloperShots.Folder, stamp);
            var taken = 0;
            try
            {
                Directory.CreateDirectory(folder);

                // Collect every visible window and readmit it to capture
                // before any of them is photographed.
                var windows = new List<(nint Handle, string Name)>();
                // The window list and native handles are read on the UI thread, and readmission
                // happens there too, before any capture starts.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var life = Avalonia.Application.Current?.ApplicationLifetime
                               as IClassicDesktopStyleApplicationLifetime;
                    if (life is null) return;
                    var n = 0;
                    foreach (var window in life.Windows)
                    {
                        if (!window.IsVisible) continue;
                        // Windows without a native handle are skipped. The counter only advances
                        // for kept windows, giving names like "01 EditorWindow" that stay distinct
                        // when two windows share a type.
                        var handle = window.TryGetPlatformHandle()?.Handle ?? 0;
                        if (handle == 0) continue;
                        var name = $"{++n:00} {window.GetType().Name}";
                        windows.Add((handle, name));
                        _platform.Windows.ReadmitOwnWindow(handle);
                    }
                });
                // Gives the readmissions a quarter of a second before the first capture.
                await Task.Delay(250);

                foreach (var (handle, name) in windows)
                {
                    using var capture = _platform.Backend.CaptureWindow(
                        handle, CaptureOptions.Default);
                    // A failed capture, or one without a bitmap, is skipped and not counted.
                    if (!capture.Success || capture.Bitmap is null) continue;
                    var path = Path.Combine(folder, Sanitise(name) + ".png");
                    using var image = SkiaSharp.SKImage.FromBitmap(capture.Bitmap);
                    using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    using var stream = File.Create(path);
                    data.SaveTo(stream);
                    taken++;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, but shots already saved still count, and the folder
                // is still opened if any landed.
                CrashLog.Write($"Development shot failed: {ex.Message}");
            }

            CrashLog.Write($"Development shot: {taken} window(s) -> {folder}");

            // A folder nobody knows is there photographed nothing.
            if (taken > 0)
                new WindowsPlatformIntegration().OpenFolder(folder);
        });
    }

    /// <summary>
    /// Each character the filesystem rejects in file names is replaced with a hyphen.
    /// </summary>
    private static string Sanitise(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '-');
        return name;
    }

    /// <summary>
    /// Captures one of the app's own windows into a PNG, then shuts the app
    /// down.
    /// </summary>
    private static void CaptureOwnWindow(
        Func<Avalonia.Controls.Window?> resolve, string path, string what)
    {
        // A stale build is refused before anything is shown: its picture would
        // not be of the current source.
        if (BinaryIsOlderThanSource(out var diagnosis))
        {
            // A stale build is logged and the app is asked to shut down with exit code 2; no
            // window is opened and no file is written.
            CrashLog.Write(diagnosis);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                (Avalonia.Application.Current?.ApplicationLifetime as IControlledApplicationLifetime)?.Shutdown(2);
            });
            return;
        }

        // Timeline: 1200 ms for the app to start, the resolve on the UI thread plus 900 ms to
        // settle, readmission, a further 400 ms, the capture, and then shutdown in every outcome.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1200);

            nint hwnd = 0;
            // This overload awaits the async callback, so hwnd is assigned before the code after
            // this await runs.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var window = resolve();
                // A null from resolve leaves hwnd at 0, which is reported below as a window that
                // could not be found.
                if (window is null) return;

                // Give layout and styles a moment to land, and any animation
                // time to finish, so the capture shows the resting state.
                await Task.Delay(900);
                hwnd = window.TryGetPlatformHandle()?.Handle ?? 0;
                if (hwnd != 0)
                    _platform!.Windows.ReadmitOwnWindow(hwnd);
            });

            // Captured from outside the dispatcher, so the capture path is free
            // to marshal back to the UI thread itself.
            await Task.Delay(400);
            if (hwnd == 0)
            {
                CrashLog.Write("Could not find " + what + " to capture.");
            }
            else
            {
                using var result = _platform!.Backend.CaptureWindow(
                    hwnd, CaptureOptions.Default);
                // A failed capture is only logged; no file is written.
                if (result.Success)
                {
                    // Relative paths are resolved against the current directory first, and their
                    // parent folder is created when missing.
                    var directory = Path.GetDirectoryName(Path.GetFullPath(path));
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);

                    using var image = SkiaSharp.SKImage.FromBitmap(result.Bitmap!);
                    using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    using var stream = File.Create(path);
                    data.SaveTo(stream);
                    Console.WriteLine(
                        $"Captured {what}: {result.Bitmap!.Width}x{result.Bitmap.Height} -> {path}");
                }
                else
                {
                    CrashLog.Write($"Could not capture {what}: {result.Message}");
                }
            }

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                (Avalonia.Application.Current?.ApplicationLifetime as IControlledApplicationLifetime)?.Shutdown();
            });
        });
    }

    private static void AttachConsole()
    {
        // Attaches to an existing console first and allocates a new one only when that fails.
        if (!NativeConsole.AttachConsole(-1))
            NativeConsole.AllocConsole();

        // Standard output is reopened with AutoFlush so each WriteLine shows immediately,
        // including the capture summaries.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }

    private static void CaptureOwnBar(Avalonia.Controls.Window bar, string path) =>
        CaptureOwnWindow(() => bar, path, "the bar");

    private static void CaptureDesktopProof(string path)
    {
        // Unlike CaptureOwnWindow, the stale warning goes to standard error rather than the crash
        // log; the exit code is still 2.
        if (BinaryIsOlderThanSource(out var staleWarning))
        {
            Console.Error.WriteLine(staleWarning);
            Avalonia.Threading.Dispatcher.UIThread.Post(() => (Avalonia.Application.Current?.ApplicationLifetime as
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown(2));
            return;
        }

        // The gallery is opened and given time to render before the desktop is captured; the shutdown is held until the capture is written.
        _ = Task.Run(async () =>
        {
            // Waits 1200 ms for start-up, opens the gallery, then waits 1800 ms for it to render
            // before anything is captured.
            await Task.Delay(1200);
            ShowGallery();
            await Task.Delay(1800);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Avalonia.Application.Current?.ApplicationLifetime is
                        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    // Lists every visible window's type, title, position and size, so the saved
                    // image can be checked against what was on screen.
                    foreach (var window in desktop.Windows.Where(w => w.IsVisible))
                    {
                        Console.WriteLine($"On screen: {window.GetType().Name} \"{window.Title}\" at {window.Position.X},{window.Position.Y} size {window.Bounds.Width:0}x{window.Bounds.Height:0}");
                    }
                }
            });

            // Captures the whole virtual desktop, using the default options copied with only the
            // mode replaced.
            using var shot = _platform!.Backend.CaptureRegion(_platform.Topology.VirtualDesktop,
                CaptureOptions.Default with { Mode = CaptureMode.RegionToClipboard });
            // Exit code 0 on success and 2 on failure; shutdown waits until the file is written or
            // the failure reported.
            var exit = 0;
            if (shot.Success)
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                using var image = SkiaSharp.SKImage.FromBitmap(shot.Bitmap);
                using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                using var file = File.Create(path);
                data.SaveTo(file);
                Console.WriteLine($"Captured the desktop via {_platform.Backend.Name}: {shot.Bitmap.Width}x{shot.Bitmap.Height} -> {path}");
                // A fallback warning is printed only when the platform has one.
                if (_platform.CaptureFallbackWarning is { } fallback) Console.WriteLine("Backend fallback: " + fallback);
            }
            else
            {
                Console.Error.WriteLine("Could not capture the desktop: " + shot.Message);
                exit = 2;
            }

            await Dispatcher.UIThread.InvokeAsync(() => (Avalonia.Application.Current?.ApplicationLifetime as
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown(exit));
        });
    }

    private static double Median(IEnumerable<double> values)
    {
        // Median: [3, 1, 2] sorts to 1, 2, 3 and gives 2; [4, 1, 3, 2] gives (2 + 3) / 2 = 2.5; an
        // empty input gives 0.
        var sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0) return 0;
        return sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2.0;
    }

    private static void CaptureQuickAnnotateWindow(string path, string samplePath)
    {
        CaptureOwnWindow(() =>
        {
            var shell = SnapApplication.Shell;
            // Quick annotate needs the shell's services, so without a shell nothing is opened.
            if (shell is null) return null;
            var document = new CaptureDocument(LoadOrDrawSample(samplePath), null) { SourcePath = samplePath };
            PlaceSampleMarks(document);
            // The sample carries the same marks as the editor shots, so the bar is photographed
            // over real output.
            return QuickAnnotateLauncher.Show(document, QuickAnnotateHost.ServicesFor(shell), 1400, 900);
        }, path, "the quick annotate bar");
    }

    private static void CaptureGalleryWindow(string path, bool dark)
    {
        CaptureOwnWindow(() =>
        {
            // Without a library there is no index to show; the log says why, and CaptureOwnWindow
            // then also logs that nothing was found.
            if (_library is null)
            {
                CrashLog.Write("--capture-gallery ran before the library existed, so there was no gallery to open.");
                return null;
            }
            var app = Avalonia.Application.Current;
            // The theme is set on the whole application before the window is built, so the window
            // starts in the requested variant.
            if (app is not null) app.RequestedThemeVariant = dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
            var gallery = new GalleryWindow(_library.Index, _library.Thumbnails, SnapApplication.Shell?.EffectiveStorageFolder, null);
            ExcludeFromCaptures(gallery);
            gallery.Show();
            return gallery;
        }, path, "the gallery");
    }

    // Opens the editor on the sample image with a given tool active -- the toolbar-and-canvas reference screenshot.
    private static void CaptureEditorWindow(string path, string samplePath, string? tool, bool dark, bool editing = false)
    {
        CaptureOwnWindow(() =>
        {
            var document = new CaptureDocument(LoadOrDrawSample(samplePath), null) { SourcePath = samplePath };
            var app = Avalonia.Application.Current;
            if (app is not null) app.RequestedThemeVariant = dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
            Zenrenor.Core.Documents.CalloutObject? callout = null;
            if (editing)
            {
                // The callout is placed by fraction of the image: on the 760 by 460 sample its box
                // is 395.2, 266.8, 258.4 by 82.8, with the tail at 136.8, 138.
                var rect = SkiaSharp.SKRect.Create(document.Width * 0.52f, document.Height * 0.58f, document.Width * 0.34f, document.Height * 0.18f);
                var graphic = new CalloutObject { Text = "Retry the payment here" };
                graphic.Rect = rect; graphic.Tail = new SkiaSharp.SKPoint(document.Width * 0.18f, document.Height * 0.30f);
                graphic.Style = Zenrenor.Core.Tools.ToolDefaults.For(Zenrenor.Core.Tools.ToolKind.Callout);
                callout = graphic; document.Add(callout);
            }
            var window = new EditorWindow(document, null, null, null, null);
            ExcludeFromCaptures(window);
            window.Show();
            // The tool name is parsed ignoring case, and Enum.TryParse also accepts a numeric
            // string. An unknown name is ignored, leaving the editor on its own default tool.
            if (tool is not null && Enum.TryParse<Zenrenor.Core.Tools.ToolKind>(tool, true, out var kind))
            {
                window.Session.SetTool(kind);
            }
            if (callout is not null)
            {
                window.Session.Select(callout, false);
                // The callout is selected first, and text editing is posted at Loaded priority so
                // it starts once the window has finished loading.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => window.BeginTextEditing(callout, null), Avalonia.Threading.DispatcherPriority.Loaded);
            }
            return window;
        }, path, "the editor (" + (tool ?? "no tool") + ", " + (dark ? "dark" : "light") + (editing ? ", editing text" : "") + ")");
    }

    // Opens the recording review window on a fresh sample clip, shows it, and saves a screenshot, optionally forcing the dark theme.
    private static void CaptureRecordingReviewWindow(string path, bool dark)
    {
        CaptureOwnWindow(() =>
        {
            var shell = SnapApplication.Shell;
            var recordingEditing = shell?.RecordingEditing;
            // Both the shell and its recording editing service are required; a missing one yields
            // no window.
            if (recordingEditing is null) return null;
            var app = Avalonia.Application.Current;
            if (app is not null) app.RequestedThemeVariant = dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
            // Each call records a fresh clip file, so every review shot works on a real, playable
            // recording.
            var recording = RecordASampleClip();
            var window = new RecordingReviewWindow(shell!, recordingEditing, recording, null);
            ExcludeFromCaptures(window);
            window.Show();
            return window;
        }, path, "the recording review window (" + (dark ? "dark" : "light") + ")");
    }

    // Opens the GIF export dialog on the sample clip, stretched to seventy-five seconds, shows it, and saves a screenshot, optionally
    // forcing the dark theme.
    private static void CaptureGifExportDialog(string path, bool dark)
    {
        CaptureOwnWindow(() =>
        {
            var recordingEditing = SnapApplication.Shell?.RecordingEditing;
            if (recordingEditing is null) return null;
            var app = Avalonia.Application.Current;
            if (app is not null) app.RequestedThemeVariant = dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
            // The record is copied with only Duration replaced, so the dialog sees 75 seconds
            // while the file holds two. The range below covers that whole stated length.
            var recording = RecordASampleClip() with { Duration = TimeSpan.FromSeconds(75) };
            var range = VideoEditPlan.Whole(recording.Duration);
            var dialog = new GifExportDialog(recording, range, recordingEditing, null, null);
            ExcludeFromCaptures(dialog);
            dialog.Show();
            return dialog;
        }, path, "the GIF export dialog (" + (dark ? "dark" : "light") + ")");
    }

    // Writes a small two-second clip through the real recorder -- a red bar growing along the frame, with a frame counter -- and
    // returns it.
    private static FinishedRecording RecordASampleClip()
    {
        // A GUID in N format gives each clip a distinct temp file name.
        var path = Path.Combine(Path.GetTempPath(), $"jaldaRex-review-sample-{Guid.NewGuid():N}.mp4");
        using (var recorder = new Mp4SinkWriterRecorder())
        {
            recorder.Start(new VideoSinkFormat { OutputPath = path, Width = 640, Height = 360, FramesPerSecond = 15 });
            // Thirty frames at 15 fps make two seconds, matching the Duration returned below;
            // frame i is stamped at i / 15 seconds, so the last is at about 1.93 s.
            for (var i = 0; i < 30; i++)
            {
                using var frame = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(640, 360, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
                using var canvas = new SkiaSharp.SKCanvas(frame);
                canvas.Clear(new SkiaSharp.SKColor(29, 32, 38));
                using var fill = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(229, 72, 74), IsAntialias = true };
                // The bar is (i + 1) * 18 pixels wide: 18 on the first frame and 540 on the
                // thirtieth, ending at x 580 inside the 640 width.
                canvas.DrawRect(new SkiaSharp.SKRect(40, 150, 40 + (i + 1) * 18, 210), fill);
                using var label = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, IsAntialias = true, TextSize = 28 };
                canvas.DrawText("frame " + (i + 1), 40, 120, label);

                canvas.Flush();
                recorder.WriteFrame(frame, TimeSpan.FromSeconds(i / 15.0));
            }

            // Finish is called before the recorder is disposed, so the file is complete before its
            // metadata is returned.
            recorder.Finish();
        }

        // Path, size and frame rate repeat what was passed to Start; changing one side without the
        // other makes them disagree.
        return new FinishedRecording { Path = path, Width = 640, Height = 360, FramesPerSecond = 15, Duration = TimeSpan.FromSeconds(2) };
    }

    // Opens the editor with its crop overlay already created over the sample image, shows it, and saves a screenshot.
    private static void CaptureCropOverlay(string path)
    {
        CaptureOwnWindow(() =>
        {
            // Passing null always yields the drawn 760 by 460 sample, so the crop rectangle lands
            // in known coordinates.
            var document = new CaptureDocument(LoadOrDrawSample(null), null);
            PlaceSampleMarks(document);
            var window = EditorLauncher.Show(document);
            // The crop spans 120..550 across and 80..370 down in image coordinates, covering most
            // of the body panel.
            window.ShowCropForDiagnostics(SkiaSharp.SKRect.Create(120, 80, 430, 290));
            return window;
        }, path, "the crop overlay");
    }

    private static void CaptureTemplateChooser(string path)
    {
        CaptureOwnWindow(() =>
        {
            var shell = SnapApplication.Shell;
            // The chooser is built on the shell's exporter, so a missing shell means nothing is
            // opened.
            if (shell is null) return null;
            var chooser = new Zenrenor.App.Editor.Dialogs.TemplateChooserWindow(shell.Exporter, null, null);
            ExcludeFromCaptures(chooser);
            chooser.Show();
            return chooser;
        }, path, "the template chooser");
    }

    // Shows the rolling buffer's own disclosure and saves a screenshot.
    private static void CaptureRollingBufferConsent(string path)
    {
        CaptureOwnWindow(() =>
        {
            // Without a rolling buffer there is nothing to disclose, so no window is opened.
            if (_rollingBuffer is null) return null;
            var view = new RollingBufferConsentWindow(_rollingBuffer.Buffer, null);
            ExcludeFromCaptures(view);
            view.Show();
            return view;
        }, path, "the rolling buffer disclosure");
    }
}
