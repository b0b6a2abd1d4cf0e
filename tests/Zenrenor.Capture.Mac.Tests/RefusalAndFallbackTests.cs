using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using static Zenrenor.Capture.Mac.ScreenCaptureKitBackend;

namespace Zenrenor.Capture.Mac.Tests;

public class RefusalAndFallbackTests
{
    private static readonly CaptureOptions Options = new();

    /// <summary>
    /// Builds a grab that failed with the given code and domain, did not time out and carries no
    /// image. The default domain is the one every Classify call here is told to trust.
    /// </summary>
    private static ScreenCaptureKitGrab Error(long code, string domain = FailingCore.Domain) => new(0, domain, code, false, null);

    [Theory]
    [InlineData(ScreenRecordingPermissionStatus.Denied)]
    [InlineData(ScreenRecordingPermissionStatus.NotDetermined)]
    public void Without_the_grant_the_capture_is_refused_and_the_grant_asked_for(ScreenRecordingPermissionStatus status)
    {
        var permission = new FakePermission(status);

        var refusal = ScreenRecordingRefusal.For(permission);

        Assert.Equal(CaptureFailure.PermissionDenied, refusal!.Failure);
        // The grant is asked for exactly once, both when it was denied and when it was never
        // decided.
        Assert.Equal(1, permission.Requests);
    }

    [Fact]
    public void With_the_grant_the_capture_goes_ahead()
    {
        Assert.Null(ScreenRecordingRefusal.For(new FakePermission(ScreenRecordingPermissionStatus.Granted)));
    }

    [Fact]
    public void A_refused_grant_is_reported_before_anything_is_grabbed()
    {
        // This core would fail if it were reached. Grabs staying at zero shows the permission
        // check runs before any grab.
        var core = new FailingCore(Error(-3802));
        var backend = new ScreenCaptureKitBackend(Displays.Of(Displays.Display("1", 0, 0, 100, 100)),
            new FakePermission(ScreenRecordingPermissionStatus.Denied), core);

        using var result = backend.CaptureRegion(default, Options);

        Assert.Equal(CaptureFailure.PermissionDenied, result.Failure);
        Assert.Equal(0, core.Grabs);
    }

    [Fact]
    public void A_region_across_two_displays_is_left_to_another_backend()
    {
        var topology = Displays.Of(Displays.Display("1", 0, 0, 100, 100), Displays.Display("2", 100, 0, 100, 100));
        var backend = new ScreenCaptureKitBackend(topology, new FakePermission(ScreenRecordingPermissionStatus.Granted),
            new FailingCore(Error(0)));

        // It spans x 90 to 110, across the boundary at 100 between the two displays.
        using var result = backend.CaptureRegion(new PhysicalRect(90, 0, 20, 20), Options);

        Assert.Equal(CaptureFailure.Unsupported, result.Failure);
    }

    [Fact]
    public void A_timeout_falls_back_whatever_the_code()
        => Assert.Equal(Outcome.Fallback, Classify(new ScreenCaptureKitGrab(0, null, -1, true, null), FailingCore.Domain));

    [Fact]
    public void A_fallback_code_falls_back()
        => Assert.Equal(Outcome.Fallback, Classify(Error(-3805), FailingCore.Domain));

    [Fact]
    public void A_denied_code_is_a_refusal()
        => Assert.Equal(Outcome.Denied, Classify(Error(-3801), FailingCore.Domain));

    [Fact]
    public void A_code_from_another_domain_fails_closed()
        => Assert.Equal(Outcome.FailClosed, Classify(Error(-3805, "NSOSStatusErrorDomain"), FailingCore.Domain));

    [Fact]
    public void The_stills_backend_passes_a_refusal_through_without_falling_back()
    {
        var topology = Displays.Of(Displays.Display("1", 0, 0, 100, 100));
        var log = new List<string>();
        var stills = new MacStillsBackend(
            new ScreenCaptureKitBackend(topology, new FakePermission(ScreenRecordingPermissionStatus.Granted), new FailingCore(Error(-3801))),
            new CoreGraphicsCaptureBackend(topology), log.Add);

        using var result = stills.CaptureRegion(new PhysicalRect(0, 0, 10, 10), Options);

        Assert.Equal(CaptureFailure.PermissionDenied, result.Failure);
        // The empty log shows CoreGraphics was never turned to.
        Assert.Empty(log);
    }

    [Fact]
    public void The_stills_backend_hands_an_unsupported_capture_to_CoreGraphics()
    {
        var topology = Displays.Of(Displays.Display("1", 0, 0, 100, 100));
        var log = new List<string>();
        var stills = new MacStillsBackend(
            new ScreenCaptureKitBackend(topology, new FakePermission(ScreenRecordingPermissionStatus.Granted), new FailingCore(Error(-3805))),
            new CoreGraphicsCaptureBackend(topology), log.Add);

        // Off macOS, CoreGraphics itself cannot load; what matters is that it was turned to.
        Record.Exception(() => stills.CaptureRegion(new PhysicalRect(0, 0, 10, 10), Options)?.Dispose());

        Assert.Contains("CoreGraphics takes it", Assert.Single(log));
    }
}
