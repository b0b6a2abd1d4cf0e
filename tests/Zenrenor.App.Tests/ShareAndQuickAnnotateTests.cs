using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Zenrenor.App.Editor;
using Zenrenor.App.QuickAnnotate;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.App.Sharing;
using Zenrenor.Capture;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recognition;

namespace Zenrenor.App.Tests;

public sealed class ShareGateTests : IDisposable
{
    private static readonly SKRectI EmailBox = new(100, 10, 190, 30);

    /// <summary>
    /// These hooks are static and shared by every test. Resetting them both before and after each
    /// test keeps one test's setup from reaching another.
    /// </summary>
    public ShareGateTests() => Dispose();

    public void Dispose()
    {
        ShareGateServices.Recognise = null;
        ShareGateServices.IsEnabled = () => true;
        ShareGateServices.LockedByPolicy = () => false;
        SharePiiGate.ConfigureReviewWindowForTest = null;
        EditorWindow.ClipboardServiceOverride = null;
        SnapApplication.Startup = null;
    }

    /// <summary>
    /// All the given words form a single recognised line.
    /// </summary>
    public static RecognisedText Read(params (string Word, SKRectI Box)[] words) => RecognisedText.FromLines([words.ToList()]);

    [AvaloniaFact]
    public async Task AnEmailInTheImageBlocksTheShareUntilItIsRedactedOrOverridden()
    {
        ShareGateServices.Recognise = (_, _) => Task.FromResult(Read(("mail", new SKRectI(10, 10, 60, 30)), ("jane.doe@example.com", EmailBox)));
        using var picture = TestApp.Picture(200, 100);

        var blocked = await SharePiiGate.CheckAsync(null, picture, null, "send this");
        Assert.False(blocked.Proceed);
        Assert.True(blocked.ReviewRequested);
        Assert.Equal("jane.doe@example.com", Assert.Single(blocked.Plan!.Candidates).Match.Text);

        var owner = new Window();
        owner.Show();
        // Confirming destruction and applying stands in for the user redacting in the review
        // window.
        SharePiiGate.ConfigureReviewWindowForTest = window =>
        {
            window.ConfirmDestruction = _ => Task.FromResult(true);
            return window.ApplyForTest();
        };
        var redacted = await SharePiiGate.CheckAsync(owner, picture, null, "send this");
        Assert.True(redacted.Proceed && redacted.Redacted);
        // Pixel (140,20) lies inside EmailBox (100–190, 10–30) and must change. Pixel (140,80)
        // lies outside it and must not.
        Assert.NotEqual(picture.GetPixel(140, 20), redacted.Bitmap!.GetPixel(140, 20));
        Assert.Equal(picture.GetPixel(140, 80), redacted.Bitmap.GetPixel(140, 80));
        Assert.Equal(new SKColor(220, 220, 220), picture.GetPixel(140, 20)); // the caller's bitmap is untouched

        SharePiiGate.ConfigureReviewWindowForTest = window =>
        {
            window.ConfirmOverride = _ => Task.FromResult(true);
            return window.OverrideForTest();
        };
        var overridden = await SharePiiGate.CheckAsync(owner, picture, null, "send this");
        Assert.True(overridden.Proceed && overridden.Overridden);
        Assert.False(overridden.Redacted);
        // An override passes the caller's own bitmap through unredacted.
        Assert.Same(picture, overridden.Bitmap);
    }

    [AvaloniaFact]
    public async Task CleanOrLowConfidenceTextIsAllowedAndTheClipboardIsScannedToo()
    {
        using var document = new CaptureDocument(TestApp.Picture(200, 100));
        var scans = 0;
        var text = Read(("Quarterly", EmailBox), ("report", EmailBox));
        ShareGateServices.Recognise = (_, _) => { scans++; return Task.FromResult(text); };

        var clean = await SharePiiGate.CheckAsync(null, document, "send this");
        Assert.True(clean.Proceed);
        Assert.Null(clean.Message);

        // A sixteen-digit card-like number is let through with a low-confidence note instead of a
        // block.
        text = Read(("card", EmailBox), ("4111111111111112", EmailBox));
        var doubtful = await SharePiiGate.CheckAsync(null, document, "send this");
        Assert.True(doubtful.Proceed);
        Assert.Contains("low confidence", doubtful.Message);

        text = Read(("jane.doe@example.com", EmailBox));
        // The clipboard destination is scanned too. Three checks of one document give three scans,
        // so no result is reused.
        Assert.False((await SharePiiGate.CheckAsync(null, document, "copy this", kind: ShareDestinationKind.Clipboard)).Proceed);
        Assert.Equal(3, scans);
    }

    [AvaloniaFact]
    public async Task TheEditorsCopyStopsAtTheReviewAndCopiesOnlyWhatItLetsThrough()
    {
        ShareGateServices.Recognise = (_, _) => Task.FromResult(Read(("jane.doe@example.com", EmailBox)));
        var clipboard = new ClipboardStandIn();
        EditorWindow.ClipboardServiceOverride = clipboard;
        var editor = new EditorWindow(new CaptureDocument(TestApp.Picture(200, 100)), null, null);
        editor.Show();

        SharePiiGate.ConfigureReviewWindowForTest = window =>
        {
            // Closing the review without a choice stops the copy, and the clipboard stays empty.
            window.Opened += (_, _) => window.Close();
            return Task.CompletedTask;
        };
        await editor.CopyToClipboardAsync();
        Assert.Null(clipboard.Image);

        SharePiiGate.ConfigureReviewWindowForTest = window =>
        {
            window.ConfirmDestruction = _ => Task.FromResult(true);
            return window.ApplyForTest();
        };
        await editor.CopyToClipboardAsync();
        Assert.NotEqual(new SKColor(220, 220, 220), clipboard.Image!.GetPixel(140, 20));
        Assert.Equal(new SKColor(220, 220, 220), clipboard.Image.GetPixel(140, 80));
    }

    [AvaloniaFact]
    public void TheShellBindsTheScanToTheSettingsSwitchAndThePolicyLock()
    {
        var settings = new SettingsStore(Path.Combine(TestApp.Folder(), "settings.json"));
        void Start(bool locked)
        {
            SnapApplication.Startup = new SnapStartup
            {
                Session = new CaptureSession(null!, null!, null!, null!),
                Settings = settings,
                ScreenRecording = null!,
                Policy = new ManagedPolicy { PiiGateLocked = locked },
            };
            new SnapApplication().BuildShell();
        }

        Start(locked: false);
        // With scanning on, the clipboard is scanned but the default destination kind is not.
        Assert.True(ShareGateServices.ShouldScan(ShareDestinationKind.Clipboard));
        Assert.False(ShareGateServices.ShouldScan(default));
        // The user's switch turns scanning off only while policy does not lock it on.
        settings.Update(s => s with { ScanBeforeSharingEnabled = false });
        Assert.False(ShareGateServices.ShouldScan(ShareDestinationKind.Clipboard));

        Start(locked: true);
        Assert.True(ShareGateServices.ShouldScan(ShareDestinationKind.Clipboard));
    }

    [AvaloniaFact]
    public async Task WithoutAScanNothingLeaves()
    {
        using var document = new CaptureDocument(TestApp.Picture(200, 100));

        // With no recogniser set, the gate refuses instead of letting the image through. A
        // recogniser that throws also refuses.
        var noEngine = await SharePiiGate.CheckAsync(null, document, "send this");
        Assert.False(noEngine.Proceed);
        Assert.Contains("not available", noEngine.Message);

        ShareGateServices.Recognise = (_, _) => throw new IOException("engine crashed");
        var failed = await SharePiiGate.CheckAsync(null, document, "send this");
        Assert.False(failed.Proceed);
        Assert.Contains("not been scanned", failed.Message);
    }

    [AvaloniaFact]
    public async Task ABulkExportIsBlockedWhenAnyCaptureIsSensitiveOrUnscanned()
    {
        var folder = TestApp.Folder();
        using var index = new LibraryIndex(Path.Combine(folder, "library.db"));
        CaptureRecord Add(string name, RecognisedText? text)
        {
            // Only captures given recognised text count as scanned. The one passed null stays
            // unscanned.
            var id = index.Upsert(new CaptureRecord { Path = TestApp.Png(folder, name), CreatedUtc = DateTimeOffset.UtcNow, Width = 200, Height = 100 });
            if (text is not null) index.SetRecognisedText(id, text);
            return index.Get(id)!;
        }
        var plain = Add("plain.png", Read(("Quarterly", EmailBox), ("report", EmailBox)));
        var email = Add("email.png", Read(("jane.doe@example.com", EmailBox)));
        var unscanned = Add("unscanned.png", null);

        Assert.True((await BulkSharePiiGate.CheckAsync(null, index, [plain], "export")).Proceed);
        var blocked = await BulkSharePiiGate.CheckAsync(null, index, [plain, email, unscanned], "export");
        Assert.False(blocked.Proceed);
        // The sensitive and the unscanned captures are counted together: 2 of the 3.
        Assert.StartsWith("2 of 3", blocked.Message);
    }
}

public class QuickAnnotateTests : IDisposable
{
    // A clean scan, so the copy passes the share gate.
    public QuickAnnotateTests() => ShareGateServices.Recognise = (_, _) => Task.FromResult(RecognisedText.Empty);

    public void Dispose() => ShareGateServices.Recognise = null;

    private static SnapShell Shell(string folder, IClipboardService? clipboard) => new()
    {
        // Quick annotate reaches only the settings, the clipboard and the exporter.
        Session = new CaptureSession(null!, null!, null!, null!),
        ScreenRecording = null!,
        Settings = new SettingsStore(Path.Combine(folder, "settings.json")),
        Shortcuts = new ShortcutBinder(null),
        Clipboard = clipboard,
    };

    private static void DrawArrow(QuickAnnotateWindow window)
    {
        var canvas = window.GetVisualDescendants().OfType<QuickAnnotateCanvas>().Single();
        // The drag runs from (20,20) to (180,30) in image pixels and passes through (100,25), the
        // pixel Marked checks. Each point is scaled by canvas.Scale to reach the canvas.
        TestApp.Drag(window, canvas, new(20 * canvas.Scale, 20 * canvas.Scale), new(180 * canvas.Scale, 30 * canvas.Scale));
    }

    /// <summary>
    /// 220,220,220 is the test picture's fill, so any other colour there means the arrow was drawn.
    /// </summary>
    private static bool Marked(SKBitmap bitmap) => bitmap.GetPixel(100, 25) != new SKColor(220, 220, 220);

    [AvaloniaFact]
    public async Task TheMarkedUpCaptureIsSavedBesideItsFileAndCopied()
    {
        var folder = TestApp.Folder();
        var source = TestApp.Png(folder, "shot.png");
        var clipboard = new ClipboardStandIn();
        var window = QuickAnnotateLauncher.Open(source, null, QuickAnnotateHost.ServicesFor(Shell(folder, clipboard)), 1280, 800)!;
        DrawArrow(window);

        // Saving twice never overwrites: the second save gets a "-2" suffix, and the source file
        // stays unmarked.
        TestApp.Press(window, PhysicalKey.S, RawInputModifiers.Control);
        TestApp.Press(window, PhysicalKey.S, RawInputModifiers.Control);
        using (var saved = SKBitmap.Decode(Path.Combine(folder, "shot-annotated.png")))
            Assert.True(Marked(saved));
        Assert.True(File.Exists(Path.Combine(folder, "shot-annotated-2.png")));
        using (var original = SKBitmap.Decode(source))
            Assert.False(Marked(original));

        var closed = false;
        window.Closed += (_, _) => closed = true;
        // Enter copies and closes. The clipboard is read only after the window has closed.
        TestApp.Press(window, PhysicalKey.Enter);
        await TestApp.Until(() => closed);
        Assert.True(Marked(clipboard.Image!));
    }

    [AvaloniaFact]
    public async Task ARefusedCopyKeepsTheWindowAndACaptureWithoutAFileGoesToTheStorageFolder()
    {
        var folder = TestApp.Folder();
        var shell = Shell(folder, new ClipboardStandIn { Refuse = true });
        shell.Settings.Update(s => s with { StorageFolder = folder });
        var window = QuickAnnotateLauncher.Show(new CaptureDocument(TestApp.Picture(200, 100)), QuickAnnotateHost.ServicesFor(shell), 1280, 800);
        DrawArrow(window);

        TestApp.Press(window, PhysicalKey.C, RawInputModifiers.Control);
        // A refused copy shows a message and keeps the window open, so the markup is not lost.
        await TestApp.Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Another program holds the clipboard."));
        Assert.True(window.IsVisible);

        // A capture with no source file saves into the storage folder as "capture-annotated.png".
        TestApp.Press(window, PhysicalKey.S, RawInputModifiers.Control);
        Assert.True(File.Exists(Path.Combine(folder, "capture-annotated.png")));

        // With no clipboard service at all, the copy reports failure.
        var noClipboard = await QuickAnnotateHost.ServicesFor(Shell(folder, null)).CopyImage(TestApp.Picture(10, 10), null, window);
        Assert.False(noClipboard.Success);
    }
}
