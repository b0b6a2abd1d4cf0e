namespace Zenrenor.Core.Feedback;

/// <summary>What a feedback submission came back with.</summary>
/// <param name="Outcome">What the person is told happened</param>
/// <param name="Status">The response the server sent, if there was one</param>
public sealed record FeedbackResult(
    FeedbackOutcome Outcome,
    int? Status = null)
{
    /// <summary>Whether the message arrived.</summary>
    public bool Sent => Outcome == FeedbackOutcome.Sent;

    /// <summary>What the person is told, in the app's voice.</summary>
    public string Sentence => Outcome switch
    {
        FeedbackOutcome.Sent => "Sent. Thank you, we read every one.",

        FeedbackOutcome.Offline =>
            "It didn't send, because this computer seems to be offline. Your message is still here.",

        FeedbackOutcome.TimedOut =>
            "We didn't hear back in time, so it may not have arrived. Your message is still here; trying again could send it twice.",

        FeedbackOutcome.TooLarge =>
            "It didn't send, because it was too large. Remove the screenshot and try again.",

        FeedbackOutcome.NoCredential =>
            "This copy of ScreenSnip can't send feedback directly, so it goes by email instead.",

        FeedbackOutcome.Refused => Status switch
        {
            401 or 403 =>
                "It didn't send, because our inbox turned this copy of ScreenSnip away. Your message is still here.",

            429 =>
                "It didn't send, because we've had a lot of messages from ScreenSnip just now. Try again in a few minutes.",

            >= 500 =>
                "It didn't send, because our inbox is having trouble. Your message is still here.",

            _ => "It didn't send, because our inbox didn't accept it. Your message is still here.",
        },

        _ => "It didn't send. Your message is still here.",
    };
}

/// <summary>
/// Each value maps to a sentence in FeedbackResult.Sentence; a value added here falls to the
/// generic sentence until it is listed there.
/// </summary>
public enum FeedbackOutcome
{
    /// <summary>The inbox accepted it.</summary>
    Sent,

    /// <summary>The inbox answered, but did not accept it.</summary>
    Refused,

    /// <summary>
    /// No response was received, so Status stays null.
    /// </summary>
    Offline,

    /// <summary>
    /// The request may have arrived anyway, so the sentence warns that resending could duplicate
    /// it.
    /// </summary>
    TimedOut,

    /// <summary>The message, a screenshot, or the whole request is over a limit.</summary>
    TooLarge,

    /// <summary>A copy of the app that carries no key cannot send directly.</summary>
    NoCredential,

    /// <summary>Sending broke before any answer came back.</summary>
    Failed,

    /// <summary>The inbox is not taking messages now, so email is offered instead of trying again.</summary>
    Busy,
}
