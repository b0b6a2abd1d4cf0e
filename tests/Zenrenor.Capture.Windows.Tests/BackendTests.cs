using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Backends;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using static Zenrenor.Capture.Windows.Tests.StubBackend;
using static Zenrenor.Capture.Windows.WindowsCapturePlatform.SessionLockState;

namespace Zenrenor.Capture.Windows.Tests;

public class BackendSelectionTests
{
    [Fact]
    public void TheHighestPriorityBackendThatProbesAvailableWinsAndEveryVerdictIsKept()
    {
        // A probe that throws counts as unavailable and does not end the selection.
        var wgc = new StubBackend("wgc", 100) { Probe = () => throw new COMException("no WinRT") };
        var dxgi = new StubBackend("dxgi", 50) { Probe = () => false };
        var gdi = new StubBackend("gdi", 0);
        var spare = new StubBackend("spare", -1);
        // The input is shuffled, so Probed must follow input order, not priority.
        StubBackend[] all = [spare, wgc, gdi, dxgi];

        var choice = BackendSelection.Choose(all.Select(b => b));

        // gdi at 0 beats spare at -1 once wgc and dxgi probe unavailable.
        Assert.Same(gdi, choice.Active);
        Assert.Equal(all, choice.Probed.Select(p => p.Backend));
        Assert.Equal([true, false, true, false], choice.Probed.Select(p => p.IsAvailable));
        // Every backend is probed exactly once, including those below the eventual winner.
        Assert.All(all, b => Assert.Equal(1, b.Probes));
    }

    [Fact]
    public void EqualPrioritiesGoToTheEarlierCandidateAndNoneAvailableChoosesNothing()
    {
        var first = new StubBackend("first", 10);
        var second = new StubBackend("second", 10);
        Assert.Same(first, BackendSelection.Choose([first, second]).Active);

        // With nothing available, Active is null rather than an exception.
        Assert.Null(BackendSelection.Choose([new StubBackend("off", 10) { Probe = () => false }]).Active);
    }
}

public class CaptureBackendChainTests
{
    private static readonly PhysicalRect Region = new(0, 0, 4, 4);
    private static readonly CaptureOptions Options = CaptureOptions.Default;

    [Fact]
    public void ABackendFailureDemotesForTheSessionAndFallsThroughToTheNext()
    {
        var wgc = new StubBackend("wgc", 100) { Answer = () => Fail(CaptureFailure.BackendFailure) };
        var gdi = new StubBackend("gdi", 0);
        // It is listed low first, yet wgc is tried first, so the chain orders by priority.
        using var chain = new CaptureBackendChain([gdi, wgc]);

        using (var first = chain.CaptureRegion(Region, Options)) Assert.True(first.Success);
        using (chain.CaptureDisplay("m", Options)) { }

        // wgc is asked only once. After demotion, the display capture goes straight to gdi.
        Assert.Equal(1, wgc.Calls);
        Assert.Equal(2, gdi.Calls);
        Assert.Equal(1, wgc.Discards);
        Assert.Equal("gdi", chain.Name);
        // The warning names the demoted backend, its replacement, when it happened and the
        // failure.
        Assert.Equal("wgc, demoted to gdi on first capture: BackendFailure", chain.FallbackWarning);
    }

    [Fact]
    public void UnsupportedMovesOnWithoutDemotingAndTheAnsweringBackendBecomesActive()
    {
        var wgc = new StubBackend("wgc", 100) { Answer = () => Fail(CaptureFailure.Unsupported) };
        var gdi = new StubBackend("gdi", 0);
        using var chain = new CaptureBackendChain([wgc, gdi]);

        using (var first = chain.CaptureRegion(Region, Options)) Assert.True(first.Success);
        Assert.Equal("gdi", chain.Name);
        using (chain.CaptureRegion(Region, Options)) { }

        // Unsupported does not demote, so the second capture tries wgc again before gdi answers.
        Assert.Equal(2, wgc.Calls);
        Assert.Null(chain.FallbackWarning);
    }

    [Fact]
    public void ATransientBackendFailureMovesOnWithoutDemoting()
    {
        // The same failure code marked transient moves on without demoting.
        var dxgi = new StubBackend("dxgi", 50) { Answer = () => Fail(CaptureFailure.BackendFailure), LastFailureWasTransient = true };
        using var chain = new CaptureBackendChain([dxgi, new StubBackend("gdi", 0)]);

        using (var first = chain.CaptureRegion(Region, Options)) Assert.True(first.Success);
        using (chain.CaptureRegion(Region, Options)) { }

        Assert.Equal(2, dxgi.Calls);
        Assert.Empty(chain.Demotions);
    }

    [Fact]
    public void AFailureThatIsNotTheBackendsFaultEndsTheRequestAsItIs()
    {
        var wgc = new StubBackend("wgc", 100) { Answer = () => Fail(CaptureFailure.TargetGone) };
        var gdi = new StubBackend("gdi", 0);
        using var chain = new CaptureBackendChain([wgc, gdi]);

        using var result = chain.CaptureRegion(Region, Options);

        Assert.Equal(CaptureFailure.TargetGone, result.Failure);
        // TargetGone is returned unchanged, and gdi is never asked.
        Assert.Equal(0, gdi.Calls);
        Assert.Empty(chain.Demotions);
    }

    [Fact]
    public void ABackendThatThrowsIsDemotedAndTheNextOneAnswers()
    {
        var wgc = new StubBackend("wgc", 100) { Answer = () => throw new InvalidOperationException("device lost") };
        using var chain = new CaptureBackendChain([wgc, new StubBackend("gdi", 0)]);

        using var result = chain.CaptureRegion(Region, Options);

        Assert.True(result.Success);
        // The demotion reason is the exception's type name and message.
        Assert.Equal("InvalidOperationException: device lost", Assert.Single(chain.Demotions).Reason);
    }

    [Fact]
    public void TheLowestPriorityBackendIsNeverDemotedAndItsFailureIsReported()
    {
        var wgc = new StubBackend("wgc", 100) { Answer = () => Fail(CaptureFailure.BackendFailure) };
        var gdi = new StubBackend("gdi", 0) { Answer = () => CaptureResult.Fail(CaptureFailure.BackendFailure, "BitBlt failed") };
        using var chain = new CaptureBackendChain([wgc, gdi]);

        using (var first = chain.CaptureRegion(Region, Options)) Assert.Equal("BitBlt failed", first.Message);
        using (chain.CaptureRegion(Region, Options)) { }

        // gdi, last in line, keeps being asked after failing. Only wgc is demoted.
        Assert.Equal(2, gdi.Calls);
        Assert.Equal("wgc", Assert.Single(chain.Demotions).Backend);
    }

    [Fact]
    public void AWindowCaptureSkipsBackendsThatCannotCaptureWindows()
    {
        var dxgi = new StubBackend("dxgi", 50) { CanCaptureWindows = false };
        var targets = new List<nint>();
        // beforeCapture still receives the window handle when no backend can take the capture.
        using var chain = new CaptureBackendChain([dxgi], beforeCapture: targets.Add);

        using var result = chain.CaptureWindow(42, Options);

        Assert.Equal(0, dxgi.Calls);
        // With no backend able to capture windows, the result is BackendFailure and nothing is
        // demoted.
        Assert.Equal(CaptureFailure.BackendFailure, result.Failure);
        Assert.Equal([(nint)42], targets);
        Assert.Empty(chain.Demotions);
    }
}

public class SessionLockTests
{
    [Fact]
    public void EitherALockedReportOrAnInputDesktopThatWillNotOpenMeansLocked()
    {
        // Either signal alone is enough to count as locked.
        Assert.True(WindowsCapturePlatform.IsLocked(Locked, inputDesktopOpens: true));
        Assert.True(WindowsCapturePlatform.IsLocked(Unlocked, inputDesktopOpens: false));
        // Unknown does not count as locked while the input desktop opens.
        Assert.False(WindowsCapturePlatform.IsLocked(Unknown, inputDesktopOpens: true));
        Assert.False(WindowsCapturePlatform.IsLocked(Unlocked, inputDesktopOpens: true));
    }

    [Fact]
    public void SessionFlagsMapToLockStatesAndAnUnknownFlagAssertsNeither()
    {
        Assert.Equal(Locked, WindowsCapturePlatform.FromSessionFlags(0));
        Assert.Equal(Unlocked, WindowsCapturePlatform.FromSessionFlags(1));
        // Any flag other than 0 or 1 maps to Unknown.
        Assert.Equal(Unknown, WindowsCapturePlatform.FromSessionFlags(7));
    }

    [Fact]
    public void ADisconnectedSessionIsLockedWhateverItsFlagsSay()
    {
        // A disconnected session is Locked even with the flag that otherwise means Unlocked.
        Assert.Equal(Locked, WindowsCapturePlatform.FromSessionInfo(WindowsCapturePlatform.WtsDisconnected, 1));
        Assert.Equal(Unlocked, WindowsCapturePlatform.FromSessionInfo(0, 1));
    }

    [Fact]
    public void AnUnclassifiedFailureUnderALockedSessionNamesTheLock()
    {
        using var locked = BackendFailures.Unclassified("acquire failed", locked: true);
        using var unlocked = BackendFailures.Unclassified("acquire failed", locked: false);

        // When the session is locked, an unclassified failure becomes transient and carries the
        // lock message instead of its own.
        Assert.Equal(CaptureFailure.TransientlyUnavailable, locked.Failure);
        Assert.Equal(BackendFailures.ScreenLockedMessage, locked.Message);
        Assert.Equal(CaptureFailure.BackendFailure, unlocked.Failure);
        Assert.Equal("acquire failed", unlocked.Message);
    }
}
