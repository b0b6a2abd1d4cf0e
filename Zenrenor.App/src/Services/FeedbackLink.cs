using System.Runtime.InteropServices;

namespace Zenrenor.App.Services;

/// <summary>
/// Sending a message about the product. There is no server of its own to
/// receive one, so the message opens in whatever the user's own mail client
/// is, addressed and filled in.
/// 
/// Version, OS and runtime are filled in so it is clear which copy a report
/// is about.
/// </summary>
public static class FeedbackLink
{
    /// <summary>Where messages about this product go.</summary>
    public const string Address = "feedback@screensnip.example";

    /// <summary>The subject line every message from this build opens with.</summary>
    public static string Subject(string version) => "ScreenSnip feedback - " + Trim(version, 60);

    /// <summary>The body is a prompt, not a requirement, and the current build is already filled in under its own line.</summary>
    public static string Body(string versionLine, string osLine, string runtimeLine)
    {
        return string.Join("\r\n", new[]
        {
            "What happened:", string.Empty, string.Empty,
            "What you expected instead:", string.Empty, string.Empty,
            "How to make it happen again, if you know:", string.Empty, string.Empty,
            "--- about this copy, so we do not have to ask ---",
            Trim(versionLine, 120),
            Trim(osLine, 120),
            Trim(runtimeLine, 120),
            string.Empty,
            "If something went wrong rather than just felt wrong, use \"Save a support file\" on",
            "the ScreenSnip menu first and attach the file it puts on your Desktop. It holds this",
            "same version information, your settings and any crash reports - never a capture.",
        });
    }

    /// <summary>The product's own site, for anyone who would rather read the answer than send one.</summary>
    public static string Website => "https://screensnip.example";

    public static PlatformActionResult Compose(SnapShell shell)
    {
        ArgumentNullException.ThrowIfNull(shell);
        string version = AppVersion.Display(shell.Policy.UpdateChannel);
        string osLine = RuntimeInformation.OSDescription;
        string runtimeLine = RuntimeInformation.FrameworkDescription;
        return shell.Platform.ComposeMessage(Address, Subject(version), Body(version, osLine, runtimeLine));
    }

    /// <summary>
    /// A message the user has actually typed, opened in their own mail client.
    /// The version details are given under their own line so the message body
    /// is exactly what they wrote - the prompts and the version section of
    /// <see cref="Body"/> are for when nothing has been typed yet.
    /// </summary>
    public static PlatformActionResult Compose(SnapShell shell, string message, IReadOnlyList<string> versionLines)
    {
        ArgumentNullException.ThrowIfNull(shell);
        // Line endings are first reduced to a bare LF, then every LF becomes CRLF, so mixed input
        // comes out uniform: "a\r\nb\nc" becomes "a\r\nb\r\nc".
        string body = (message ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n").Trim();

        if (versionLines is not null && versionLines.Count > 0)
        {
            // The version section is appended only when there are lines to show; a null or empty
            // list leaves the message exactly as it was typed.
            body += "\r\n\r\n--- version details ---\r\n" + string.Join("\r\n", versionLines.Select(l => Trim(l, 120)));
        }

        return shell.Platform.ComposeMessage(Address, Subject(AppVersion.Display(shell.Policy.UpdateChannel)), body);
    }

    private static string Trim(string? value, int most)
    {
        // Null, empty or whitespace-only input gives "not known" rather than a blank line.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "not known";
        }

        // Line breaks are flattened to spaces so a single value cannot add extra lines to the
        // message. Anything longer than most is cut, so a 150-character line with most = 120 keeps
        // its first 120 characters.
        string t = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return t.Length <= most ? t : t[..most];
    }
}
