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
using Zenrenor.Updater;
using Zenrenor.App.Services;
using Zenrenor.App.Views;

namespace Zenrenor.Desktop;

internal static partial class Program
{
    private static void CaptureSmartRedactWindow(string path, bool incompleteScan)
    {
        CaptureOwnWindow(() =>
        {
            var (bitmap, recognised) = BuildRedactionSample();

            // Give the document a real source path so the masking pass's copy
            // lands beside it instead of in the current directory.
            var samplePath = Path.Combine(Path.GetTempPath(), "jaldaRex-smartredact-sample.png");
            // The sample is written to disk before the document is built. The masking pass needs
            // an existing file at SourcePath.
            using (var image = SkiaSharp.SKImage.FromBitmap(bitmap))
            using (var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            using (var stream = File.Create(samplePath))
                data.SaveTo(stream);

            var document = new CaptureDocument(bitmap) { SourcePath = samplePath };
            // A TruncatedScan marks the scan as incomplete, so the review screen shows its
            // incomplete-scan state.
            var plan = RedactionPlan.Build(recognised,
                incompleteScan ? new TruncatedScan() : null);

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
        var lines = new[]
        {
            "ACME PTY LTD    ABN 51 824 753 556",
            "Employee: A. Sample",
            "Tax file number: 123 456 782",
            "Medicare card: 2123 45670 1",
            "Invoice reference 87654321",
            "Contact: payroll@example.com",
        };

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
                var words = new List<(string, SkiaSharp.SKRectI)>();
                float x = 32;
                foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var width = paint.MeasureText(word);
                    canvas.DrawText(word, x, top, paint);
                    // The box runs from one text size above the baseline to 5 px below it. On the
                    // first line, with top = 44 and a size of 20, that gives y 24 to 49. Words
                    // advance by their width plus one measured space.
                    words.Add((word, new SkiaSharp.SKRectI(
                        (int)x, (int)(top - paint.TextSize), (int)(x + width), (int)(top + 5))));
                    x += width + paint.MeasureText(" ");
                }
                wordLines.Add(words);
                // Lines are 38 px apart, so the six baselines fall at 44 through 234, inside the
                // 300 px height.
                top += 38;
            }
            canvas.Flush();

            var recognised = RecognisedText.FromLines(wordLines);

            // Text with no word boxes behind it.
            var combined = new RecognisedText
            {
                Text = recognised.Text + "\nSecondary TFN 876 543 210",
                Words = recognised.Words,
                Language = recognised.Language,
            };

            return (bitmap, combined);
        }
    }

    /// <summary>
    /// The batch dialog, opened on its own for a capture.
    /// </summary>
    private static void CaptureBatchDialog(string path) =>
        CaptureOwnWindow(() =>
        {
            var window = new BatchDialogWindow();
            ExcludeFromCaptures(window);
            window.Show();
            return window;
        }, path, "the batch dialog");

    private static SkiaSharp.SKBitmap LoadOrDrawSample(string samplePath)
    {
        // A missing path, a missing file or a file that does not decode all fall through to the
        // drawn sample.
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
        canvas.Clear(new SkiaSharp.SKColor(0xF4, 0xF5, 0xF7));
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        paint.Color = new SkiaSharp.SKColor(0xFF, 0xFF, 0xFF);
        canvas.DrawRect(24, 24, 712, 92, paint);

        paint.Color = new SkiaSharp.SKColor(0x1B, 0x1D, 0x22);
        using (var header = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 22, 1, 0))
            canvas.DrawText("Invoice 4192 — payment failed", 44, 78, header, paint);

        paint.Color = new SkiaSharp.SKColor(0xFF, 0xFF, 0xFF);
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

        // The step joins the document's active sequence, so it is numbered within that sequence.
        var steps = document.ActiveSequence;
        document.Add(new StepObject
        {
            Centre = new SkiaSharp.SKPoint(70 * scaleX, 352 * scaleY),
            SequenceId = steps.Id,
            Style = ToolDefaults.For(ToolKind.Step, document.Width, document.Height),
        });
    }

    private static void CaptureSettingsWindow(
        CaptureBarWindow bar, string path, bool toEnd = false)
    {
        CaptureOwnWindow(() =>
        {
            bar.OpenSettings();
            var life = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            // OpenSettings creates the window itself, so it is looked up afterwards. LastOrDefault
            // picks the newest one if several are open.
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
            // Returning null makes CaptureOwnWindow log "Could not find" and still shut down.
            if (shell is null) return null;
            var window = new FirstRunWindow(shell);
            ExcludeFromCaptures(window);
            window.Show();
            // The step argument is 1-based and GoToStep is 0-based. A step of 0 or less leaves the
            // wizard on its opening page.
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
        reason = string.Empty;
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is null) return false;

            var built = File.GetLastWriteTimeUtc(exe);

            var dir = new DirectoryInfo(Path.GetDirectoryName(exe)!);
            // Walks up from the executable's folder until it finds one holding "src". If it
            // reaches the root without finding one, there is no checkout and the check stays
            // silent.
            while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "src")))
                dir = dir.Parent;
            if (dir is null) return false;

            var latest = new DirectoryInfo(Path.Combine(dir.FullName, "src"))
                .EnumerateFiles("*.cs", SearchOption.AllDirectories)
                .Where(f => !f.FullName.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                         && !f.FullName.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            // Equal timestamps count as current. Only a source file strictly newer than the
            // executable triggers the refusal.
            if (latest is null || latest.LastWriteTimeUtc <= built) return false;

            reason = $"REFUSING: this build is older than the source.{Environment.NewLine}" +
                     $"  built  {built.ToLocalTime():HH:mm:ss}  {Path.GetFileName(exe)}{Environment.NewLine}" +
                     $"  edited {latest.LastWriteTimeUtc.ToLocalTime():HH:mm:ss}  {latest.Name}{Environment.NewLine}" +
                     "A screenshot of a stale build looks exactly like a screenshot of a current one. Rebuild, then run this again.";
            return true;
        }
        catch (Exception)
        {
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
        // With no platform integration there is no capture backend, so the request does nothing.
        if (_platform is null) return;

        _ = Task.Run(async () =>
        {
            // The stamp uses hyphens for the time because colons are not allowed in Windows folder
            // names. Each run gets a fresh folder, so earlier shots are never overwritten.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            var folder = Path.Combine(DeveloperShots.Folder, stamp);
            var taken = 0;
            try
            {
                Directory.CreateDirectory(folder);

                // Collect every visible window and readmit it to capture
                // before any of them is photographed.
                var windows = new List<(nint Handle, string Name)>();
                // Handles must be read on the UI thread. All windows are readmitted before any is
                // photographed, so the single 250 ms wait below covers every one of them.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var life = Avalonia.Application.Current?.ApplicationLifetime
                               as IClassicDesktopStyleApplicationLifetime;
                    if (life is null) return;
                    var n = 0;
                    foreach (var window in life.Windows)
                    {
                        if (!window.IsVisible) continue;
                        var handle = window.TryGetPlatformHandle()?.Handle ?? 0;
                        if (handle == 0) continue;
                        // The two-digit counter keeps the files in opening order and makes names
                        // unique when two windows share a type, for example "01 SettingsWindow"
                        // and "02 SettingsWindow".
                        var name = $"{++n:00} {window.GetType().Name}";
                        windows.Add((handle, name));
                        _platform.Windows.ReadmitOwnWindow(handle);
                    }
                });
                await Task.Delay(250);

                foreach (var (handle, name) in windows)
                {
                    using var capture = _platform.Backend.CaptureWindow(
                        handle, CaptureOptions.Default);
                    // A window that fails to capture is skipped, and the rest are still saved.
                    // Only saved files count toward taken.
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
                CrashLog.Write($"Development shot failed: {ex.Message}");
            }

            // This line is logged even after an exception, so the count reflects what actually
            // reached disk.
            CrashLog.Write($"Development shot: {taken} window(s) -> {folder}");

            // A folder nobody knows is there photographed nothing.
            if (taken > 0)
                new WindowsPlatformIntegration().OpenFolder(folder);
        });
    }

    private static string Sanitise(string name)
    {
        // Any character Windows rejects in a file name becomes "-", so a type name can never break
        // the path.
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
            CrashLog.Write(diagnosis);
            // Shutdown is posted rather than called, because this can run before the dispatcher
            // loop is pumping.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                (Avalonia.Application.Current?.ApplicationLifetime as IControlledApplicationLifetime)?.Shutdown(2);
            });
            return;
        }

        _ = Task.Run(async () =>
        {
            // The delays add up to about 2.5 seconds before the capture: 1200 ms for the app to
            // start and open its windows, 900 ms inside the dispatcher, and 400 ms after it.
            // Shortening them risks photographing a window that is half laid out or still
            // animating.
            await Task.Delay(1200);

            nint hwnd = 0;
            // Resolving the window and reading its handle have to happen on the UI thread. Only
            // the handle leaves this block, and zero means nothing was found.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var window = resolve();
                if (window is null) return;

                // Give layout and styles a moment to land, and any animation
                // time to finish, so the capture shows the resting state.
                await Task.Delay(900);
                hwnd = window.TryGetPlatformHandle()?.Handle ?? 0;
                // Windows are excluded from screen capture by default, so each one is readmitted
                // before it is photographed. Without this step the capture would come back blank
                // or fail.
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
                if (result.Success)
                {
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

            // The app shuts down on every path, whether the capture succeeded, failed or found no
            // window. A scripted run therefore always ends.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                (Avalonia.Application.Current?.ApplicationLifetime as IControlledApplicationLifetime)?.Shutdown();
            });
        });
    }

    private static void AttachConsole()
    {
        // Attaching to the parent process's console (-1) lets output appear in the terminal that
        // launched the app. A new console is opened only when there is no parent console.
        if (!NativeConsole.AttachConsole(-1))
            NativeConsole.AllocConsole();

        // AutoFlush makes each line appear at once, even if the process exits right after writing.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }

    /// <summary>
    /// Tells the user there is an update, through the tray hint rather than a
    /// blocking dialog. Where the update can be applied on request, accepting
    /// the hint applies it; otherwise it opens the download page of the
    /// build's channel. With nothing available, nothing is offered.
    /// </summary>
    private static void TellTheUser(UpdateOutcome outcome)
    {
        if (Avalonia.Application.Current is not SnapApplication app) return;

        // When nothing new can be offered, or the check returned no outcome, the hint is shown
        // without text and without an accept action being set here.
        if (outcome is null || outcome.NothingAvailable || outcome.Applied || string.IsNullOrEmpty(outcome.AvailableVersion))
        {
            app.ShowUpdateReady(null);
            return;
        }

        // An offer is applied in place only when the updater is waiting for consent and supplied
        // an apply action. Otherwise the hint falls back to a download link.
        if (outcome.AwaitingConsent && outcome.ApplyNow != null)
        {
            app.AcceptUpdate = () => _ = ApplyOnDemand(outcome);
            app.ShowUpdateReady("Update to " + outcome.AvailableVersion + " now");
            return;
        }

        var channel = new Zenrenor.Updater.WindowsRegistryPolicySource().Read().Channel;
        // The channel is normalised before it is used to build a page name. DownloadPage treats
        // "stable" as the index page.
        channel = Zenrenor.Updater.UpdateChannels.Normalise(channel);

        app.AcceptUpdate = () => SnapApplication.Shell?.Platform.OpenLink(DownloadPage(channel));

        app.ShowUpdateReady(outcome.StagedForExit
            ? $"Version {outcome.AvailableVersion} installs when you quit"
            : $"Get version {outcome.AvailableVersion}");
    }

    /// <summary>
    /// Applies the update after the user picks the tray hint - no second dialog.
    /// </summary>
    private static async Task ApplyOnDemand(UpdateOutcome outcome)
    {
        var app = Avalonia.Application.Current as SnapApplication;
        if (app is null) return;

        try
        {
            app.ShowUpdateReady("Installing " + outcome.AvailableVersion + "...");
            // The install text is shown first, so the user sees progress while ApplyNow runs.
            // ConfigureAwait(true) keeps execution on the calling context afterwards.
            await outcome.ApplyNow!(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            CrashLog.Write($"Update {outcome.AvailableVersion} was asked for and failed to apply: {ex}");
            // A failed apply is logged with its full exception. The hint then changes to say the
            // update will install on the next start.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                app.ShowUpdateReady("Could not install " + outcome.AvailableVersion
                                    + " - it will be installed when you next start the app"));
        }
    }

    /// <summary>
    /// Where a check that cannot apply anything sends people: the download
    /// page of the build's channel.
    /// </summary>
    internal static string DownloadPage(string channel)
    {
        return channel == "stable"
            ? "https://downloads.capturetool.example/index.html"
            : $"https://downloads.capturetool.example/{channel}.html";
    }

    private static IClassicDesktopStyleApplicationLifetime? Lifetime() =>
        Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
}
