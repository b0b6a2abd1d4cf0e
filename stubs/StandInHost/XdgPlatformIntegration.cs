// Stand-in for the OS platform integration (IPlatformIntegration): opening files, folders, links and mail hands
// on to xdg-open; this host has no updater, so it cannot update itself; everything else answers as the app's own
// UnsupportedPlatformIntegration does.
using Zenrenor.App.Services;

namespace Zenrenor.StandInHost;

internal sealed class XdgPlatformIntegration : IPlatformIntegration
{
    readonly UnsupportedPlatformIntegration _unsupported = new();

    static PlatformActionResult Open(string target, string done) => TrashShell.XdgOpen(target)
        ? PlatformActionResult.Ok(done)
        : PlatformActionResult.Fail("xdg-open is not available to open " + target + ".");

    public PrintScreenState ReadPrintScreenState() => _unsupported.ReadPrintScreenState();
    public PlatformActionResult SetPrintScreenReleased(bool released) => _unsupported.SetPrintScreenReleased(released);
    public PlatformActionResult RevealInFileManager(string path) => Open(Path.GetDirectoryName(path) ?? path, "Opened the folder.");
    public PlatformActionResult OpenFolder(string folder) => Open(folder, "Opened the folder.");
    public PlatformActionResult OpenFile(string path) => Open(path, "Opened the file.");
    public PlatformActionResult OpenLink(string url) => Open(url, "Opened the link.");
    public PlatformActionResult SetAutomaticUpdates(bool enabled, string? channel = null) => _unsupported.SetAutomaticUpdates(enabled, channel);
    public bool AutomaticUpdatesAnswered() => _unsupported.AutomaticUpdatesAnswered();
    public PlatformActionResult OpenScreenRecordingSettings() => _unsupported.OpenScreenRecordingSettings();
    public bool CanUpdateItself => false;

    public PlatformActionResult ComposeMessage(string to, string subject, string body) =>
        MailtoLink.Build(to, subject, body) is { } link
            ? Open(link, "Opened a new message in your email program.")
            : PlatformActionResult.Fail("That message could not be made into an email link.");
}
