using Zenrenor.Capture.Windows.Native;
using Zenrenor.Capture.Windows.Scrolling;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture.Windows.Tests;

public class MeasuredScrollSessionTests
{
    /// <summary>
    /// The page moves by Moves whatever distance was asked for, so a test can make the real travel
    /// differ from the request.
    /// </summary>
    private sealed class PageSession(Page page, int moves) : MeasuredScrollSession(0, 0, 0, page.Grab, _ => { }, null)
    {
        public List<int> Driven { get; } = [];
        public List<(int Requested, int Measured)> Calibrations { get; } = [];
        public int Moves { get; set; } = moves;

        protected override void DriveVertical(int requestedPixels)
        {
            Driven.Add(requestedPixels);
            // Forward moves use Moves, while backward moves (restoring) use the requested amount.
            // Both are clamped to 0..MaxOffset.
            page.Offset = Math.Clamp(page.Offset + (requestedPixels > 0 ? Moves : requestedPixels), 0, page.MaxOffset);
        }

        protected override void Calibrate(int requestedPixels, int measuredPixels) => Calibrations.Add((requestedPixels, measuredPixels));
    }

    [Fact]
    public void TravelIsMeasuredFromThePixelsAndOnlyATrustedMeasurementCalibrates()
    {
        var page = new Page();
        using var session = new PageSession(page, moves: 40);

        // 100 pixels are asked for and the page moves 40. The session reports the 40 it measured
        // from the frames and calibrates with (100, 40).
        Assert.Equal(40, session.ScrollVertical(100));
        Assert.Equal([(100, 40)], session.Calibrations);

        session.Moves = 300; // further than a view, so nothing overlaps to measure by
        // With no overlap between frames, nothing is measured, the distance is untrusted and no
        // calibration is added.
        Assert.Equal(0, session.ScrollVertical(100));
        Assert.False(session.LastScrollDistanceIsTrusted);
        Assert.Single(session.Calibrations);
    }

    [Fact]
    public void AScrollThatChangesNothingMarksTheEnd()
    {
        var page = new Page();
        using var session = new PageSession(page, moves: 40);
        Assert.False(session.IsAtVerticalEnd);

        session.ScrollVertical(100);
        Assert.False(session.IsAtVerticalEnd);

        // At the end the clamp keeps the view unchanged, so the scroll measures 0 and marks the
        // end.
        page.Offset = page.MaxOffset;
        Assert.Equal(0, session.ScrollVertical(100));
        Assert.True(session.IsAtVerticalEnd);
    }

    [Fact]
    public void RestoringDrivesBackTheMeasuredTravelOnce()
    {
        var page = new Page();
        using var session = new PageSession(page, moves: 30);
        session.ScrollVertical(100);
        session.ScrollVertical(100);

        session.RestoreOriginalPosition();
        session.RestoreOriginalPosition();

        // Two measured moves of 30 are undone by one drive of -60. The second restore drives
        // nothing.
        Assert.Equal([100, 100, -60], session.Driven);
        Assert.Equal(0, page.Offset);
    }
}

public class UiaScrollSessionTests
{
    /// <summary>
    /// Fake scroll pattern in percent. A vertical set is capped at Ceiling, as if content stopped
    /// there, and a negative value leaves that axis unchanged.
    /// </summary>
    private sealed class Pattern
    {
        public bool Vertical = true;
        public double Percent = 10, ViewSize = 25, Ceiling = 30;
        public List<(double H, double V)> Set { get; } = [];

        public IUIAutomationScrollPattern Fake() => ComFake.Create<IUIAutomationScrollPattern>((name, args) =>
        {
            switch (name)
            {
                case "GetCurrentVerticallyScrollable": args[0] = Vertical; break;
                case "GetCurrentHorizontallyScrollable": args[0] = false; break;
                case "GetCurrentVerticalScrollPercent": args[0] = Percent; break;
                case "GetCurrentVerticalViewSize": args[0] = ViewSize; break;
                case "SetScrollPercent":
                    Set.Add(((double)args[0]!, (double)args[1]!));
                    if ((double)args[1]! >= 0) Percent = Math.Min(Ceiling, (double)args[1]!);
                    break;
            }
            return 0;
        });
    }

    private static IUIAutomationElement Element(int height) => ComFake.Create<IUIAutomationElement>((name, args) =>
    {
        // The element is 300 wide, and its height is the viewport height.
        if (name == "GetCurrentBoundingRectangle") args[0] = new Win32.Rect { Left = 0, Top = 100, Right = 300, Bottom = 100 + height };
        return 0;
    });

    [Fact]
    public void PixelsBecomePercentOfTheScrollableLengthAndTheReachedPercentBecomesPixels()
    {
        // A 400-pixel viewport showing 25% of the content scrolls over 1200 pixels.
        var pattern = new Pattern();
        var session = UiaScrollSession.TryCreate(Element(400), pattern.Fake())!;

        var travelled = session.ScrollVertical(300);

        // 400 px showing 25% means 1600 px of content and 1200 px of travel. 300 px is 25%, so 10
        // + 25 = 35, with -1 leaving the horizontal axis.
        Assert.Equal((-1, 35), pattern.Set[0]);
        // The cap stops at 30, so the 20 points actually moved are 0.20 × 1200 = 240 px.
        Assert.Equal(240, travelled);
        // The position is reported as a fraction, not a percent.
        Assert.Equal(0.3, session.VerticalPosition);
    }

    [Fact]
    public void AnElementThatDoesNotScrollVerticallyGivesNoSession()
    {
        Assert.Null(UiaScrollSession.TryCreate(Element(400), new Pattern { Vertical = false }.Fake()));
    }

    [Fact]
    public void RestoringReturnsToTheStartingPercentAndLeavesTheOtherAxisAlone()
    {
        var pattern = new Pattern();
        var session = UiaScrollSession.TryCreate(Element(400), pattern.Fake())!;
        session.ScrollVertical(300);

        session.RestoreOriginalPosition();

        // Only the vertical axis is set back to its starting 10.
        Assert.Equal((-1, 10), pattern.Set[^1]);
    }
}

public class ScrollCaptureServiceTests
{
    private static readonly PhysicalRect Region = new(0, 0, 48, 120);

    private sealed class Driver(string name, Func<IScrollSession?> acquire) : IScrollDriver
    {
        public string Name => name;
        public IScrollSession? Acquire(int x, int y) => acquire();
    }

    /// <summary>
    /// Moves the page by exactly the pixels asked for, capped at its end. A restore jumps back to
    /// 0.
    /// </summary>
    private sealed class Session(Page page, bool sideways = true) : IScrollSession
    {
        public int Scrolls, Restores;
        public bool Disposed;
        public int ScrollVertical(int pixels) { Scrolls++; var from = page.Offset; page.Offset = Math.Min(page.MaxOffset, from + pixels); return page.Offset - from; }
        public int ScrollHorizontal(int pixels) { Scrolls++; return 0; }
        public bool CanScrollHorizontally => sideways;
        public bool IsAtVerticalEnd => page.Offset == page.MaxOffset;
        public bool IsAtHorizontalEnd => true;
        public bool HasDeterministicPosition => false;
        public double? VerticalPosition => null;
        public double? HorizontalPosition => null;
        public bool LastScrollDistanceIsTrusted => true;
        public void RestoreOriginalPosition() { Restores++; page.Offset = 0; }
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Each capture grabs whatever the page currently shows.
    /// </summary>
    private static StubBackend Screen(Page page) => new("screen", 0) { Answer = () => StubBackend.Ok(page.Grab()) };

    [Fact]
    public void TheFirstDriverWithAUsableSessionAnswersForTheCapture()
    {
        var page = new Page();
        var vertical = new Session(page, sideways: false);
        var usable = new Session(page);
        IScrollDriver[] drivers =
        [
            new Driver("broken", () => throw new InvalidOperationException()),
            new Driver("nothing", () => null),
            new Driver("vertical only", () => vertical),
            new Driver("usable", () => usable),
            new Driver("never asked", () => throw new Xunit.Sdk.XunitException("asked")),
        ];

        // A driver that throws or returns null is skipped. A session that cannot scroll sideways
        // is disposed without scrolling. The driver after the usable one fails the test if asked.
        var result = new ScrollCaptureService(Screen(page), drivers, _ => { }).CaptureHorizontal(Region, 10, 10);

        Assert.Equal("usable", result.DriverName);
        Assert.True(vertical.Disposed);
        Assert.Equal(0, vertical.Scrolls);
        Assert.True(usable.Disposed);
    }

    [Fact]
    public void WithNothingScrollableUnderThePointerThereIsNoImage()
    {
        var page = new Page();
        var result = new ScrollCaptureService(Screen(page), [new Driver("nothing", () => null)], _ => { }).CaptureVertical(Region, 10, 10);

        Assert.Equal(ScrollCaptureStatus.NoScrollableTarget, result.Status);
        Assert.False(result.HasImage);
    }

    [Fact]
    public void AVerticalCaptureScrollsToTheEndStitchesThePageAndPutsTheViewBack()
    {
        var page = new Page();
        var session = new Session(page);

        var result = new ScrollCaptureService(Screen(page), [new Driver("wheel", () => session)], _ => { }).CaptureVertical(Region, 10, 10);

        Assert.Equal(ScrollCaptureStatus.Completed, result.Status);
        // Scrolling to the end and stitching gives the whole 600-row page.
        Assert.Equal(600, result.Image.Height);
        // The view is restored once to offset 0 and the session is disposed.
        Assert.Equal((1, 0, true), (session.Restores, page.Offset, session.Disposed));
    }

    [Fact]
    public void ACancelledCaptureKeepsTheFirstFrameAndStillRestoresTheView()
    {
        var page = new Page();
        var session = new Session(page);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        var result = new ScrollCaptureService(Screen(page), [new Driver("wheel", () => session)], _ => { })
            .CaptureVertical(Region, 10, 10, cancellationToken: cancelled.Token);

        Assert.Equal(ScrollCaptureStatus.Cancelled, result.Status);
        // Cancelled before any scroll, only the first 120-row view is kept.
        Assert.Equal(120, result.Image.Height);
        Assert.Equal((0, 1, true), (session.Scrolls, session.Restores, session.Disposed));
    }

    [Fact]
    public void WithoutAFirstFrameTheCaptureFailsAndTheSessionIsStillReleased()
    {
        var page = new Page();
        var session = new Session(page);
        var blind = new StubBackend("blind", 0) { Answer = () => StubBackend.Fail(CaptureFailure.BackendFailure) };

        var result = new ScrollCaptureService(blind, [new Driver("wheel", () => session)], _ => { }).CaptureVertical(Region, 10, 10);

        Assert.Equal(ScrollCaptureStatus.Failed, result.Status);
        // When the first grab fails, nothing is scrolled, but the view is still restored and the
        // session released.
        Assert.Equal((0, 1, true), (session.Scrolls, session.Restores, session.Disposed));
    }
}
