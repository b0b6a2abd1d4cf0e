using SkiaSharp;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Stitching;

namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>
/// Captures a panorama by scrolling the host, rather than asking the application for
/// anything. One service per capture: the drivers it is given are consulted in order, and
/// the first that returns a session answers for the whole capture.
///
/// Nothing here draws UI and nothing hosts one: progress goes through `IProgress`, so the
/// live preview is an ordinary consumer and silent capture is the same code without it.
/// </summary>
public sealed class ScrollCaptureService
{
    private readonly ICaptureBackend _backend;
    private readonly IReadOnlyList<IScrollDriver> _drivers;
    private readonly Action<int> _wait;

    public ScrollCaptureService(
        ICaptureBackend backend,
        IEnumerable<IScrollDriver> drivers,
        Action<int> wait = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(drivers);

        _backend = backend;
        // Copied once, so the order drivers are asked in cannot change under a running capture.
        _drivers = drivers.ToList();
        // Injectable so tests can skip real sleeps; every settle and poll delay goes through it.
        _wait = wait ?? Thread.Sleep;
    }

    /// <summary>
    /// The drivers a host ships: UI Automation first, because it asks the application
    /// rather than faking input, and the two injection fallbacks for anything
    /// UI Automation cannot reach.
    /// </summary>
    public static IReadOnlyList<IScrollDriver> DefaultDrivers(
        ICaptureBackend backend,
        PhysicalRect region,
        CaptureOptions options,
        Action<int> wait = null)
    {
        ArgumentNullException.ThrowIfNull(backend);

        SKBitmap Grab()
        {
            using var result = backend.CaptureRegion(region, options);
            // Copied because the capture result, and the bitmap it owns, are disposed when this
            // function returns.
            return result.Success ? result.Bitmap?.Copy() : null;
        }

        return new List<IScrollDriver>
        {
            new UiaScrollDriver(),
            new WheelScrollDriver(Grab, wait),
            new KeyboardScrollDriver(Grab, wait),
        };
    }

    public ScrollCaptureResult CaptureVertical(
        PhysicalRect region,
        int anchorX,
        int anchorY,
        ScrollCaptureSettings settings = null,
        IProgress<ScrollCaptureProgress> progress = null,
        CancellationToken cancellationToken = default) =>
        Capture(ScrollAxis.Vertical, region, anchorX, anchorY, settings, progress, cancellationToken);

    public ScrollCaptureResult CaptureHorizontal(
        PhysicalRect region,
        int anchorX,
        int anchorY,
        ScrollCaptureSettings settings = null,
        IProgress<ScrollCaptureProgress> progress = null,
        CancellationToken cancellationToken = default) =>
        Capture(ScrollAxis.Horizontal, region, anchorX, anchorY, settings, progress, cancellationToken);

    private ScrollCaptureResult Capture(
        ScrollAxis axis,
        PhysicalRect region,
        int anchorX,
        int anchorY,
        ScrollCaptureSettings settings,
        IProgress<ScrollCaptureProgress> progress,
        CancellationToken cancellationToken)
    {
        // Defaults are applied before the axis, so a horizontal capture with no settings still
        // gets the horizontal capture mode.
        settings = (settings ?? ScrollCaptureSettings.Default).ForAxis(axis);

        var (session, driverName) = AcquireSession(anchorX, anchorY, axis);

        if (session == null)
        {
            return new ScrollCaptureResult(
                null,
                ScrollCaptureStatus.NoScrollableTarget,
                axis == ScrollAxis.Horizontal
                    ? "Nothing under the cursor scrolls sideways. Panoramic capture will work here — " +
                      "scroll it yourself and it will be stitched as you go."
                    : "Nothing under the cursor could be scrolled. Panoramic capture will work here — " +
                      "scroll the page yourself and it will be stitched as you go.",
                "none",
                0,
                EndOfContentReason.None,
                []);
        }

        using IFrameStitcher stitcher =
            axis == ScrollAxis.Horizontal ? new HorizontalFrameStitcher(settings.Stitch) : new FrameStitcher(settings.Stitch);

        // One detector per capture, since it keeps state across the frames it is shown.
        var detector = new EndOfContentDetector { MaxFrames = settings.MaximumFrames };

        var status = ScrollCaptureStatus.Completed;
        var reason = EndOfContentReason.None;
        var message = (string)null;

        try
        {
            // The first frame is taken before any scroll, so the image starts from what was on
            // screen.
            var first = GrabSettledFrame(region, settings);

            if (first == null)
            {
                return new ScrollCaptureResult(null, ScrollCaptureStatus.Failed,
                    "The capture backend returned no frame.", driverName, 0, EndOfContentReason.None,
                    stitcher.Seams);
            }

            // The frame is disposed straight after it is appended, so the stitcher must not keep a
            // reference to it.
            using (first)
            {
                stitcher.Append(first);
            }

            Report(progress, stitcher, session, axis);

            var extent = axis == ScrollAxis.Horizontal ? region.Width : region.Height;
            // At least one pixel, so a tiny region or a zero fraction still makes progress.
            var stepPixels = Math.Max(1, (int)(extent * settings.ScrollStepFraction));

            while (reason == EndOfContentReason.None)
            {
                // Checked only between frames, so a cancel lands after the current scroll and
                // grab, and what was stitched is kept.
                if (cancellationToken.IsCancellationRequested)
                {
                    status = ScrollCaptureStatus.Cancelled;
                    message = "Cancelled. What had been captured up to that point was kept.";
                    break;
                }

                var requestedScroll = axis == ScrollAxis.Horizontal
                    ? session.ScrollHorizontal(stepPixels)
                    : session.ScrollVertical(stepPixels);

                // Settling happens before the grab; without it the first stability poll could see
                // the scroll still animating.
                _wait(settings.SettleMilliseconds);

                var frame = GrabSettledFrame(region, settings);

                if (frame == null)
                {
                    status = ScrollCaptureStatus.Failed;
                    message = axis == ScrollAxis.Horizontal
                        ? "The capture backend stopped returning frames part way across the page."
                        : "The capture backend stopped returning frames part way down the page.";
                    break;
                }

                // The scroll distance is corroboration, never primary evidence: the scale
                // factor of an unknown host is unknowable, so it is passed on only when the
                // session trusts it.
                var usableScroll = requestedScroll > 0 && session.LastScrollDistanceIsTrusted;

                StitchAppendResult result;

                using (frame)
                {
                    result = stitcher.Append(frame, usableScroll ? requestedScroll : null);
                }

                // Only an error stops the loop here; other statuses are left for the detector to
                // judge as an end of content.
                if (result.Status == StitchAppendStatus.Error)
                {
                    status = ScrollCaptureStatus.Failed;
                    message = result.Message;
                    break;
                }

                Report(progress, stitcher, session, axis);

                // Both the rows the stitcher added and what the session reports are weighed, so a
                // host that misreports its end is still caught by frames that stop changing.
                reason = detector.Evaluate(
                    result.NewRows,
                    requestedScroll,
                    axis == ScrollAxis.Horizontal ? session.HorizontalPosition : session.VerticalPosition,
                    axis == ScrollAxis.Horizontal ? session.IsAtHorizontalEnd : session.IsAtVerticalEnd,
                    stitcher.FrameCount,
                    stitcher.Refusal);
            }
        }
        finally
        {
            // Restoring the scroll position keeps the capture transparent to the person
            // using the machine: they are returned to where they were pointing.
            session.RestoreOriginalPosition();
            // Disposed even if restoring the position throws, since it sits after it in the same
            // finally block.
            session.Dispose();
        }

        // A refusal is an end reason rather than a loop break, so it is turned into a status only
        // after the loop finishes.
        if (reason == EndOfContentReason.StitchRefused)
        {
            status = ScrollCaptureStatus.Refused;
            message = stitcher.Refusal;
        }

        string rectifyMessage = null;
        // Built even after a cancel or failure, so a partial result still has its image.
        var image = stitcher.Build(out rectifyMessage);

        return new ScrollCaptureResult(
            image,
            status,
            message ?? rectifyMessage,
            driverName,
            stitcher.FrameCount,
            reason,
            stitcher.Seams);
    }

    private (IScrollSession Session, string Name) AcquireSession(int x, int y, ScrollAxis axis)
    {
        foreach (var driver in _drivers)
        {
            IScrollSession session;

            try
            {
                session = driver.Acquire(x, y);
            }
            catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                // A driver that cannot reach this target must not stop the others being
                // asked: UI Automation failing here is exactly what the wheel fallback is
                // there for.
                continue;
            }

            if (session == null)
            {
                continue;
            }

            // A driver can surface a target that cannot scroll sideways at all. Such a
            // session is not taken, and is disposed, so it falls through to the next driver.
            if (axis == ScrollAxis.Horizontal && !session.CanScrollHorizontally)
            {
                session.Dispose();
                continue;
            }

            // The first driver that yields a usable session answers for the whole capture; later
            // ones are never asked.
            return (session, driver.Name);
        }

        return (null, "none");
    }

    private StitchFrame GrabSettledFrame(PhysicalRect region, ScrollCaptureSettings settings)
    {
        var stability = new FrameStabilityDetector();
        StitchFrame lastFrame = null;

        for (var poll = 0; poll < settings.MaximumStabilityPolls; poll++)
        {
            var frame = GrabFrame(region, settings.Capture);

            if (frame == null)
            {
                // A backend failure mid-poll returns the last good frame, or null if none was
                // taken on this call.
                return lastFrame;
            }

            // Only the newest frame is held, so at most one unsettled bitmap is alive between
            // polls.
            lastFrame?.Dispose();
            lastFrame = frame;

            if (stability.Offer(frame))
            {
                return frame;
            }

            // No wait follows a settled frame, only an unsettled one.
            _wait(settings.StabilityPollMilliseconds);
        }

        // The renderer never fully settled (animation, a marquee, a still-drawing canvas).
        // Stitching the most recent frame is still right: stopping forever is not, and the
        // stitcher will say if the overlap is not there.
        return lastFrame;
    }

    private StitchFrame GrabFrame(PhysicalRect region, CaptureOptions options)
    {
        using var result = _backend.CaptureRegion(region, options);

        // A null result is handled here, though DefaultDrivers' grab does not check for one.
        return result != null && result.Success && result.Bitmap != null
            ? StitchFrame.FromBitmap(result.Bitmap)
            : null;
    }

    private static void Report(
        IProgress<ScrollCaptureProgress> progress,
        IFrameStitcher stitcher,
        IScrollSession session,
        ScrollAxis axis)
    {
        progress?.Report(new ScrollCaptureProgress(
            stitcher.FrameCount,
            stitcher.OutputExtent,
            axis == ScrollAxis.Horizontal ? session.HorizontalPosition : session.VerticalPosition));
    }
}
