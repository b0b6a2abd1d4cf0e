using System.Runtime.Versioning;

namespace Zenrenor.Updater;

/// <summary>
/// The Windows program's one way into the updater: the Velopack feed, the pinned keys, the
/// registry's policy and the rollout journal, put together for one check.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UpdateService
{
    /// <summary>What signed manifests name as the application.</summary>
    public const string AppId = "Zenrenor.Desktop";

    /// <summary>The build's own feed, used unless policy names another.</summary>
    public const string DefaultFeed = "https://downloads.capturetool.example/releases";

    /// <summary>
    /// One check. A verified release is never applied unasked: it is staged for the next start and
    /// handed back as awaiting consent, with the apply function on the outcome.
    /// </summary>
    public static async Task<UpdateOutcome> CheckAsync(Action<string> log, CancellationToken cancel)
    {
        var policy = new WindowsRegistryPolicySource();
        var executable = Environment.ProcessPath ?? string.Empty;
        var transport = new VelopackTransport(policy.Read().FeedUrl ?? DefaultFeed);
        var gate = new SignedUpdateGate(
            transport,
            new PinnedKeyVerifier(),
            policy,
            () => InstallModeDetector.Detect(executable),
            RunningVersion,
            log,
            unattendedApplyAllowed: () => false,
            rolloutHold: new RolloutHoldJournal());

        UpdateOutcome? outcome = null;
        try
        {
            outcome = await gate.CheckAndApplyAsync(AppId, cancel).ConfigureAwait(false);
            return outcome;
        }
        finally
        {
            // An outcome that can still be applied keeps the transport that checked it.
            if (outcome?.ApplyNow is null)
            {
                transport.Dispose();
            }
        }
    }

    /// <summary>A random wait up to <paramref name="spread"/>, so machines started together do not act together.</summary>
    public static TimeSpan PickSpread(TimeSpan spread) =>
        spread <= TimeSpan.Zero ? TimeSpan.Zero : TimeSpan.FromTicks(Random.Shared.NextInt64(spread.Ticks));

    private static string RunningVersion() =>
        (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly).GetName().Version is { } version
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "0.0.0";
}
