using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Destinations;

namespace Zenrenor.Capture.Mac.Destinations;

/// <summary>
/// A new mail draft with the capture attached, through the system's "compose email" sharing
/// service. Where no mail account can take it, a plain mailto: draft opens instead and the
/// message text goes on the clipboard. Nothing is ever sent from here.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacEmailDestination : ICaptureDestination
{
    private const string ComposeEmailService = "com.apple.share.Mail.compose";

    private readonly Action<string> _copyText;

    public MacEmailDestination(Action<string> copyText)
    {
        _copyText = copyText ?? throw new ArgumentNullException(nameof(copyText));
    }

    public string Id => "email";

    public string DisplayName => "Email";

    public bool LeavesThisMachine => true;

    public DestinationAvailability Availability => AppKit.Available
        ? DestinationAvailability.Ready
        : DestinationAvailability.Unavailable("Mail cannot be reached from this app.");

    public Task<DestinationResult> SendAsync(DestinationPayload payload, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(payload.FilePath))
            return Task.FromResult(DestinationResult.Fail("The capture's file is no longer there to attach."));

        var subject = payload.Title ?? Path.GetFileNameWithoutExtension(payload.FilePath);
        var body = payload.EmailPlaceInMessageText ? payload.Description : null;
        try
        {
            var composed = false;
            Foundation.OnMainThread(() => composed = Compose(subject, body, payload.FilePath));
            if (composed)
                return Task.FromResult(DestinationResult.Ok("A mail draft was opened with the capture attached. Nothing has been sent."));

            if (!string.IsNullOrEmpty(payload.Description)) _copyText(payload.Description);
            OpenMailto(subject);
            return Task.FromResult(DestinationResult.Ok(string.IsNullOrEmpty(payload.Description)
                ? "An email was opened. Attach the capture from " + payload.FilePath + "; nothing has been sent."
                : "An email was opened and its text is on the clipboard. Attach the capture from " + payload.FilePath + "; nothing has been sent."));
        }
        catch (Exception ex)
        {
            return Task.FromResult(DestinationResult.Fail("Your email program could not be opened: " + ex.Message));
        }
    }

    private static bool Compose(string subject, string? body, string filePath)
    {
        var service = ObjC.Send(ObjC.Class("NSSharingService"), ObjC.Sel("sharingServiceNamed:"), Foundation.String(ComposeEmailService));
        if (service == 0) return false;
        ObjC.Send(service, ObjC.Sel("setSubject:"), Foundation.String(subject));
        var items = string.IsNullOrEmpty(body)
            ? Foundation.Array(Foundation.FileUrl(filePath))
            : Foundation.Array(Foundation.String(body), Foundation.FileUrl(filePath));
        if (!ObjC.SendBool1(service, ObjC.Sel("canPerformWithItems:"), items)) return false;
        ObjC.Send(service, ObjC.Sel("performWithItems:"), items);
        return true;
    }

    private static void OpenMailto(string subject)
    {
        var start = new System.Diagnostics.ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
        start.ArgumentList.Add("--");
        start.ArgumentList.Add("mailto:?subject=" + Uri.EscapeDataString(subject));
        using var process = System.Diagnostics.Process.Start(start);
    }
}
