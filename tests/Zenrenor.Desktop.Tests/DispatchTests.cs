namespace Zenrenor.Desktop.Tests;

public class DispatchTests
{
    [Fact]
    public void ValueOfTakesTheArgumentAfterTheFlagIgnoringCase()
    {
        // The flag matches regardless of case and may come after other flags.
        Assert.Equal("a.png", ProgramCall.Invoke("ValueOf", new[] { "--tray", "--CAPTURE-BAR", "a.png" }, "--capture-bar"));
        // A flag with nothing after it yields null.
        Assert.Null(ProgramCall.Invoke("ValueOf", new[] { "a.png", "--capture-bar" }, "--capture-bar"));
        Assert.Null(ProgramCall.Invoke("ValueOf", new[] { "--tray" }, "--capture-bar"));
    }

    [Fact]
    public void TheRecordingWorkerIsServedBeforeAnyOtherModeAndRefusesAForeignPipe()
    {
        // Exit code 2 is a refusal. The recording-worker flag wins even after --tray, and a pipe
        // name without the expected prefix is refused.
        Assert.Equal(2, ProgramCall.Run("--tray", "--Recording-Worker", "SomeoneElses-recording-1"));
        // The expected prefix alone is not enough: this 80-character suffix is still refused.
        Assert.Equal(2, ProgramCall.Run("--recording-worker", "ScreenSnip-recording-" + new string('a', 80)));
    }

    [Fact]
    public void TheVideoWorkerRefusesRelativePathsAMissingRequestAndAnUnknownOperation()
    {
        var request = Path.GetTempFileName();
        File.WriteAllText(request, "{}");
        var result = request + ".result";
        try
        {
            Assert.Equal(2, ProgramCall.Run("--video-worker", "trim", Path.GetRelativePath(Environment.CurrentDirectory, request), result));
            Assert.Equal(2, ProgramCall.Run("--video-worker", "trim", request + ".gone", result));
            Assert.Equal(2, ProgramCall.Run("--video-worker", "spin", request, result));
            // No refused call leaves a result file behind.
            Assert.False(File.Exists(result));
        }
        finally
        {
            File.Delete(request);
        }
    }
}
