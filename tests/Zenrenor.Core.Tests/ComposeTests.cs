using System.IO.Compression;
using System.Text;
using SkiaSharp;
using Zenrenor.Core.Batch;
using Zenrenor.Core.Destinations;
using Zenrenor.Core.Documents.Effects;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Documents.Guide;
using Zenrenor.Core.Export;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Stitching;
using Zenrenor.Core.Templates;

namespace Zenrenor.Core.Tests;

public class ComposeTests
{
    private static SKBitmap Solid(int width, int height, SKColor colour)
    {
        var bitmap = new SKBitmap(width, height);
        bitmap.Erase(colour);
        return bitmap;
    }

    private static string SavePng(string folder, string name, SKColor colour)
    {
        var path = Path.Combine(folder, name);
        using var bitmap = Solid(40, 30, colour);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void StitchesOverlappingFramesIntoThePage()
    {
        // A 300-row page of noise, seen as three 160-row frames scrolled 100 and 40 rows on.
        using var page = new SKBitmap(new SKImageInfo(32, 300, SKColorType.Bgra8888, SKAlphaType.Premul));
        // A fixed seed gives the same noise every run, and noise leaves only one place where
        // frames line up.
        var random = new Random(7);
        for (var y = 0; y < page.Height; y++)
            for (var x = 0; x < page.Width; x++)
                page.SetPixel(x, y, new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
        SKBitmap Frame(int top)
        {
            var frame = new SKBitmap(page.Info.WithSize(32, 160));
            page.ExtractSubset(frame, SKRectI.Create(0, top, 32, 160));
            return frame.Copy();
        }

        using var stitcher = new FrameStitcher();
        // Rows 0..159.
        using (var first = Frame(0)) stitcher.Append(first);
        // The 60 rows shared with the first frame are matched and rows 160..259 are added.
        using (var second = Frame(100)) Assert.Equal(StitchAppendStatus.Appended, stitcher.Append(second).Status);
        // A frame at 140 covers rows up to 299, so 40 rows past 259 are new: 160 + 100 + 40 = 300.
        using (var third = Frame(140)) Assert.Equal(40, stitcher.Append(third).NewRows);
        // A narrower frame is rejected and leaves the stitched page as it was.
        using (var narrow = new SKBitmap(20, 160)) Assert.Equal(StitchAppendStatus.Rejected, stitcher.Append(narrow).Status);
        using var stitched = stitcher.Build(out var message);

        Assert.Null(message);
        Assert.Equal((32, 300), (stitched!.Width, stitched.Height));
        // Byte equality holds because the frames share the page's Bgra8888 premultiplied layout.
        Assert.Equal(page.Bytes, stitched.Bytes);
    }

    private static CaptureTemplate Guide(string folder)
    {
        var template = CaptureTemplate.Create(TemplateKind.StepGuide, 2);
        template.Title = "Set up";
        template.FillSlot(0, SavePng(folder, "one.png", SKColors.Red), "Open settings", "Press **Save** now");
        template.FillSlot(1, SavePng(folder, "two.png", SKColors.Blue), "Done", null);
        return template;
    }

    [Fact]
    public void WritesAGuideAsMarkdownHtmlPdfAndDocx()
    {
        var folder = DocumentTests.Folder();
        var template = Guide(folder);
        string Out(string name) => Path.Combine(folder, "out", name);
        Directory.CreateDirectory(Path.Combine(folder, "out"));

        var results = new[]
        {
            GuideMarkdownWriter.Write(template, Out("guide.md")),
            GuideHtmlWriter.Write(template, Out("guide.html")),
            GuidePdfWriter.Write(template, Out("guide.pdf")),
            GuideDocxWriter.Write(template, Out("guide.docx")),
        };

        Assert.All(results, r => Assert.True(r.Success && r.StepCount == 2, r.Message));
        var markdown = File.ReadAllText(Out("guide.md"));
        Assert.Contains("# Set up", markdown);
        // Image file names combine a two-digit step number with the caption lower-cased and
        // hyphenated.
        Assert.Contains("![Open settings](images/01-open-settings.png)", markdown);
        Assert.True(File.Exists(Out("images/02-done.png")));
        var html = File.ReadAllText(Out("guide.html"));
        // The markdown bold in the slot text comes out as strong in HTML.
        Assert.Contains("Press <strong>Save</strong> now", html);
        // Both images are embedded inline, so the marker splits the text into three parts.
        Assert.Equal(2, html.Split("data:image/png;base64,").Length - 1);
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(Out("guide.pdf")), 0, 5));
        using var docx = ZipFile.OpenRead(Out("guide.docx"));
        using var body = new StreamReader(docx.GetEntry("word/document.xml")!.Open());
        Assert.Contains("Open settings", body.ReadToEnd());
        Assert.Equal(2, docx.Entries.Count(e => e.FullName.EndsWith(".png")));
    }

    [Fact]
    public void GuideWritersRefuseEmptyGuidesAndMissingImages()
    {
        var folder = DocumentTests.Folder();
        var empty = CaptureTemplate.Create(TemplateKind.StepGuide, 2);
        var missing = Guide(folder);
        // Removing one of the two images must fail with MissingImage, not export a partial guide.
        File.Delete(missing.Slots[1].ImagePath!);

        foreach (var write in new Func<CaptureTemplate, string, GuideExportResult>[]
                 { (t, p) => GuideMarkdownWriter.Write(t, p), GuideHtmlWriter.Write, GuidePdfWriter.Write, GuideDocxWriter.Write })
        {
            Assert.Equal(GuideExportFailure.Empty, write(empty, Path.Combine(folder, "e.out")).Failure);
            Assert.Equal(GuideExportFailure.MissingImage, write(missing, Path.Combine(folder, "m.out")).Failure);
        }
    }

    [Fact]
    public void APacerWritesFramesArrivingFasterThanItsRateOncePerSlot()
    {
        using var pacer = new FramePacer(12);
        using var frame = Solid(8, 8, SKColors.Blue);
        var slots = new List<int>();

        // At 12 frames per second, frames offered over about 1.98 s fill about 24 slots. The range
        // allows one slot either way at the edges.
        for (var i = 0; i < 120; i++) // two seconds offered at 60 Hz
            pacer.Advance(frame, TimeSpan.FromSeconds(i / 60.0), (_, slot, _) => slots.Add(slot));

        Assert.InRange(slots.Count, 23, 25);
        // Slots are numbered from 0 with none skipped or repeated.
        Assert.Equal(Enumerable.Range(0, slots.Count), slots);
    }

    [Fact]
    public async Task ASendWhoseCheckFailsComesBackAsAFailureInsteadOfThrowing()
    {
        var folder = DocumentTests.Folder();
        var registry = new DestinationRegistry().Add(new WordDestination(() => folder));
        registry.PreSendGate = (_, _) => throw new InvalidOperationException("The scanner is not installed.");

        // The gate's exception becomes the result's message, and nothing is written to the folder.
        var result = await registry.SendAsync("word", new DestinationPayload { FilePath = SavePng(folder, "shot.png", SKColors.Red) });

        Assert.False(result.Success);
        Assert.Contains("The scanner is not installed.", result.Message);
        Assert.Empty(Directory.GetFiles(folder, "*.docx"));
    }

    [Fact]
    public void RendersACaptureTemplateWithItsCapturesInTheirSlots()
    {
        var folder = DocumentTests.Folder();
        var template = CaptureTemplate.Create(TemplateKind.BeforeAndAfter);
        template.FillSlot(0, SavePng(folder, "before.png", SKColors.Red));
        template.FillSlot(1, SavePng(folder, "after.png", SKColors.Blue));

        using var rendered = TemplateRenderer.Render(template);

        Assert.Equal((template.Width, template.Height), (rendered.Width, rendered.Height));
        // This kind comes with two fixed slots headed Before and After.
        Assert.Equal(["Before", "After"], template.Slots.Select(s => s.Heading));
        Assert.Equal(SKColors.Red, rendered.GetPixel((int)template.Slots[0].Bounds.MidX, (int)template.Slots[0].Bounds.MidY));
        Assert.Equal(SKColors.Blue, rendered.GetPixel((int)template.Slots[1].Bounds.MidX, (int)template.Slots[1].Bounds.MidY));
        // The slot count is fixed for this kind, so adding one throws.
        Assert.Throws<InvalidOperationException>(() => template.AddSlot());
    }

    [Fact]
    public void BatchStepsTransformAndRenameEachFile()
    {
        var stamp = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
        var shadow = new EffectStack();
        shadow.Add(new ShadowEffect());
        // The expected size is derived from the same shadow, so it follows the effect's settings.
        var padding = shadow.TotalPadding();
        BatchStep[] recipe =
        [
            new BatchEffectStep { Effects = shadow },
            new BatchResizeStep { Width = 100 },
            new BatchRenameStep { Template = "{name}-{counter}-{date}" },
            new BatchConvertStep { Format = ImageFormat.Jpeg },
        ];

        var image = Solid(200, 100, SKColors.Green);
        var name = "shot.png";
        foreach (var step in recipe)
        {
            var next = step.Apply(image);
            // A step may return the bitmap it was given. The old one is disposed only when a new
            // one replaced it.
            if (!ReferenceEquals(next, image)) image.Dispose();
            image = next;
            // Counter 4 is written as 005 and the date as yyyy-MM-dd. The convert step changes the
            // extension to .jpg even though renaming runs before it.
            name = step.RenameFile(name, 4, stamp);
        }

        var shadowed = (200 + padding.Left + padding.Right, 100 + padding.Top + padding.Bottom);
        // Width 100 keeps the aspect ratio: a plain 200x100 would become 100x50, and the shadow's
        // padding shifts that.
        Assert.Equal((100, (int)Math.Round(shadowed.Item2 * 100.0 / shadowed.Item1)), (image.Width, image.Height));
        Assert.Equal("shot-005-2024-05-06.jpg", name);
        using var small = Solid(50, 20, SKColors.Green);
        using var kept = new BatchResizeStep { Width = 100 }.Apply(small);
        Assert.Equal(50, kept.Width); // shrink-only leaves smaller images alone
        image.Dispose();
    }
}
