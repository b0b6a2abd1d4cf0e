/*
 * Tests the gallery against a real LibraryIndex in a temp folder, created for each test and
 * disposed after it. Add writes a PNG, indexes it with the given words as recognised text, and
 * tags it. Shown applies a search or a query change, waits until the view model's loaded items and
 * its total both equal the index's own count for the same query, then returns the sorted file
 * names. The tests cover search syntax, flags, favourites and tags on a selection, the compare
 * window, loading a further page on scroll, and batch recipes and templates. TemplateChooserTests
 * drives the template chooser window with a recogniser that finds no text and TestApp's file
 * picker.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using SkiaSharp;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.App.Gallery;
using Zenrenor.App.Sharing;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Export;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Storage;

namespace Zenrenor.App.Tests;

public sealed class GalleryTests : IDisposable
{
    private readonly string _folder = TestApp.Folder();
    private readonly LibraryIndex _index;

    public GalleryTests() => _index = new LibraryIndex(Path.Combine(_folder, "library.db"));

    public void Dispose() => _index.Dispose();

    /// <summary>
    /// Each word of the string gets the same box (0,0,40,12) and becomes recognised text through
    /// ShareGateTests.Read. Tags are added one by one and may repeat in different letter case.
    /// </summary>
    private CaptureRecord Add(string name, string words, params string[] tags)
    {
        var id = _index.Upsert(new CaptureRecord { Path = TestApp.Png(_folder, name), CreatedUtc = DateTimeOffset.UtcNow, Width = 200, Height = 100 });
        _index.SetRecognisedText(id, ShareGateTests.Read(words.Split(' ').Select(w => (w, new SKRectI(0, 0, 40, 12))).ToArray()));
        foreach (var tag in tags) _index.AddTag(id, tag);
        // Returns the record as stored, after the text and tags have been added.
        return _index.Get(id)!;
    }

    private async Task<string[]> Shown(GalleryViewModel model, string? search = null, Func<LibraryQuery, LibraryQuery>? filter = null)
    {
        // The search is applied first, then the filter, which works on the query as the search
        // left it.
        if (search is not null) model.SetSearch(search);
        if (filter is not null) model.SetQuery(filter(model.Query));
        var matching = _index.CountMatching(model.Query);
        // The model loads on its own schedule, so both the loaded count and its total must reach
        // the index's count. The sorted names make the order of loading irrelevant.
        await TestApp.Until(() => model.Items.Count == matching && model.TotalMatching == matching);
        return model.Items.Select(i => i.Record.FileName).Order().ToArray();
    }

    [AvaloniaFact]
    public async Task TheSearchBoxNarrowsTheGalleryByWordsAndTags()
    {
        Add("invoice-work.png", "Quarterly invoice total", "Work");
        Add("holiday.png", "Holiday photos beach");
        Add("invoice-client.png", "Draft invoice", "work", "client review");
        using var model = new GalleryViewModel(_index);

        // "invoice" matches the recognised text of two captures. The tag filters match "Work",
        // "work" and "WORK" alike, and a quoted tag may contain a space.
        Assert.Equal(["invoice-client.png", "invoice-work.png"], await Shown(model, "invoice"));
        Assert.Equal(["invoice-client.png", "invoice-work.png"], await Shown(model, "invoice tag:work"));
        Assert.Equal(["invoice-client.png"], await Shown(model, "tag:work tag:\"client review\""));
        Assert.Equal(["invoice-client.png"], await Shown(model, "draft tag:WORK"));
        Assert.Empty(await Shown(model, "holiday tag:work"));
        // An empty search shows all three captures.
        Assert.Equal(3, (await Shown(model, "")).Length);
    }

    [AvaloniaFact]
    public async Task FlagsFavouritesAndTagsSetOnASelectionFilterTheGallery()
    {
        Add("a.png", "alpha", "Work");
        Add("b.png", "beta", "work", "extra");
        Add("c.png", "gamma");
        using var model = new GalleryViewModel(_index);
        await Shown(model, "");
        var a = model.Items.Single(i => i.Record.FileName == "a.png");
        var b = model.Items.Single(i => i.Record.FileName == "b.png");

        model.SelectOnly(a);
        model.Toggle(b);
        // Only tags on every selected capture count. a has Work, and b has work and extra, so only
        // "Work" is shared.
        Assert.Equal(["Work"], model.TagsOnWholeSelection());
        model.SelectOnly(b);
        model.FlagSelection(ColourFlag.Red);
        model.FavouriteSelection(true);
        model.TagSelection("urgent");
        Assert.True(model.SelectionAllFavourited);

        // Each filter starts from the query the previous call left. So the flag is cleared before
        // favourites are tested, and favourites before the tag search.
        Assert.Equal(["b.png"], await Shown(model, filter: q => q with { Flag = ColourFlag.Red }));
        Assert.Equal(["b.png"], await Shown(model, filter: q => q with { Flag = null, Favourite = true }));
        Assert.Equal(["b.png"], await Shown(model, "tag:urgent", q => q with { Favourite = null }));

        // With no recycle bin the delete cannot happen, so the capture stays in view.
        model.SelectAll();
        // Every delete result reports that nothing was removed.
        Assert.All(model.DeleteSelection(), d => Assert.False(d.Result.Removed));
        Assert.Equal(["b.png"], model.Items.Select(i => i.Record.FileName));
    }

    [AvaloniaFact]
    public async Task TwoSelectedCapturesOpenInTheDiffWindowOlderFirst()
    {
        // The newer capture is 240 wide and made now; the older is 200 wide and made a day before.
        _index.Upsert(new CaptureRecord { Path = TestApp.Png(_folder, "newer.png", 240), CreatedUtc = DateTimeOffset.UtcNow, Width = 240, Height = 100 });
        _index.Upsert(new CaptureRecord { Path = TestApp.Png(_folder, "older.png"), CreatedUtc = DateTimeOffset.UtcNow.AddDays(-1), Width = 200, Height = 100 });
        var gallery = new GalleryWindow(_index, _index.Thumbnails!, _folder);
        gallery.Show();
        Control[] tiles = [];
        // Tiles are found as the controls that carry a context menu. The wait lasts until both
        // have been built.
        await TestApp.Until(() => (tiles = gallery.GetVisualDescendants().OfType<Control>().Where(c => c.ContextMenu is not null).ToArray()).Length == 2);

        // Clicks 20 points inside the tile, with its position turned into window coordinates.
        void Click(Control tile, MouseButton button, RawInputModifiers keys = default)
        {
            var at = tile.TranslatePoint(new Point(20, 20), gallery)!.Value;
            gallery.MouseDown(at, button, keys);
            gallery.MouseUp(at, button, keys);
        }
        // A click and then a Ctrl+click select both tiles. The right click opens the first tile's
        // menu.
        Click(tiles[0], MouseButton.Left);
        Click(tiles[1], MouseButton.Left, RawInputModifiers.Control);
        Click(tiles[0], MouseButton.Right);
        await TestApp.Until(() => tiles[0].ContextMenu!.IsOpen);
        var compare = tiles[0].ContextMenu!.ItemsSource!.OfType<MenuItem>().Single(m => Equals(m.Header, "Compare the two"));
        compare.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));

        await TestApp.Until(() => gallery.OwnedWindows.OfType<DiffWindow>().Any());
        var summary = gallery.OwnedWindows[0].GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // The summary gives the older capture's size first, 200x100 then 240x100, whichever tile
        // was clicked first.
        Assert.Contains(summary, t => t?.Contains("(200x100 then 240x100)") == true);
    }

    [AvaloniaFact]
    public async Task ScrollingTheGridToItsEndLoadsTheCapturesPastTheFirstPage()
    {
        // One small picture is written once and copied to PageSize + 1 files, each a minute older
        // than the one before.
        var picture = File.ReadAllBytes(TestApp.Png(_folder, "picture.png", 20, 10));
        _index.UpsertRange(Enumerable.Range(0, GalleryViewModel.PageSize + 1).Select(i =>
        {
            var path = Path.Combine(_folder, $"shot-{i}.png");
            File.WriteAllBytes(path, picture);
            return new CaptureRecord { Path = path, CreatedUtc = DateTimeOffset.UtcNow.AddMinutes(-i), Width = 20, Height = 10 };
        }).ToList());
        var gallery = new GalleryWindow(_index, _index.Thumbnails!, _folder);
        gallery.Show();
        // The grid is the ListBox whose items are rows. Loaded adds up the captures in all the
        // rows.
        var grid = gallery.GetVisualDescendants().OfType<ListBox>().Single(b => b.ItemsSource is IEnumerable<GalleryRow>);
        int Loaded() => ((IEnumerable<GalleryRow>)grid.ItemsSource!).Sum(r => r.Items.Count);
        // At first only one page is loaded, so the oldest capture is left out.
        await TestApp.Until(() => Loaded() == GalleryViewModel.PageSize);

        var scroller = grid.GetVisualDescendants().OfType<ScrollViewer>().First();
        // Scrolling to the end of the content must load the next page, which brings in the one
        // remaining capture.
        scroller.Offset = new Vector(0, scroller.Extent.Height);

        await TestApp.Until(() => Loaded() == GalleryViewModel.PageSize + 1);
    }

    [Fact]
    public void SearchTermsSplitQuotedTagsAndToggleThemCaseBlind()
    {
        // Extra spaces collapse, a repeat of a tag in other letter case is dropped (the first
        // spelling is kept), and a quoted tag keeps its space. A bare "tag:" is dropped, and
        // "total" stays in the text.
        var (text, tags) = SearchTerms.Parse("invoice  tag:Work tag:work tag:\"two words\" tag: total");
        Assert.Equal("invoice total", text);
        Assert.Equal(["Work", "two words"], tags);
        // A null or blank search gives empty text and no tags.
        Assert.Equal("", SearchTerms.Parse(null).Text);
        Assert.Empty(SearchTerms.Parse("   ").Tags);

        // Toggle removes a tag already present, in any letter case, or else adds it, quoted when
        // it contains a space.
        Assert.Equal("invoice", SearchTerms.Toggle("invoice tag:Work", "work"));
        Assert.Equal("invoice tag:\"two words\"", SearchTerms.Toggle("invoice", "two words"));
        Assert.Equal("invoice", SearchTerms.Toggle("invoice tag:\"Two Words\"", "two words"));
    }

    [AvaloniaFact]
    public async Task ABatchRecipeResizesConvertsAndRenamesTheSelection()
    {
        var records = new[] { Add("one.png", "one"), Add("two.png", "two") };
        var output = Path.Combine(_folder, "out");
        // With a longest edge of 50, a 200x100 capture becomes 50x25. The outputs are converted to
        // JPEG and named from the counter.
        var recipe = new BatchRecipe { OutputFolder = output, MaximumEdge = 50, ConvertTo = ImageFormat.Jpeg, RenameTemplate = "step-{counter}" };
        var bulk = GalleryBulkOperations.Create(new CaptureStore(Path.Combine(_folder, "store")), _index, recipe);

        var said = await bulk.ApplyBatchEffect!(records, default);

        // The message counts the captures and names the output folder.
        Assert.Equal($"2 captures processed, into {output}.", said);
        var written = Directory.GetFiles(output).Order().ToArray();
        Assert.Equal(2, written.Length);
        Assert.All(written, path =>
        {
            Assert.StartsWith("step-", Path.GetFileName(path));
            using var codec = SKCodec.Create(path);
            Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
            Assert.Equal((50, 25), (codec.Info.Width, codec.Info.Height));
        });
        // Both outputs are indexed as captures of the batch output kind.
        Assert.Equal(2, _index.CountMatching(LibraryQuery.All with { Mode = CaptureMode.BatchOutput }));

        // A 100x200 capture shrinks to 25x50: its height is the longest edge, so that is what the
        // limit applies to.
        var tall = _index.Get(_index.Upsert(new CaptureRecord { Path = TestApp.Png(_folder, "tall.png", 100, 200), CreatedUtc = DateTimeOffset.UtcNow }))!;
        var upright = Path.Combine(_folder, "upright");
        await GalleryBulkOperations.Create(new CaptureStore(Path.Combine(_folder, "store")), _index,
            new BatchRecipe { OutputFolder = upright, MaximumEdge = 50 }).ApplyBatchEffect!([tall], default);
        using var shrunk = SKBitmap.Decode(Directory.GetFiles(upright).Single());
        Assert.Equal((25, 50), (shrunk.Width, shrunk.Height));
    }

    [AvaloniaFact]
    public async Task ABatchThatWouldDoNothingOrCollideIsRefusedAndAPercentScaleApplies()
    {
        var records = new[] { Add("one.png", "one"), Add("two.png", "two") };
        var store = new CaptureStore(Path.Combine(_folder, "store"));
        Task<string> Run(BatchRecipe recipe, IReadOnlyList<CaptureRecord>? chosen = null) =>
            GalleryBulkOperations.Create(store, _index, recipe).ApplyBatchEffect!(chosen ?? records, default);
        var output = Path.Combine(_folder, "half");

        // The default recipe changes nothing, so it is refused before any work is done.
        Assert.StartsWith("Nothing was chosen", await Run(BatchRecipe.Default));
        // A fixed name for two captures would write both to one file. The batch is refused, and no
        // file is written.
        Assert.StartsWith("Refused", await Run(new BatchRecipe { OutputFolder = output, ScalePercent = 50, RenameTemplate = "same" }));
        Assert.False(Directory.Exists(output) && Directory.EnumerateFiles(output).Any());
        // A selection whose only file no longer exists gives a message and no output.
        Assert.StartsWith("None of the selected", await Run(new BatchRecipe { ScalePercent = 50 },
            [records[0] with { Path = Path.Combine(_folder, "gone.png") }]));

        // At 50 percent, a 200x100 capture comes out at 100x50.
        await Run(new BatchRecipe { OutputFolder = output, ScalePercent = 50 });
        using var half = SKBitmap.Decode(Directory.GetFiles(output).First());
        Assert.Equal((100, 50), (half.Width, half.Height));

        var pair = GalleryBulkOperations.Create(store, _index, templateKind: Zenrenor.Core.Templates.TemplateKind.BeforeAfterPair);
        // A before and after pair is refused when given three captures and made when given exactly
        // two.
        Assert.StartsWith("Before and after needs exactly two", await pair.CombineIntoTemplate!([.. records, records[0]], default));
        Assert.StartsWith("2 captures combined into", await pair.CombineIntoTemplate!(records, default));
        // Only the combined picture is left in the store, so none of the refused or empty runs
        // wrote there.
        Assert.Single(Directory.GetFiles(store.RootFolder, "*.png", SearchOption.AllDirectories));
    }
}

public sealed class TemplateChooserTests : IDisposable
{
    /// <summary>
    /// Replaces the shared recogniser with one that finds no text, so no text recognition runs
    /// while the chooser saves.
    /// </summary>
    public TemplateChooserTests() => ShareGateServices.Recognise = (_, _) => Task.FromResult(RecognisedText.Empty);

    public void Dispose()
    {
        // These are static and shared with other tests, so they are reset here.
        ShareGateServices.Recognise = null;
        TestApp.Picker.SavePath = null;
    }

    /// <summary>
    /// Presses and releases the left button at the centre of the labelled button, then waits until
    /// the given condition holds.
    /// </summary>
    private static async Task Click(TemplateChooserWindow window, string label, Func<bool> done)
    {
        var button = TestApp.ButtonNamed(window, label);
        var centre = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        await TestApp.Until(done);
    }

    [AvaloniaFact]
    public async Task AGuideOfCapturesIsSavedAsAnImageAndExportedAsADocument()
    {
        var folder = TestApp.Folder();
        string? revealed = null;
        // The reveal callback records the path of each file the chooser saves or exports.
        var chooser = new TemplateChooserWindow(new ImageExporter(), path => revealed = path);
        // Attaching the test picker makes the chooser's save dialogs return
        // TestApp.Picker.SavePath.
        TestApp.Picker.Attach(chooser);
        chooser.Show();

        // With no captures, saving only shows a status message.
        await Click(chooser, "Save as image…", () => chooser.StatusTextForTest == "Add at least one capture before saving.");

        chooser.SeedCaptures([TestApp.Png(folder, "first.png"), TestApp.Png(folder, "second.png")]);
        TestApp.Picker.SavePath = Path.Combine(folder, "guide.png");
        await Click(chooser, "Save as image…", () => revealed is not null);
        Assert.StartsWith("Saved as guide.png", chooser.StatusTextForTest);
        using (var guide = SKBitmap.Decode(revealed))
            Assert.True(guide.Width >= 200 && guide.Height >= 200);

        TestApp.Picker.SavePath = Path.Combine(folder, "guide.md");
        // A .md export writes the document and an images folder holding one picture per step, here
        // two.
        await Click(chooser, "Export as document…", () => revealed!.EndsWith(".md"));
        Assert.Equal("Exported 2 steps to guide.md.", chooser.StatusTextForTest);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "images")).Length);

        TestApp.Picker.SavePath = Path.Combine(folder, "guide.txt");
        // A .txt name is rejected with a status message, and no file is written.
        await Click(chooser, "Export as document…", () => chooser.StatusTextForTest.Contains("'.txt' is not a format"));
        Assert.False(File.Exists(TestApp.Picker.SavePath));
    }
}
