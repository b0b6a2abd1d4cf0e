using System.Net;
using System.Text;
using Zenrenor.Core.Feedback;

namespace Zenrenor.App.Services;

/// <summary>
/// Sends feedback straight to the inbox named by <see cref="AddressVariable"/>. ScreenSnip has no
/// inbox of its own, so where none is set <see cref="CanSend"/> is false and feedback goes by email
/// (<see cref="FeedbackLink"/>) instead.
/// </summary>
public static class FeedbackInbox
{
    /// <summary>The environment variable holding the web address feedback is posted to.</summary>
    public const string AddressVariable = "ZENRENOR_FEEDBACK_INBOX";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static Uri? Address =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(AddressVariable), UriKind.Absolute, out var address)
        && (address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp) ? address : null;

    public static bool CanSend => Address is not null;

    /// <summary>Posts the submission's JSON; the outcome says plainly whether it arrived.</summary>
    public static async Task<FeedbackResult> SendAsync(FeedbackSubmission submission, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(submission);
        if (Address is not { } address) return new FeedbackResult(FeedbackOutcome.NoCredential);

        using var content = new StringContent(submission.ToJson(), Encoding.UTF8, "application/json");
        try
        {
            using var response = await Http.PostAsync(address, content, cancellationToken).ConfigureAwait(false);
            int status = (int)response.StatusCode;
            return response.IsSuccessStatusCode ? new FeedbackResult(FeedbackOutcome.Sent, status)
                : response.StatusCode == HttpStatusCode.RequestEntityTooLarge ? new FeedbackResult(FeedbackOutcome.TooLarge, status)
                : new FeedbackResult(FeedbackOutcome.Refused, status);
        }
        catch (HttpRequestException)
        {
            return new FeedbackResult(FeedbackOutcome.Offline);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new FeedbackResult(FeedbackOutcome.TimedOut);
        }
    }
}
