using SkiaSharp;
using Zenrenor.Core.Buffering;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Tests;

public class FrameLoopTests
{
    /// <summary>
    /// Each call gets a fresh temp path so sessions never share an output file. The 8x8 size
    /// matches FakeBackend's frames.
    /// </summary>
    private static VideoSinkFormat Format() => new()
    {
        OutputPath = Path.Combine(Path.GetTempPath(), $"loop-{Guid.NewGuid():N}.mp4"),
        Width = 8, Height = 8, FramesPerSecond = 30,
    };

    [Fact]
    public void RecordingLoopDeliversBackendFramesIntoTheSession()
    {
        var sink = new FakeSink();
        using var session = new RecordingSession(sink, 30);
        session.Start(Format());
        using var loop = new RecordingFrameLoop(new FakeBackend(), session, RecordingTarget.ForDisplay("m"),
            new RecordingFrameLoopOptions { FramesPerSecond = 30 }, null);

        loop.Start();
        // The 5000 ms limit makes a stalled loop fail the test rather than hang it.
        Assert.True(SpinWait.SpinUntil(() => sink.Frames.Count >= 5, 5000));
        loop.Stop();
        var result = session.Stop();

        Assert.True(result.Success);
        // Every frame the sink received must be counted as written.
        Assert.Equal(sink.Frames.Count, result.FramesWritten);
        Assert.All(sink.Frames, f => Assert.Equal(SKColors.Blue, f.Centre));
        // Timestamps must reach the sink in non-decreasing order.
        Assert.Equal(sink.Frames.Select(f => f.At).Order(), sink.Frames.Select(f => f.At));
    }

    [Fact]
    public void RecordingLoopStopsItselfOnItsStopRules()
    {
        // Runs a loop until it stops itself and returns the reason it gave. The 10-second wait
        // turns a loop that never stops into a failure. Every case caps consecutive failures at 3.
        string StopReason(FakeBackend backend, FakeSink sink, RecordingTarget target, IWindowLifetime? lifetime, int fps = 60)
        {
            using var session = new RecordingSession(sink, 30);
            session.Start(Format());
            using var loop = new RecordingFrameLoop(backend, session, target,
                new RecordingFrameLoopOptions { FramesPerSecond = fps, MaximumConsecutiveFailures = 3 }, lifetime);
            var stopped = new TaskCompletionSource<string>();
            loop.Stopped += (_, reason) => stopped.TrySetResult(reason);
            loop.Start();
            Assert.True(stopped.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(loop.IsRunning);
            return stopped.Task.Result;
        }

        var failing = new FakeBackend { Grab = () => CaptureResult.Fail(CaptureFailure.Unknown, "no") };
        var gone = new FakeBackend { Grab = () => CaptureResult.Fail(CaptureFailure.SourceUnavailable, "gone") };

        Assert.Contains("window being recorded was closed",
            StopReason(new FakeBackend(), new FakeSink(), RecordingTarget.ForWindow(1), new FakeLifetime(false, false)));
        Assert.Contains("window being recorded was closed",
            StopReason(gone, new FakeSink(), RecordingTarget.ForWindow(1), new FakeLifetime(true, false)));
        Assert.Contains("3 screen grabs in a row failed",
            StopReason(failing, new FakeSink(), RecordingTarget.ForDisplay("m"), null));
        Assert.Contains("video file could not be written",
            StopReason(new FakeBackend(), new FakeSink { FailWrites = true }, RecordingTarget.ForDisplay("m"), null));
        // At 1 fps two seconds of lost display is two grabs, which comes before the failure cap of 3.
        Assert.Contains("display being recorded was disconnected",
            StopReason(gone, new FakeSink(), RecordingTarget.ForDisplay("m"), null, fps: 1));
    }

    [Fact]
    public void MinimisedWindowPausesTheSessionInsteadOfRecording()
    {
        var sink = new FakeSink();
        using var session = new RecordingSession(sink, 30);
        session.Start(Format());
        using var loop = new RecordingFrameLoop(new FakeBackend(), session, RecordingTarget.ForWindow(1),
            new RecordingFrameLoopOptions { FramesPerSecond = 30 }, new FakeLifetime(true, true));

        loop.Start();
        Assert.True(SpinWait.SpinUntil(() => session.State == RecordingState.Paused, 5000));
        // Gives a loop that failed to pause time to write a frame, which the empty check would
        // then catch.
        Thread.Sleep(100);
        loop.Stop();

        Assert.Empty(sink.Frames);
    }

    [Fact]
    public async Task RollingBufferLoopFillsTheBufferAndStopsAfterFailedGrabs()
    {
        var buffer = new RollingFrameBuffer();
        using (var loop = new ScreenFrameLoop(new FakeBackend(), new FakeTopology(), buffer,
                   new ScreenFrameLoopOptions { FramesPerSecond = 30, MonitorId = "m" }))
        {
            // Start accepts only the buffer's own disclosure text. Any other string throws.
            Assert.Throws<ArgumentException>(() => loop.Start("I agree."));
            loop.Start(buffer.Disclosure);
            Assert.True(SpinWait.SpinUntil(() => loop.FramesCaptured >= 3, 5000));
            var frames = loop.Recover();
            loop.Stop();

            Assert.NotEmpty(frames);
            using var first = frames[0].Decode();
            // FakeBackend's 8-pixel-wide frames come back 4 wide.
            Assert.Equal(4, first!.Width); // kept at the buffer's half scale
        }

        var failing = new FakeBackend { Grab = () => CaptureResult.Fail(CaptureFailure.Unknown, "locked") };
        using var stopping = new ScreenFrameLoop(failing, new FakeTopology(), buffer,
            new ScreenFrameLoopOptions { FramesPerSecond = 60, MonitorId = "m", MaximumConsecutiveFailures = 3 });
        var stopped = new TaskCompletionSource<string>();
        stopping.Stopped += (_, reason) => stopped.TrySetResult(reason);
        stopping.Start(buffer.Disclosure);

        Assert.Contains("3 screen grabs in a row failed", await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // A stop after failed grabs also switches the buffer off.
        Assert.False(buffer.IsEnabled);
    }
}
