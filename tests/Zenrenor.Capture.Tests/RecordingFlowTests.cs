using SkiaSharp;
using Zenrenor.Capture.Recording;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Styles;

namespace Zenrenor.Capture.Tests;

/// <summary>A take recorded from a backend through the session, then trimmed, burned in and exported as a GIF.</summary>
public class RecordingFlowTests
{
    [Fact]
    public void RecordedTakeIsTrimmedBurnedInAndExportedAsGif()
    {
        var folder = Directory.CreateTempSubdirectory("flow-").FullName;
        SKColor[] colours = [SKColors.Red, SKColors.Lime, SKColors.Blue];
        int grabs = 0;
        // grabs / 6 picks the colour. Grabs 1–5 are red, 6–11 lime, and 12 onward blue, with
        // Math.Min holding the index at 2.
        var backend = new FakeBackend { Grab = () => FakeBackend.Frame(colours[Math.Min(Interlocked.Increment(ref grabs) / 6, 2)]) };
        var take = new MemoryVideo();
        using (var session = new RecordingSession(take, 30))
        {
            session.Start(new VideoSinkFormat { OutputPath = Path.Combine(folder, "take.mp4"), Width = 8, Height = 8, FramesPerSecond = 30 });
            using var loop = new RecordingFrameLoop(backend, session, RecordingTarget.ForDisplay("m"),
                new RecordingFrameLoopOptions { FramesPerSecond = 30 }, null);
            loop.Start();
            // Three blue frames mean red and lime have already been written.
            Assert.True(SpinWait.SpinUntil(() => take.Frames.Count(f => f.Centre == SKColors.Blue) >= 3, 5000));
            loop.Stop();
            Assert.True(session.Stop().Success);
        }
        var frames = take.Frames;
        var greenFrom = frames.First(f => f.Centre == SKColors.Lime).At;
        var blueFrom = frames.First(f => f.Centre == SKColors.Blue).At;
        // The take ends one frame period (1/30 s) after the last frame starts, so that frame has
        // its full length.
        var duration = frames[^1].At + TimeSpan.FromSeconds(1.0 / 30);
        // Distinct keeps first-seen order, so this also proves the colours came in one unbroken
        // run each.
        Assert.Equal([SKColors.Red, SKColors.Lime, SKColors.Blue], frames.Select(f => f.Centre).Distinct());

        // Cutting the green stretch leaves the red and blue frames, in order, with time running on without a gap.
        var trimmed = new MemoryVideo();
        Assert.True(VideoTrimmer.ApplyEdit(take.Source(), trimmed, Path.Combine(folder, "trimmed.mp4"),
            VideoEditPlan.Whole(duration).Cut(greenFrom, blueFrom), 8, 8, 30).Success);
        Assert.Equal(frames.Where(f => f.Centre != SKColors.Lime).Select(f => f.Centre), trimmed.Frames.Select(f => f.Centre));
        // Frames after the cut are moved earlier by the cut's length.
        Assert.True(trimmed.Frames[^1].At < duration - (blueFrom - greenFrom));

        // A yellow box drawn over the green stretch covers exactly those frames.
        var box = new ShapeObject
        {
            Kind = ShapeKind.Rectangle,
            Rect = new SKRect(0, 0, 8, 8),
            Style = AnnotationStyle.Default with { Fill = SKColors.Yellow, Stroke = SKColors.Yellow },
        };
        var burned = new MemoryVideo();
        Assert.True(VideoBurnIn.Burn(take.Source(), burned, Path.Combine(folder, "annotated.mp4"),
            BurnInPlan.Create([new VideoAnnotation { Object = box, Start = greenFrom, End = blueFrom }], duration), 8, 8, 30).Success);
        Assert.Equal(frames.Select(f => f.Centre == SKColors.Lime ? SKColors.Yellow : f.Centre), burned.Frames.Select(f => f.Centre));

        // The green stretch alone as a GIF at 10 frames a second: only green frames, lasting as long as the stretch.
        var gif = Path.Combine(folder, "green.gif");
        Assert.True(VideoGifExporter.Export(take.Source(), gif, 8, 8, 10, VideoEditPlan.Whole(duration).Trim(greenFrom, blueFrom)).Success);
        using var codec = SKCodec.Create(gif);
        // Resampling the 30 fps stretch to 10 fps can only keep as many frames as there are lime
        // frames, or fewer.
        Assert.InRange(codec.FrameCount, 1, frames.Count(f => f.Centre == SKColors.Lime));
        // The 100 ms tolerance is one GIF frame period at 10 fps.
        Assert.InRange(codec.FrameInfo.Sum(f => f.Duration), (blueFrom - greenFrom).TotalMilliseconds - 100, (blueFrom - greenFrom).TotalMilliseconds + 100);
        using var picture = new SKBitmap(codec.Info);
        for (int i = 0; i < codec.FrameCount; i++)
        {
            Assert.Equal(SKCodecResult.Success, codec.GetPixels(codec.Info, picture.GetPixels(), new SKCodecOptions(i)));
            var centre = picture.GetPixel(4, 4);
            // Loose thresholds leave room for GIF palette quantisation.
            Assert.True(centre.Green > 200 && centre.Red < 60 && centre.Blue < 60, $"GIF frame {i} is {centre}.");
        }
    }

    /// <summary>Keeps whole frames in memory and plays them back: a video file without an encoder.</summary>
    private sealed class MemoryVideo : IVideoSink
    {
        private readonly List<(SKBitmap Frame, TimeSpan At)> _frames = new();
        private VideoSinkFormat? _format;

        public IReadOnlyList<(SKColor Centre, TimeSpan At)> Frames
        {
            // Pixel (4, 4) is the centre of the 8x8 frames. The lock guards against the loop
            // adding frames while the test reads.
            get { lock (_frames) return _frames.Select(f => (f.Frame.GetPixel(4, 4), f.At)).ToList(); }
        }

        public void Start(VideoSinkFormat format) => _format = format;

        public void WriteFrame(SKBitmap frame, TimeSpan timestamp)
        {
            // Stored as a copy so the kept frame does not depend on the caller's bitmap once
            // WriteFrame returns.
            lock (_frames) _frames.Add((frame.Copy(), timestamp));
        }

        public VideoSinkResult Finish()
        {
            File.WriteAllText(_format!.OutputPath, _frames.Count.ToString());
            return VideoSinkResult.Ok(_frames.Count);
        }

        /// <summary>
        /// Each replay gets its own snapshot and read position, so the one take can feed trim,
        /// burn-in and GIF export in turn.
        /// </summary>
        public IVideoFrameSource Source() => new Replay(_frames.ToList());

        public void Dispose() { }

        private sealed class Replay(List<(SKBitmap Frame, TimeSpan At)> frames) : IVideoFrameSource
        {
            private int _next;

            public SKSizeI FrameSize => new(8, 8);

            public bool TryReadNextFrame(out SKBitmap frame, out TimeSpan timestamp)
            {
                (frame, timestamp) = _next < frames.Count ? (frames[_next].Frame.Copy(), frames[_next].At) : (null!, default);
                // The old index is compared, so the last frame returns true and every read after
                // it returns false.
                return _next++ < frames.Count;
            }

            public void Dispose() { }
        }
    }
}
