/*
 * Drives the editor headlessly through Avalonia and checks the session's document: its
 * annotations, size, pixels, dirty flag and undo history. Open shows an EditorWindow on a 400x300
 * test picture and finds its one EditorCanvas. Draw picks a tool and drags between two document
 * points, which the canvas converts to control points, so the asserted rectangles come back in
 * document units. Other tests export to PNG, PDF and a Word destination, save and reopen a
 * project, ask before keeping blurred pixels, and autosave. Two tests load the app assembly again
 * in a collectible AssemblyLoadContext, whose static fields start afresh, to check what a later
 * run reads from disk.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Runtime.Loader;
using SkiaSharp;
using Zenrenor.App.Editor;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.Core;
using Zenrenor.Core.Destinations;
using Zenrenor.Core.Documents;
using Zenrenor.Core.History;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.Tests;

public class EditorTests
{
    /// <summary>
    /// Uses the given document, or else a fresh one on a 400x300 picture, and returns the window
    /// with its canvas.
    /// </summary>
    private static (EditorWindow Window, EditorCanvas Canvas) Open(CaptureDocument? document = null)
    {
        var window = new EditorWindow(document ?? new CaptureDocument(TestApp.Picture(400, 300)), null, null);
        window.Show();
        // Runs queued UI work so that layout has finished and the canvas is in the visual tree.
        // Single then throws unless exactly one canvas is found.
        Dispatcher.UIThread.RunJobs();
        return (window, window.GetVisualDescendants().OfType<EditorCanvas>().Single());
    }

    // Drags in document coordinates with the session's tool.
    private static void Draw(EditorWindow window, EditorCanvas canvas, ToolKind tool, float x1, float y1, float x2, float y2)
    {
        // The tool is set before the drag so that the press, move and release go to that tool.
        window.Session.SetTool(tool);
        // ToControl turns document points into control points, so a drag from (50,40) to (150,120)
        // gives a rectangle of exactly (50,40,150,120) whatever the canvas's scale.
        TestApp.Drag(window, canvas, canvas.ToControl(new SKPoint(x1, y1)), canvas.ToControl(new SKPoint(x2, y2)));
    }

    [AvaloniaFact]
    public void DrawingOnTheCanvasPutsEachToolsObjectInTheSession()
    {
        var (window, canvas) = Open();
        var annotations = window.Session.Document.Annotations;

        Draw(window, canvas, ToolKind.Rectangle, 50, 40, 150, 120);
        // The rectangle is the only annotation so far, and its bounds are exactly the drag's start
        // and end.
        var box = Assert.IsType<ShapeObject>(Assert.Single(annotations));
        Assert.Equal(ShapeKind.Rectangle, box.Kind);
        Assert.Equal(new SKRect(50, 40, 150, 120), box.Rect);

        Draw(window, canvas, ToolKind.Arrow, 200, 50, 300, 150);
        var arrow = Assert.IsType<ArrowObject>(annotations[1]);
        Assert.Equal(new SKPoint(200, 50), arrow.Start);
        Assert.Equal(new SKPoint(300, 150), arrow.End);

        // A drag that starts and ends on the same point works as a click, and that is enough to
        // place a step marker.
        Draw(window, canvas, ToolKind.Step, 30, 250, 30, 250);
        Assert.IsType<StepObject>(annotations[2]);
        Draw(window, canvas, ToolKind.Blur, 250, 200, 350, 260);
        Assert.Equal(new SKRect(250, 200, 350, 260), Assert.IsType<BlurObject>(annotations[3]).Rect);

        Draw(window, canvas, ToolKind.Text, 60, 200, 60, 200);
        Assert.Equal(4, annotations.Count); // a text box joins only once it has text
        // The typed text goes into the open text box. Escape ends the editing, and RunJobs lets
        // that finish before the fifth annotation is read.
        window.KeyTextInput("Hello");
        TestApp.Press(window, PhysicalKey.Escape);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Hello", Assert.IsType<TextObject>(annotations[4]).Text);
        Assert.True(window.Session.Document.IsDirty);
    }

    [AvaloniaFact]
    public void MovingAnObjectAndCroppingAreUndoneAndRedoneByTheirKeys()
    {
        var (window, canvas) = Open();
        Draw(window, canvas, ToolKind.Rectangle, 50, 40, 150, 120);
        var box = (ShapeObject)window.Session.Document.Annotations[0];

        // The drag starts inside the box at (50,60) and ends at (80,70), a move of (30,10), so
        // (50,40,150,120) becomes (80,50,180,130).
        Draw(window, canvas, ToolKind.Select, 50, 60, 80, 70);
        Assert.Equal(new SKRect(80, 50, 180, 130), box.Rect);
        // Ctrl+Z takes the move back and Ctrl+Y applies it again, both on the same object.
        TestApp.Press(window, PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal(new SKRect(50, 40, 150, 120), box.Rect);
        TestApp.Press(window, PhysicalKey.Y, RawInputModifiers.Control);
        Assert.Equal(new SKRect(80, 50, 180, 130), box.Rect);

        // A crop drag only records a pending rectangle on the canvas, here 200x100.
        Draw(window, canvas, ToolKind.Crop, 20, 30, 220, 130);
        Assert.Equal(new SKRect(20, 30, 220, 130), canvas.PendingCrop);
        Assert.Equal(400, window.Session.Document.Width); // nothing is cut until Enter
        // Enter applies the pending crop: the document becomes 200x100 and the pending crop is
        // cleared. The undo that follows gives back 400x300.
        TestApp.Press(window, PhysicalKey.Enter);
        Assert.Null(canvas.PendingCrop);
        Assert.Equal((200, 100), (window.Session.Document.Width, window.Session.Document.Height));
        TestApp.Press(window, PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal((400, 300), (window.Session.Document.Width, window.Session.Document.Height));

        // A crop dragged past the picture keeps only the picture; Escape drops it.
        Draw(window, canvas, ToolKind.Crop, 300, 200, 500, 400);
        // The drag ends at (500,400), but the picture is only 400x300, so the pending crop is
        // clipped to (300,200,400,300).
        Assert.Equal(new SKRect(300, 200, 400, 300), canvas.PendingCrop);
        TestApp.Press(window, PhysicalKey.Escape);
        Assert.Null(canvas.PendingCrop);
        // After Escape the width is still 400, so nothing was cut.
        Assert.Equal(400, window.Session.Document.Width);
    }

    [AvaloniaFact]
    public void UndoingAPixelEditAfterAnUndonePixelEditGivesThePictureBack()
    {
        var (window, canvas) = Open();
        var document = window.Session.Document;
        // Selects a region of pixels. The Redact button turns the point (100,80) inside it black.
        Draw(window, canvas, ToolKind.SelectRectangle, 50, 40, 150, 120);
        TestApp.ButtonNamed(window, "Redact").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(SKColors.Black, document.BaseImage.GetPixel(100, 80));
        // The redaction is undone before a second pixel edit on the same region.
        TestApp.Press(window, PhysicalKey.Z, RawInputModifiers.Control);

        Draw(window, canvas, ToolKind.SelectRectangle, 50, 40, 150, 120);
        // Cut leaves the selected pixels fully transparent.
        TestApp.ButtonNamed(window, "Cut").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(0, document.BaseImage.GetPixel(100, 80).Alpha);
        TestApp.Press(window, PhysicalKey.Z, RawInputModifiers.Control);
        Assert.NotEqual(IntPtr.Zero, document.BaseImage.Handle); // a freed bitmap has no handle left to read
        // Undoing the cut brings back the picture's grey, not the redacted black. So each pixel
        // edit restores the bitmap that was there before it.
        Assert.Equal(new SKColor(220, 220, 220), document.BaseImage.GetPixel(100, 80));
    }

    [AvaloniaFact]
    public async Task ExportWritesTheMarkedUpPictureInTheFormatItsNameSays()
    {
        var (window, canvas) = Open();
        Draw(window, canvas, ToolKind.Rectangle, 50, 40, 150, 120);
        // The rectangle's own stroke colour, which the exported edge pixel is compared with.
        var stroke = window.Session.Document.Annotations[0].Style.Stroke;
        var folder = TestApp.Folder();

        var png = Path.Combine(folder, "marked.png");
        Assert.True((await window.ExportToAsync(png)).Success);
        using (var written = SKBitmap.Decode(png))
        {
            Assert.Equal((400, 300), (written.Width, written.Height));
            // (50,80) lies on the box's left edge, which runs from y 40 to 120. A total channel
            // difference of up to 30 allows for smoothed edge pixels.
            var onEdge = written.GetPixel(50, 80);
            Assert.InRange(Math.Abs(onEdge.Red - stroke.Red) + Math.Abs(onEdge.Green - stroke.Green) + Math.Abs(onEdge.Blue - stroke.Blue), 0, 30);
            // (100,80) is inside the box and still shows the picture's grey, so the box's inside
            // is not painted over.
            Assert.Equal(new SKColor(220, 220, 220), written.GetPixel(100, 80));
        }

        var pdf = Path.Combine(folder, "marked.pdf");
        Assert.True((await window.ExportToAsync(pdf)).Success);
        // A PDF file begins with the bytes "%PDF", so the format followed the ".pdf" extension.
        Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(pdf)[..4]);

        var nowhere = Path.Combine(folder, "missing", "deeper", "x.png");
        // A file named "missing" sits where a folder is needed, so the folders cannot be created.
        // The export must report failure instead of throwing.
        File.WriteAllText(Path.Combine(folder, "missing"), "a file where a folder should be");
        Assert.False((await window.ExportToAsync(nowhere)).Success);
    }

    [AvaloniaFact]
    public async Task SendingToWordPutsTheMarkedUpPictureInADocument()
    {
        var (window, canvas) = Open();
        var folder = TestApp.Folder();
        // The registry holds only a Word destination that writes into the test folder. SendToAsync
        // picks it by the key "word".
        window.Destinations = new DestinationRegistry().Add(new WordDestination(() => folder));
        Draw(window, canvas, ToolKind.Rectangle, 50, 40, 150, 120);

        Assert.True((await window.SendToAsync("word")).Success);
        // A .docx file is a zip archive. Single also checks that exactly one document was written.
        using var docx = System.IO.Compression.ZipFile.OpenRead(Assert.Single(Directory.GetFiles(folder, "*.docx")));
        using var media = new MemoryStream();
        // The picture in the document is read from the archive's only entry under media/.
        docx.Entries.Single(e => e.FullName.Contains("media/")).Open().CopyTo(media);
        using var picture = SKBitmap.Decode(media.ToArray());
        Assert.Equal((400, 300), (picture.Width, picture.Height));
        // (50,80) is on the rectangle's edge. It differs from the grey, so the markup was drawn
        // into the picture that was sent.
        Assert.NotEqual(new SKColor(220, 220, 220), picture.GetPixel(50, 80));
    }

    [AvaloniaFact]
    public async Task ASavedProjectReopensWithItsObjectsEditable()
    {
        var (window, canvas) = Open();
        Draw(window, canvas, ToolKind.Rectangle, 50, 40, 150, 120);
        Draw(window, canvas, ToolKind.Arrow, 200, 50, 300, 150);
        var project = Path.Combine(TestApp.Folder(), "work.snapx");
        // Gives the save a target path, and the reopen reads from the same path.
        window.Session.Document.ProjectPath = project;

        Assert.True(await window.SaveProjectForTest());
        // A successful save clears the dirty flag.
        Assert.False(window.Session.Document.IsDirty);
        window.Close();

        // OpenProject returns a window for a saved project and null for a file that does not
        // exist.
        var reopened = EditorLauncher.OpenProject(project)!;
        Dispatcher.UIThread.RunJobs();
        var annotations = reopened.Session.Document.Annotations;
        Assert.Equal([typeof(ShapeObject), typeof(ArrowObject)], annotations.Select(a => a.GetType()));
        var reopenedCanvas = reopened.GetVisualDescendants().OfType<EditorCanvas>().Single();
        // A move of (10,30) takes (50,40,150,120) to (60,70,160,150). This proves the reopened
        // rectangle is still an object that can be edited, and not pixels.
        Draw(reopened, reopenedCanvas, ToolKind.Select, 50, 60, 60, 90);
        Assert.Equal(new SKRect(60, 70, 160, 150), ((ShapeObject)annotations[0]).Rect);
        reopened.Close();

        Assert.Null(EditorLauncher.OpenProject(Path.Combine(TestApp.Folder(), "none.snapx")));
    }

    [AvaloniaFact]
    public async Task AProjectThatKeepsBlurredPixelsIsSavedOnlyWhenThePersonAgrees()
    {
        var (window, canvas) = Open();
        Draw(window, canvas, ToolKind.Blur, 50, 40, 150, 120);
        var project = Path.Combine(TestApp.Folder(), "blurred.snapx");
        window.Session.Document.ProjectPath = project;
        var asked = 0;
        // The confirmation is asked once per save, each time with one warning for the one blur.
        // The first call answers Cancel and the second SaveAnyway.
        window.ConfirmRetainedContent = warning =>
        {
            asked++;
            Assert.Equal(1, warning.Count);
            return Task.FromResult(asked == 1 ? SaveDecision.Cancel : SaveDecision.SaveAnyway);
        };

        // The cancelled save returns false and writes no file. The agreed save writes the file.
        Assert.False(await window.SaveProjectForTest());
        Assert.False(File.Exists(project));
        Assert.True(await window.SaveProjectForTest());
        Assert.True(File.Exists(project));
    }

    [AvaloniaFact]
    public void AutoSaveWritesASavedCaptureEmptiedOfMarkupButNotAFreshEmptyOne()
    {
        var folder = TestApp.Folder();
        // The autosave file is written next to the source picture under the same name, so shot.png
        // gives shot.snapx, as read back below.
        var document = new CaptureDocument(TestApp.Picture(200, 100)) { SourcePath = TestApp.Png(folder, "shot.png") };
        using var autoSave = new AutoSave(document);
        var box = new ShapeObject { Rect = new SKRect(10, 10, 50, 50) };
        document.Add(box);
        // A document with markup is saved, and SaveNow returns true.
        Assert.True(autoSave.SaveNow());

        // The box is deleted through the history. The capture was already saved, so this save must
        // still overwrite the file, leaving a project with no annotations.
        document.History.Execute(new DeleteAnnotationsCommand(document, [box]));
        autoSave.SaveNow();
        using (var reopened = SnapxFormat.Load(Path.Combine(folder, "shot.snapx")))
            Assert.Empty(reopened.Annotations);

        var fresh = new CaptureDocument(TestApp.Picture(200, 100)) { SourcePath = TestApp.Png(folder, "fresh.png") };
        using var freshSave = new AutoSave(fresh);
        var undone = new ShapeObject { Rect = new SKRect(10, 10, 50, 50) };
        // On a fresh document, adding and then removing a box leaves nothing worth keeping.
        // SaveNow returns false and no .snapx file appears.
        fresh.Add(undone);
        fresh.Remove(undone);
        Assert.False(freshSave.SaveNow());
        Assert.False(File.Exists(Path.Combine(folder, "fresh.snapx")));
    }

    [Fact]
    public void StylesSavedInOneRunAreInTheLibraryAtTheNextStart()
    {
        // The current data root is kept so that the finally block can put it back for other tests.
        var root = Environment.GetEnvironmentVariable(AppPaths.DataRootVariable);
        // Points the app's data root at an empty temp folder, so styles.json is written and read
        // there only.
        Environment.SetEnvironmentVariable(AppPaths.DataRootVariable, TestApp.Folder());
        // A fresh copy of the app's assembly starts as the next run does, its static fields set up anew.
        var nextRun = new AssemblyLoadContext("next run", isCollectible: true);
        try
        {
            var saved = StyleLibrary.CreateDefault();
            saved.Save("Purple box", ToolKind.Rectangle, ToolDefaults.For(ToolKind.Rectangle) with { Stroke = SKColors.Purple });
            saved.SetDefault(ToolKind.Arrow, ToolDefaults.For(ToolKind.Arrow) with { Stroke = SKColors.Green });
            // Writes the saved style and the changed arrow default as the first run would leave
            // them.
            StyleSerialisation.SaveLibrary(saved, AppPaths.Roaming("styles.json"));

            // Loads the app assembly again in the new context and takes EditorLauncher from that
            // copy, so its Styles property is set up from disk as at a real start.
            var launcher = nextRun.LoadFromAssemblyPath(typeof(EditorLauncher).Assembly.Location).GetType(typeof(EditorLauncher).FullName!)!;
            var styles = (StyleLibrary)launcher.GetProperty(nameof(EditorLauncher.Styles))!.GetValue(null)!;
            Assert.Contains(styles.For(ToolKind.Rectangle), s => s.Name == "Purple box");
            Assert.Equal(SKColors.Green, styles.Default(ToolKind.Arrow)!.Stroke);
        }
        finally
        {
            // Unloading the collectible context and restoring the variable keep this run from
            // affecting later tests.
            nextRun.Unload();
            Environment.SetEnvironmentVariable(AppPaths.DataRootVariable, root);
        }
    }

    [Fact]
    public void SavedTemplatesAndPickedColoursLoadWhenTheLauncherIsSetUpBeforeTheShell()
    {
        var settings = Path.Combine(TestApp.Folder(), "settings.json");
        // Writes a settings file with one watermark template and one picked colour.
        new SettingsStore(settings).Update(s => s with
        {
            WatermarkTemplates = [new Zenrenor.Core.Captures.WatermarkTemplate { Name = "Client" }],
            PickedColours = [new PickedColour("#123456")],
        });
        var nextRun = new AssemblyLoadContext("next run", isCollectible: true);
        try
        {
            var app = nextRun.LoadFromAssemblyPath(typeof(EditorLauncher).Assembly.Location);
            var launcher = app.GetType(typeof(EditorLauncher).FullName!)!;
            // Reading StylesPath sets up the launcher's static state before any shell or settings
            // exist, which is the order this test covers.
            launcher.GetProperty(nameof(EditorLauncher.StylesPath))!.GetValue(null);
            // A shell from the new context, with a settings store on the file written above, is
            // then installed as the application's shell.
            var shell = Activator.CreateInstance(app.GetType(typeof(SnapShell).FullName!)!)!;
            shell.GetType().GetProperty(nameof(SnapShell.Settings))!.SetValue(shell,
                Activator.CreateInstance(app.GetType(typeof(SettingsStore).FullName!)!, settings, null));
            app.GetType(typeof(SnapApplication).FullName!)!.GetProperty(nameof(SnapApplication.Shell))!.SetValue(null, shell);

            // The templates and colours must still come from that shell's settings, although the
            // launcher was set up before the shell.
            var templates = (Zenrenor.Core.Captures.WatermarkTemplateBook)launcher.GetProperty(nameof(EditorLauncher.WatermarkTemplates))!.GetValue(null)!;
            var colours = (PickedColourBook)launcher.GetProperty(nameof(EditorLauncher.PickedColours))!.GetValue(null)!;
            Assert.Equal(["Client"], templates.All.Select(t => t.Name));
            Assert.Equal(["#123456"], colours.All.Select(c => c.Hex));
        }
        finally
        {
            nextRun.Unload();
        }
    }

    /// <summary>
    /// Choosing the rectangle tool shows its colour palette. Each swatch button must carry its own
    /// colour name for screen readers.
    /// </summary>
    [AvaloniaFact]
    public void EachPaletteSwatchIsAnnouncedByItsOwnColourName()
    {
        var (window, _) = Open();
        window.Session.SetTool(ToolKind.Rectangle);
        Dispatcher.UIThread.RunJobs();

        var names = window.GetVisualDescendants().OfType<Button>().Select(Avalonia.Automation.AutomationProperties.GetName).ToList();
        Assert.Contains("Yellow", names);
        Assert.Contains("Orange", names);
    }
}
