namespace Zenrenor.Updater;

/// <summary>
/// Where a verified package comes <i>from</i>, separated from what an update <i>means</i>
/// so that the transport can be recorded and replayed in tests without a network.
/// </summary>
/// <remarks>
/// Different apps reach different feeds: MITERIO-Connect asks PowerShell how far it has got, MITERIO-Snap
/// owns its own Velopack manager and must not also run Squirrel events. None of that belongs in
/// the verification code, which takes a path and answers yes or no.
/// </remarks>
public interface IUpdateTransport
{
    /// <summary>Asks which release this machine should be following.</summary>
    Task<OfferedRelease?> CheckAsync(string channel, CancellationToken cancel);

    /// <summary>
    /// Fetches <paramref name="release"/>'s package into the transport's own cache and returns
    /// its local path, or <c>null</c> when there is nothing on offer or the feed could not supply
    /// a locally verified file.
    /// </summary>
    /// <remarks>
    /// The path returned here is never handed to anything that grants trust directly;
    /// <see cref="PinnedKeyVerifier"/> must still pass over it. That separation is why a malicious
    /// feed cannot make the transport skip verification by pointing at a "pre-verified" file.
    /// </remarks>
    Task<string?> DownloadAsync(OfferedRelease release, CancellationToken cancel);

    /// <summary>
    /// Fetches the published signature document for <paramref name="release"/>'s package from
    /// the upstream feed and returns its text. Returns <c>null</c> when the package has none.
    /// </summary>
    /// <remarks>
    /// A separate method rather than a second output of <see cref="DownloadAsync"/>, because the
    /// package and its signature are deliberately separate evidence: if a local
    /// cache both holds the package and supplies its signature out of its own store, the two
    /// degenerate into one.
    /// </remarks>
    Task<string?> FetchSignatureAsync(OfferedRelease release, CancellationToken cancel);

    /// <summary>
    /// Starts applying a verified package, choosing the install mode from
    /// <see cref="InstallModeDetector"/>, and returns once the handoff has begun.
    /// </summary>
    Task ApplyAsync(OfferedRelease release, string verifiedPackagePath, CancellationToken cancel);

    /// <summary>
    /// Lets a verified package be applied the next time the user restarts, without starting an
    /// apply now.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="ApplyAsync"/> this never opens a window, so the caller may be anywhere:
    /// blocking the UI thread on the engine's internal dispatcher deadlocks shutdown.
    ///
    /// A transport may accept this as best-effort and stay silent: running without the next
    /// release is never something a user must make happen, unlike the foreground apply. Safe to
    /// call repeatedly; fail-closed if the file is not on disk.
    /// </remarks>
    Task StageOnExitAsync(OfferedRelease release, string verifiedPackagePath, CancellationToken cancel);

    /// <summary>
    /// Forgets a staged apply that <paramref name="stillOffered"/> no longer warrants, and says
    /// whether it forgot anything.
    /// </summary>
    /// <remarks>
    /// <paramref name="stillOffered"/> is what this channel's feed offers now, or
    /// <c>null</c> when the feed could not be read at all. It is deliberately not the version
    /// the current process is running:
    /// <list type="number">
    /// <item>A release that <i>failed startup</i> has a running version nobody offers any more,
    /// so "still wanted = the running version" keeps the very thing that just broke booting.</item>
    /// <item>A machine that is <i>behind</i> legitimately runs a version older than the one the
    /// feed offers, and the staged catch-up is still wanted.</item>
    /// <item><c>null</c> is not "the newest is installed" either: substituting the running version
    /// would silently disable this check the moment the feed is unreachable, while the user is
    /// told a restart is pending.</item>
    /// </list>
    /// Only a <i>Velopack</i> apply advertises a package version to go stale against. A PowerShell
    /// apply stages through an installer and exposes no number, so there is nothing to compare.
    /// </remarks>
    bool CancelStagedApply(OfferedRelease? stillOffered);

    /// <summary>
    /// The version a verified package was staged for <i>and the installer has not yet reported
    /// back on</i> (<c>ApplyUpdatesOnExit</c> is asynchronous), otherwise <c>null</c>.
    /// </summary>
    /// <remarks>
    /// Lets a retry of an identical stage be answered without a second invocation.
    /// </remarks>
    string? StagedVersion { get; }

    /// <summary>
    /// Fetches this channel's rollout plan document (see <see cref="RolloutPlan.FileNameFor"/>)
    /// and returns its text, or <c>null</c> when there is none. Transports that do not publish
    /// plans answer <c>null</c>, which means no plan.
    /// </summary>
    public Task<string?> FetchRolloutAsync(string channel, CancellationToken cancel) =>
        Task.FromResult<string?>(null);
}
