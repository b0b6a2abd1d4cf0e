using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Documents.Effects;
using Zenrenor.Core.Export;
using Zenrenor.Core.History;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Styles;

namespace Zenrenor.Core.Tests;

public class DocumentTests
{
    /// <summary>
    /// Each call makes a new temporary folder, so tests never see each other's files.
    /// </summary>
    internal static string Folder() => Directory.CreateTempSubdirectory("core-").FullName;

    /// <summary>A white 120x80 capture with a red box at (20,20)-(60,50), an arrow, a step and a caption.</summary>
    internal static CaptureDocument Sample()
    {
        var image = new SKBitmap(120, 80);
        image.Erase(SKColors.White);
        var document = new CaptureDocument(image);
        document.Add(new ShapeObject
        {
            Kind = ShapeKind.Rectangle,
            Rect = new SKRect(20, 20, 60, 50),
            Style = AnnotationStyle.Default with { Fill = SKColors.Red, Stroke = SKColors.Red },
        });
        document.Add(new ArrowObject { Start = new SKPoint(70, 70), End = new SKPoint(110, 30) });
        document.Add(new StepObject { Centre = new SKPoint(95, 60), Diameter = 16 });
        document.Add(new TextObject { Rect = new SKRect(65, 2, 118, 24), Text = "Hi", Style = AnnotationStyle.Default with { FontSize = 10 } });
        return document;
    }

    /// <summary>
    /// Tolerant so that lossy formats such as JPEG still count as red.
    /// </summary>
    private static bool IsRed(SKColor c) => c.Red > 200 && c.Green < 60 && c.Blue < 60;

    [Fact]
    public void FlattensAnnotationsAndExportsEveryOfferedFormat()
    {
        using var document = Sample();
        using var flat = ExportRasteriser.Flatten(document);
        Assert.Equal((120, 80), (flat.Width, flat.Height));
        // (40,35) lies inside the red box, while (5,75) is clear of every annotation.
        Assert.True(IsRed(flat.GetPixel(40, 35)));
        Assert.Equal(SKColors.White, flat.GetPixel(5, 75));

        var exporter = new ImageExporter();
        // Sorted, so the check ignores the order in which formats are offered.
        Assert.Equal(
            [ImageFormat.Png, ImageFormat.Jpeg, ImageFormat.Webp, ImageFormat.Bmp, ImageFormat.Tiff,
             ImageFormat.Gif, ImageFormat.Pdf, ImageFormat.Ico, ImageFormat.Svg],
            exporter.AvailableFormats.Select(f => f.Format).Order());

        var folder = Folder();
        foreach (var info in exporter.AvailableFormats)
        {
            var path = Path.Combine(folder, "shot" + info.Extension);
            var result = exporter.ExportToFile(flat, path, ExportOptions.Default with { Format = info.Format });
            Assert.True(result.Success, $"{info.Format}: {result.Message}");
            var bytes = File.ReadAllBytes(path);
            Assert.Equal(bytes.Length, result.Bytes);

            switch (info.Format)
            {
                case ImageFormat.Pdf:
                    Assert.Equal("%PDF-", Encoding.ASCII.GetString(bytes, 0, 5));
                    break;
                case ImageFormat.Svg:
                    Assert.Contains("<svg", Encoding.UTF8.GetString(bytes));
                    break;
                case ImageFormat.Tiff:
                    Assert.Contains(Encoding.ASCII.GetString(bytes, 0, 4), new[] { "II*\0", "MM\0*" });
                    break;
                case ImageFormat.Ico:
                    Assert.Equal(new byte[] { 0, 0, 1, 0 }, bytes[..4]);
                    // An ICO starts with 0,0 then type 1, and the count at offset 4 holds only the
                    // configured sizes not larger than the 120-pixel image.
                    Assert.Equal(ExportOptions.Default.IconSizes.Count(s => s <= 120), BitConverter.ToUInt16(bytes, 4)); // never upscaled
                    break;
                default:
                    using (var back = SKBitmap.Decode(bytes))
                    {
                        Assert.True(back is not null, $"{info.Format} did not decode");
                        Assert.Equal((120, 80), (back.Width, back.Height));
                        Assert.True(IsRed(back.GetPixel(40, 35)), $"{info.Format}: {back.GetPixel(40, 35)}");
                    }
                    break;
            }
        }
        var jpeg = Path.Combine(folder, "shot.jpg");
        var good = File.ReadAllBytes(jpeg);
        var refused = exporter.ExportToFile(flat, jpeg, ExportOptions.Default with { Format = ImageFormat.Jpeg, JpegQuality = 0 });
        Assert.Equal(ExportFailure.InvalidOptions, refused.Failure);
        Assert.Equal(good, File.ReadAllBytes(jpeg)); // a failed export leaves the file that was there
        // A refused export leaves no hidden part file behind.
        Assert.Empty(Directory.GetFiles(folder, ".*.part"));
    }

    [Fact]
    public void AMoveRegionPartlyOffTheLeftEdgeIsPutDownUnstretched()
    {
        using var document = Sample();
        // Of (-20,25)-(30,45) only x 0..30 is on the image, and the red box starts at x 20.
        document.Add(new MoveRegionObject { Rect = new SKRect(-20, 25, 30, 45), Offset = new SKPoint(50, 0) });

        using var flat = ExportRasteriser.Flatten(document);

        // The on-image part x 0..30 moves 50 to x 50..80, carrying red from x 20..30 to 70..80. x
        // 65 (from 15) stays white and x 75 (from 25) turns red.
        Assert.Equal(SKColors.White, flat.GetPixel(65, 35));
        Assert.True(IsRed(flat.GetPixel(75, 35)));
    }

    [Fact]
    public void ProjectSavesAndOpensAgainWithItsObjects()
    {
        using var document = Sample();
        document.Effects.Add(new ShadowEffect());
        var path = Path.Combine(Folder(), "shot" + SnapxFormat.Extension);

        SnapxFormat.Save(document, path);
        using var opened = SnapxFormat.Load(path);

        // Annotation types and ids come back in their original order.
        Assert.Equal(document.Annotations.Select(a => (a.GetType(), a.Id)), opened.Annotations.Select(a => (a.GetType(), a.Id)));
        Assert.Equal("Hi", opened.Annotations.OfType<TextObject>().Single().Text);
        Assert.Equal(new SKRect(20, 20, 60, 50), opened.Annotations.OfType<ShapeObject>().Single().Rect);
        Assert.Single(opened.Effects.Effects.OfType<ShadowEffect>());
        using var before = ExportRasteriser.Flatten(document);
        using var after = ExportRasteriser.Flatten(opened);
        Assert.Equal(before.Bytes, after.Bytes);

        // A project from a newer format is refused rather than opened with drawings it may not honour.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("manifest.json")!;
            string json;
            using (var reader = new StreamReader(entry.Open())) json = reader.ReadToEnd();
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            // The entry is deleted and recreated with schemaVersion raised to 99, matching the key
            // in any case.
            writer.Write(Regex.Replace(json, @"(?i)(""schemaVersion"":\s*)\d+", "${1}99"));
        }
        Assert.Throws<InvalidDataException>(() => SnapxFormat.Load(path));
    }

    [Fact]
    public void UndoAndRedoWalkAddsAndDeletesBackInOrder()
    {
        using var document = Sample();
        var box = document.Annotations[0];
        var extra = new ShapeObject { Rect = new SKRect(0, 0, 5, 5) };

        document.History.Execute(new AddAnnotationCommand(document, extra));
        document.History.Execute(new DeleteAnnotationsCommand(document, [box]));
        // The sample's 4 objects, plus one added and one deleted.
        Assert.Equal(4, document.Annotations.Count);
        Assert.DoesNotContain(box, document.Annotations);

        document.History.Undo();
        Assert.Same(box, document.Annotations[0]); // back at its old place in the stack
        document.History.Undo();
        Assert.DoesNotContain(extra, document.Annotations);
        Assert.False(document.History.CanUndo);

        document.History.Redo();
        Assert.Contains(extra, document.Annotations);
        document.History.Execute(new MoveAnnotationsCommand(document, [extra], 1, 1));
        Assert.False(document.History.CanRedo); // a new edit ends the redo branch

        using (document.History.Batch("Move twice"))
        {
            document.History.Execute(new MoveAnnotationsCommand(document, [extra], 10, 0));
            document.History.Execute(new MoveAnnotationsCommand(document, [extra], 10, 0));
        }
        document.History.Undo();
        // The batch undoes as one step, so only the first 1,1 move remains: (0,0,5,5) becomes
        // (1,1,6,6).
        Assert.Equal(new SKRect(1, 1, 6, 6), ((ShapeObject)extra).Rect);
    }

    [Fact]
    public void UndoingADeleteOfTwoReorderedStepsPutsBackTheirNumbering()
    {
        using var document = Sample();
        var sequence = document.ActiveSequence; // the sample's step, then three more
        foreach (var x in new[] { 10, 30, 50 })
            document.Add(new StepObject { Centre = new SKPoint(x, 10), SequenceId = sequence.Id });
        var original = sequence.Members.ToList();
        // The first step is brought to the front, so in paint order it now comes after the third.
        document.History.Execute(new ReorderCommand(document, original[0], document.IndexOf(original[0]), document.Annotations.Count));

        document.History.Execute(new DeleteAnnotationsCommand(document, [original[0], original[2]]));
        document.History.Undo();

        // Undo restores the numbering order, not the paint order.
        Assert.Equal(original, sequence.Members);
    }

    [Fact]
    public void CropMovesAnnotationsAndUndoRestoresImageAndPlaces()
    {
        using var document = Sample();
        var box = (ShapeObject)document.Annotations[0];

        document.History.Execute(new CropDocumentCommand(document, new SKRectI(10, 10, 70, 60)));

        Assert.Equal((60, 50), (document.Width, document.Height));
        // Cropping at (10,10) shifts the box by -10 on each axis: (20,20,60,50) becomes
        // (10,10,50,40).
        Assert.Equal(new SKRect(10, 10, 50, 40), box.Rect);
        using (var flat = ExportRasteriser.Render(document, RenderOptions.Default with { ExpandForAnnotations = false }))
        {
            Assert.Equal((60, 50), (flat.Width, flat.Height));
            // (30,25) in the cropped image is (40,35) in the original, inside the box.
            Assert.True(IsRed(flat.GetPixel(30, 25)));
        }

        document.History.Undo();
        Assert.Equal((120, 80), (document.Width, document.Height));
        Assert.Equal(new SKRect(20, 20, 60, 50), box.Rect);
        document.History.Redo();
        Assert.Equal(new SKRect(10, 10, 50, 40), box.Rect);
        // A crop with zero width is rejected when the command is created.
        Assert.Throws<ArgumentException>(() => new CropDocumentCommand(document, new SKRectI(5, 5, 5, 9)));
    }
}
