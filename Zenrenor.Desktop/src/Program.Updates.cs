using Zenrenor.App;
using Zenrenor.Updater;

namespace Zenrenor.Desktop;

internal static partial class Program
{
    /// <summary>
    /// Tells the user there is an update, through the tray hint rather than a
    /// blocking dialog. Where the update can be applied on request, accepting
    /// the hint applies it; otherwise it opens the download page of the
    /// build's channel. With nothing available, nothing is offered.
    /// </summary>
    private static void TellTheUser(UpdateOutcome outcome)
    {
        if (Avalonia.Application.Current is not SnapApplication app) return;

        // When nothing new can be offered, or the check returned no outcome, the hint is shown
        // without text and without an accept action being set here.
        if (outcome is null || outcome.NothingAvailable || outcome.Applied || string.IsNullOrEmpty(outcome.AvailableVersion))
        {
            app.ShowUpdateReady(null);
            return;
        }

        // An offer is applied in place only when the updater is waiting for consent and supplied
        // an apply action. Otherwise the hint falls back to a download link.
        if (outcome.AwaitingConsent && outcome.ApplyNow != null)
        {
            app.AcceptUpdate = () => _ = ApplyOnDemand(outcome);
            app.ShowUpdateReady("Update to " + outcome.AvailableVersion + " now");
            return;
        }

        var channel = new Zenrenor.Updater.WindowsRegistryPolicySource().Read().Channel;
        // The channel is normalised before it is used to build a page name. DownloadPage treats
        // "stable" as the index page.
        channel = Zenrenor.Updater.UpdateChannels.Normalise(channel);

        app.AcceptUpdate = () => SnapApplication.Shell?.Platform.OpenLink(DownloadPage(channel));

        app.ShowUpdateReady(outcome.StagedForExit
            ? $"Version {outcome.AvailableVersion} installs when you quit"
            : $"Get version {outcome.AvailableVersion}");
    }

    /// <summary>
    /// Applies the update after the user picks the tray hint - no second dialog.
    /// </summary>
    private static async Task ApplyOnDemand(UpdateOutcome outcome)
    {
        var app = Avalonia.Application.Current as SnapApplication;
        if (app is null) return;

        try
        {
            app.ShowUpdateReady("Installing " + outcome.AvailableVersion + "...");
            // The install text is shown first, so the user sees progress while ApplyNow runs.
            // ConfigureAwait(true) keeps execution on the calling context afterwards.
            await outcome.ApplyNow!(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            CrashLog.Write($"Update {outcome.AvailableVersion} was asked for and failed to apply: {ex}");
            // A failed apply is logged with its full exception. The hint then changes to say the
            // update will install on the next start.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                app.ShowUpdateReady("Could not install " + outcome.AvailableVersion
                                    + " - it will be installed when you next start the app"));
        }
    }

    /// <summary>
    /// Where a check that cannot apply anything sends people: the download
    /// page of the build's channel.
    /// </summary>
    internal static string DownloadPage(string channel)
    {
        return channel == "stable"
            ? "https://downloads.capturetool.example/index.html"
            : $"https://downloads.capturetool.example/{channel}.html";
    }
}
