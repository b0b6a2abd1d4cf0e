namespace Zenrenor.App.Services;

using SkiaSharp;

/// <summary>
/// The outcome of a scrolling capture: the stitched portrait and a plain
/// sentence about how the run ended. Nothing here is raised as an exception
/// for an expected ending — a cancelled run still hands back what it had, and
/// "this window cannot be scrolled" is an answer the user should read, not a
/// crash report.
/// </summary>
public sealed record ScrollingCapture
{
    /// <summary>
    /// The stitched portrait, or null when the run ended before a single
    /// viewport came back — there is nothing to show or to save.
    /// </summary>
    public SKBitmap? Image { get; init; }

    /// <summary>
    /// Summary reads this to choose its sentence; with no image, a Refused outcome falls through to
    /// Message or the generic line, so a refused run with no picture still reads as incomplete.
    /// </summary>
    public required ScrollingCaptureOutcome Outcome { get; init; }

    /// <summary>The sentence the window shows. Never blame-shaped.</summary>
    public string? Message { get; init; }

    /// <summary>Viewports taken.</summary>
    public int FrameCount { get; init; }

    /// <summary>Joins the run could not tell for certain.</summary>
    public int SuspectSeamCount { get; init; }

    /// <summary>Which way the run scrolled, for the log.</summary>
    public string DriverName { get; init; } = "none";

    /// <summary>True when there is a portrait to show.</summary>
    public bool HasImage => Image is not null;

    /// <summary>
    /// The window title. Honest about an incomplete capture: a run that
    /// stopped early still produced a picture, and the picture is kept.
    /// </summary>
    public string Summary() => Outcome switch
    {
        ScrollingCaptureOutcome.Completed when SuspectSeamCount > 0 =>
            $"Captured {FrameCount} screens, but " +
            $"{SuspectSeamCount} join{(SuspectSeamCount == 1 ? " is" : "s are")} " +
            $"worth checking before you send it.",

        ScrollingCaptureOutcome.Completed => $"Captured the whole page — {FrameCount} screens stitched.",

        ScrollingCaptureOutcome.Cancelled when HasImage =>
            $"Stopped early. The {FrameCount} screens captured so far were kept.",
        ScrollingCaptureOutcome.Cancelled => "Scrolling capture cancelled.",

        ScrollingCaptureOutcome.NothingToScroll =>
            Message ?? "Nothing under there could be scrolled, so there was no page to follow.",

        ScrollingCaptureOutcome.Refused when HasImage =>
            $"That page was too long to finish. The first {FrameCount} screens were kept.",

        _ => Message ?? "The scrolling capture could not be completed."
    };
}
