using SkiaSharp;
using Zenrenor.Capture.Recording;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Styles;

namespace Zenrenor.Capture.Tests;

public class VideoEditingTests
{
    private static readonly SKColor Red = SKColors.Red, Green = SKColors.Lime, Blue = SKColors.Blue;
    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    private static string TempPath(string name)
    {
        // Each call gets its own folder, so the directory listing in the edit test sees only that
        // test's files.
        var folder = Directory.CreateTempSubdirectory("video-").FullName;
        return Path.Combine(folder, name);
    }

    /// <summary>
    /// Frames are 0.1 s apart, one frame period at the 10 fps the tests write.
    /// </summary>
    private static FakeSource FourFrames() => new((Red, 0), (Green, 0.1), (Blue, 0.2), (Red, 0.3));

    [Fact]
    public void TrimWritesOnlyTheKeptRangeRebasedToZero()
    {
        var sink = new FakeSink();
        var path = TempPath("trim.mp4");

        // It keeps [0.1, 0.3) of 0.4 s. Green at 0.1 and blue at 0.2 stay and become 0 and 0.1.
        // Red at 0.3 falls at the exclusive end.
        var result = VideoTrimmer.Trim(FourFrames(), sink, path, TrimPlan.Create(S(0.1), S(0.3), S(0.4)), 8, 8, 10);

        Assert.True(result.Success);
        Assert.False(sink.Format!.RealTime);
        Assert.Equal([(Green, S(0)), (Blue, S(0.1))], sink.Frames);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void TrimThatKeepsNoFrameFailsAndLeavesNoFile()
    {
        var path = TempPath("empty.mp4");

        // No frame starts between 0.32 and 0.38, so nothing is kept.
        var result = VideoTrimmer.Trim(FourFrames(), new FakeSink(), path, TrimPlan.Create(S(0.32), S(0.38), S(0.4)), 8, 8, 10);

        Assert.False(result.Success);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ApplyEditJoinsTheKeptSegmentsIntoTheDestination()
    {
        var sink = new FakeSink();
        var path = TempPath("edited.mp4");
        // Cutting [0.1, 0.2) drops green, and the frames after it move back by 0.1 s.
        var plan = VideoEditPlan.Whole(S(0.4)).Cut(S(0.1), S(0.2));

        var result = VideoTrimmer.ApplyEdit(FourFrames(), sink, path, plan, 8, 8, 10);

        Assert.True(result.Success);
        Assert.Equal(path, result.OutputPath);
        Assert.Equal([(Red, S(0)), (Blue, S(0.1)), (Red, S(0.2))], sink.Frames);
        Assert.Equal([path], Directory.GetFiles(Path.GetDirectoryName(path)!)); // the temp file was moved over
    }

    [Fact]
    public void GifExportResamplesFramesToTheTargetRate()
    {
        var path = TempPath("clip.gif");

        // Ten frames over 1 s at 5 fps give 5 frames of 200 ms each, shrunk to 4x4.
        var result = VideoGifExporter.Export(FakeSource.Ticks(10, 0.1, Blue), path, 8, 8, 5, trim: null,
            outputWidth: 4, outputHeight: 4);

        Assert.True(result.Success);
        using var codec = SKCodec.Create(path);
        Assert.Equal(5, codec.FrameCount);
        Assert.Equal(new SKSizeI(4, 4), codec.Info.Size);
        Assert.All(codec.FrameInfo, f => Assert.Equal(200, f.Duration)); // milliseconds
    }

    [Fact]
    public void GifFramesAreShownUntilTheNextFrameIsDue()
    {
        var path = TempPath("uneven.gif");

        Assert.True(VideoGifExporter.Export(new FakeSource((Red, 0), (Green, 0.5), (Blue, 0.6)), path, 8, 8, 10, trim: null).Success);

        using var codec = SKCodec.Create(path);
        // Red lasts 500 ms until green at 0.5, and green 100 ms until blue. The last frame gets
        // one period at 10 fps.
        Assert.Equal([500, 100, 100], codec.FrameInfo.Select(f => f.Duration)); // milliseconds
    }

    [Fact]
    public async Task PlaybackCarriesOnPastAReadWithoutAPictureAndEndsAfterTheLastFrame()
    {
        var shown = new List<SKColor>();
        var ended = new TaskCompletionSource<int>();
        using var engine = new FrameSourcePlaybackEngine(_ => new FakeSource((Red, 0), (SKColor.Empty, 0.05), (Blue, 0.1)), S(0.2));
        engine.FrameReady += frame => { lock (shown) shown.Add(frame.GetPixel(4, 4)); frame.Dispose(); };
        engine.Ended += () => { lock (shown) ended.TrySetResult(shown.Count); };

        engine.Play();

        // Only two pictures are shown. The read without one is passed over, not treated as the
        // end.
        Assert.Equal(2, await ended.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal([Red, Blue], shown);
    }

    [Fact]
    public void BurnInPaintsAnnotationsOnlyWhileTheyAreActive()
    {
        var sink = new FakeSink();
        var box = new ShapeObject
        {
            Kind = ShapeKind.Rectangle,
            Rect = new SKRect(0, 0, 8, 8),
            Style = AnnotationStyle.Default with { Fill = Red, Stroke = Red },
        };
        // Active from 0 to 0.15, it covers the frames at 0 and 0.1 but not the one at 0.2.
        var plan = BurnInPlan.Create([new VideoAnnotation { Object = box, Start = S(0), End = S(0.15) }], S(0.4));
        var black = new FakeSource((SKColors.Black, 0), (SKColors.Black, 0.1), (SKColors.Black, 0.2));

        var result = VideoBurnIn.Burn(black, sink, TempPath("burn.mp4"), plan, 8, 8, 10);

        Assert.True(result.Success);
        Assert.Equal([Red, Red, SKColors.Black], sink.Frames.Select(f => f.Centre));
    }
}
