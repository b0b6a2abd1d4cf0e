using System.Net.Http.Headers;

namespace Zenrenor.CrashReporting;

/// <summary>The user agent a crash report is sent with.</summary>
public static class CrashReport
{
    public static string UserAgentFor(string appVersion, string? channel, string osName) =>
        $"ScreenSnip/{appVersion} ({osName}; {(string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim())} channel)";
}

/// <summary>
/// Posts a crash report to the inbox named by <see cref="AddressVariable"/>. ScreenSnip has no
/// inbox of its own, so where none is set nothing is sent and the reports stay queued.
/// </summary>
public static class CrashReportSender
{
    /// <summary>The environment variable holding the web address crash reports are posted to.</summary>
    public const string AddressVariable = "ZENRENOR_CRASH_REPORT_INBOX";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static Uri? Address =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(AddressVariable), UriKind.Absolute, out var address)
        && (address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp) ? address : null;

    /// <summary>True once the inbox accepted the report; false when there is no inbox or it did not.</summary>
    public static async Task<bool> SendAsync(string report, string userAgent, CancellationToken cancellationToken)
    {
        if (Address is not { } address) return false;
        using var request = new HttpRequestMessage(HttpMethod.Post, address)
        {
            Content = new StringContent(report, System.Text.Encoding.UTF8, "text/plain"),
        };
        request.Headers.UserAgent.TryParseAdd(userAgent);
        try
        {
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}
