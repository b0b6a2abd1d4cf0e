using System.IO.Pipes;
using System.Text.Json;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Recording;

namespace Zenrenor.Desktop.Tests;

public class WorkerProtocolTests
{
    /// <summary>
    /// An absolute .mp4 path that is unique per run, so the existing-file rule does not refuse the
    /// valid request.
    /// </summary>
    private static readonly string Output = Path.Combine(Path.GetTempPath(), $"worker-{Guid.NewGuid():N}.mp4");

    private static readonly RecordingWorkerRequest Valid = new() { Kind = RecordingSourceKind.Monitor, Monitor = @"\\.\DISPLAY1", Output = Output };

    /// <summary>Plays the foreground: sends one line (or none) and returns the worker's exit code.</summary>
    private static int Serve(string? line)
    {
        // Uses the expected prefix so the worker does not refuse the pipe on its name alone.
        var name = "ScreenSnip-recording-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The worker connects as a client, so it runs on another thread while this one waits as
        // the server.
        var worker = Task.Run(() => (int)ProgramCall.Invoke("RunRecordingWorker", name)!);
        server.WaitForConnection();
        // Disposing the writer flushes the line while leaveOpen keeps the pipe open.
        using (var writer = new StreamWriter(server, leaveOpen: true))
        {
            if (line is not null) writer.WriteLine(line);
        }
        // With no line sent, disconnecting gives the worker an end of stream.
        if (line is null) server.Disconnect();
        // The ten-second bound turns a hanging worker into a test failure instead of a stuck run.
        Assert.True(worker.Wait(TimeSpan.FromSeconds(10)), "The worker accepted the request.");
        return worker.Result;
    }

    [Fact]
    public void TheWorkerRefusesEveryRequestItCannotRecordSafely()
    {
        var existing = Path.ChangeExtension(Path.GetTempFileName(), ".mp4");
        File.WriteAllText(existing, "kept");
        // Each request breaks one rule. The cases are 0 and 1441 minutes, a relative path, a
        // non-mp4 extension, an existing file, zero and 40000 widths, window 0, a blank monitor,
        // and an undefined kind.
        RecordingWorkerRequest[] refused =
        [
            Valid with { MaxMinutes = 0 },
            Valid with { MaxMinutes = 1441 },
            Valid with { Output = "relative.mp4" },
            Valid with { Output = Path.ChangeExtension(Output, ".avi") },
            Valid with { Output = existing },
            Valid with { Kind = RecordingSourceKind.Region, Region = new PhysicalRect(0, 0, 0, 10) },
            Valid with { Kind = RecordingSourceKind.Region, Region = new PhysicalRect(0, 0, 40000, 10) },
            Valid with { Kind = RecordingSourceKind.Window, Window = 0 },
            Valid with { Monitor = " " },
            Valid with { Kind = (RecordingSourceKind)99 },
        ];
        try
        {
            foreach (var request in refused)
            {
                Assert.Equal(2, Serve(JsonSerializer.Serialize(request)));
            }
            // The refused request left the existing file unchanged.
            Assert.Equal("kept", File.ReadAllText(existing));
        }
        finally
        {
            File.Delete(existing);
        }
    }

    [Fact]
    public void AnOversizedOrMissingRequestLineIsRefusedBeforeParsing()
    {
        // 65,537 characters, one more than 65,536, is refused before any parsing.
        Assert.Equal(2, Serve(new string('{', 65_537)));
        Assert.Equal(2, Serve(null));
    }

    [Fact]
    public void AnEditPlanCrossesToTheVideoWorkerUnchanged()
    {
        var json = new JsonSerializerOptions { Converters = { new CaptureActions.EditPlanConverter() } };
        var plan = VideoEditPlan.Whole(TimeSpan.FromSeconds(60))
            .Trim(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(50))
            .Cut(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20))
            .Cut(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(35));

        var back = JsonSerializer.Deserialize<VideoEditPlan>(JsonSerializer.Serialize(plan, json), json)!;

        Assert.Equal(plan.SourceDuration, back.SourceDuration);
        Assert.Equal(plan.Kept, back.Kept);
    }

    [Fact]
    public void AnEditPlanWithoutWholeKeptRangesIsRefused()
    {
        var json = new JsonSerializerOptions { Converters = { new CaptureActions.EditPlanConverter() } };
        // Refused in turn: an empty kept list, a range with one bound, and a zero-length range
        // such as [50,50].
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<VideoEditPlan>("""{"SourceTicks":100,"Kept":[]}""", json));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<VideoEditPlan>("""{"SourceTicks":100,"Kept":[[0]]}""", json));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<VideoEditPlan>("""{"SourceTicks":100,"Kept":[[50,50]]}""", json));
    }
}
