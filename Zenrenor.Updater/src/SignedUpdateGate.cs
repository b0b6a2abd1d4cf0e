using System.Security.Cryptography;
using Velopack;

namespace Zenrenor.Updater;

/// <summary>
/// What one update check came to, for the caller to report or act on.
/// </summary>
public sealed record UpdateOutcome
{
    public required UpdateVerdict Verdict { get; init; }
    public bool Applied { get; init; }

    // The following turn an "ordinary" negative into different things for the caller.
    // Without them, "the policy has switched updates off" and "the feed is down" both
    // read as identical Applied = false with nothing else attached. Do not collapse them
    // back into Applied.

    /// <summary>
    /// The package is verified and on disk, waiting for a place to land that will not
    /// destroy unsaved work.
    /// </summary>
    public bool StagedForExit { get; init; }

    /// <summary>
    /// A verified, signed release is waiting for one person to be asked about it, because
    /// unattended installs are not allowed here. Applying it is a human act by definition,
    /// so this gate hands back the apply function and lets the application decide where the
    /// ask is meant to happen.
    /// </summary>
    public bool AwaitingConsent { get; init; }

    /// <summary>
    /// The apply function for a release raised as <see cref="AwaitingConsent"/>: installs the
    /// verified package. Null when there is nothing to apply.
    /// </summary>
    public Func<CancellationToken, Task>? ApplyNow { get; init; }

    /// <summary>
    /// The check completed and there is genuinely nothing newer. This is the only state in
    /// which a caller should say "up to date"; everything else is a problem or a decision
    /// rather than a statement about the build.
    /// </summary>
    public bool NothingAvailable { get; init; }

    /// <summary>
    /// A release exists but the rollout has not reached this machine yet.
    /// Not a problem and not a decision.
    /// </summary>
    public bool WaitingForItsTurn { get; init; }

    /// <summary>
    /// The version the feed is offering, for surfaces that say so and emit it. Null when the
    /// check found nothing or never completed.
    /// </summary>
    public string? AvailableVersion { get; init; }

    /// <summary>
    /// A release that had been staged to apply on exit but is no longer offered, and has been
    /// withdrawn so it cannot land on a quit after the feed has said it does not want that
    /// build. Exists so the emitter can say it.
    /// </summary>
    public bool SomethingWasWithdrawn { get; init; }

    /// <summary>The one that was withdrawn, when one was.</summary>
    public string? WithdrawnVersion { get; init; }
}

/// <summary>
/// The whole host-side decision procedure in one place, so a product's update code is a
/// few lines rather than a second copy of it:
///
/// <code>
/// var gate = new SignedUpdateGate(...);
/// var outcome = await gate.CheckAndApplyAsync("Zenrenor.Mata");
/// if (outcome.Applied) { /* restart to land it */ }
/// </code>
///
/// Every early return below is a "no", and every "no" is an update not installed.
/// </summary>
public sealed class SignedUpdateGate
{
    private readonly IUpdateTransport _transport;
    private readonly PinnedKeyVerifier _verifier;
    private readonly IUpdatePolicySource _policy;
    private readonly Func<InstallMode> _installMode;
    private readonly Func<string> _runningVersion;
    private readonly Action<string> _log;
    private readonly Func<bool>? _canRestartNow;

    // The policy the caller applied at launch. Re-reading it here would defeat the only-at-
    // launch rule, so the caller says what it did rather than the gate looking again.
    private readonly Func<bool>? _unattendedApplyAllowed;

    // When each release was first held back on this machine, so a rollout cannot hold it forever.
    private readonly IRolloutHoldJournal _rolloutHold;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>Who this machine is, for its place in a rollout.</summary>
    private readonly Func<string> _machineIdentity;

    public SignedUpdateGate(
        IUpdateTransport transport,
        PinnedKeyVerifier verifier,
        IUpdatePolicySource policy,
        Func<InstallMode> installMode,
        Func<string> runningVersion,
        Action<string>? log = null,
        Func<bool>? canRestartNow = null,
        Func<bool>? unattendedApplyAllowed = null,
        Func<string>? machineIdentity = null,
        IRolloutHoldJournal? rolloutHold = null,
        Func<DateTimeOffset>? now = null)
    {
        _transport = transport;
        _verifier = verifier;
        _policy = policy;
        _installMode = installMode;
        _runningVersion = runningVersion;
        _log = log ?? (_ => { });
        _canRestartNow = canRestartNow;
        _unattendedApplyAllowed = unattendedApplyAllowed;

        // Without a journal every hold is recorded as starting now, so the 14-day cap cannot be
        // reached across checks.
        _rolloutHold = rolloutHold ?? new RolloutHoldJournal(null);
        _now = now ?? (() => DateTimeOffset.UtcNow);

        // The default identity is the machine name, so a rename moves the machine to another
        // rollout slot.
        _machineIdentity = machineIdentity ?? (() => Environment.MachineName);
    }

    /// <summary>
    /// When the feed stops offering a release that had been staged to apply on the next exit,
    /// the staging has to be taken back or a later quit lands a build the feed has since said
    /// it does not want - something already downloaded is more eager than the latest answer.
    /// </summary>
    private void CancelStagedApplyIfNoLongerOffered(OfferedRelease? offered, Withdrawal withdrawal)
    {
        try
        {
            // Read before cancelling, because a successful cancel may clear what the transport
            // reports as staged, and the withdrawal must still name that version.
            var staged = _transport.StagedVersion;
            // A false return means nothing was staged, or the staged release is still the one on
            // offer. Either way there is nothing to report.
            if (!_transport.CancelStagedApply(offered))
            {
                return;
            }

            withdrawal.Happened = true;
            withdrawal.Version = staged;
            _log(staged is { Length: > 0 }
                ? $"Update {staged} was staged to apply on exit and is no longer offered, so it has been withdrawn and will not be applied."
                : "A downloaded update left by an earlier session is no longer offered, so it has been withdrawn and will not be applied.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log("Could not withdraw the staged update: " + ex.Message);
        }
    }

    public async Task<UpdateOutcome> CheckAndApplyAsync(string appId, CancellationToken cancel = default)
    {
        var withdrawal = new Withdrawal();
        var outcome = await CheckAndApplyCoreAsync(appId, withdrawal, cancel).ConfigureAwait(false);

        // A withdrawal anywhere in the check is reported on whatever outcome the check produced.
        return withdrawal.Happened
            ? outcome with { SomethingWasWithdrawn = true, WithdrawnVersion = withdrawal.Version }
            : outcome;
    }

    private async Task<UpdateOutcome> CheckAndApplyCoreAsync(
        string appId, Withdrawal withdrawal, CancellationToken cancel)
    {
        // Read first: a user who has switched updates off must not cost the update service a
        // download.
        var policy = _policy.Read();
        if (!policy.Enabled)
        {
            // With a null offer, anything staged counts as no longer offered, so switching updates
            // off also stops a staged build from landing on the next quit.
            CancelStagedApplyIfNoLongerOffered(offered: null, withdrawal);
            return NotApplied(UpdateRejection.UpdatesDisabled, $"Updates are off ({policy.Source}).");
        }

        var channel = UpdateChannels.Normalise(policy.Channel);
        OfferedRelease? offered;
        string packagePath;
        string signature;

        try
        {
            offered = await _transport.CheckAsync(channel, cancel).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log("Update check failed: " + ex.Message);
            return NotApplied(UpdateRejection.FeedUnavailable, "Could not reach the update feed: " + ex.Message);
        }

        // Runs before the null test, so a feed that now offers nothing still takes back a release
        // staged by an earlier check.
        CancelStagedApplyIfNoLongerOffered(offered, withdrawal);
        if (offered is null)
        {
            // Rejected with None rather than approved, and only this outcome sets
            // NothingAvailable.
            return new UpdateOutcome
            {
                Verdict = UpdateVerdict.Reject(UpdateRejection.None, "Already up to date."),
                NothingAvailable = true
            };
        }

        // Before anything else that can fail, so a path that can never be written to disk is
        // named for what it is rather than surfacing later as "could not download".
        if (!IsAPlainFileName(offered.FileName))
        {
            _log(
                $"Update REJECTED: the feed named the package '{offered.FileName}', which is a path rather than a file name.");
            return NotApplied(UpdateRejection.UnsafeFileName,
                "The update feed named the package something that is not a plain file name, so it was not downloaded.",
                offered.Version);
        }

        // A managed copy is refused here, before the rollout is asked about or a byte of the
        // package is downloaded.
        var installMode = _installMode();
        // Checked before the rollout and the download, so a copy that cannot replace itself costs
        // no traffic.
        if (installMode is InstallMode.Msi or InstallMode.Development)
        {
            // Development is named rather than treated as an ordinary managed copy, so a
            // hand-placed build is not told it was installed by the MSI.
            var reason = installMode == InstallMode.Msi
                ? "This copy was installed by the MSI, so it is updated by running the new installer " +
                  "rather than by replacing itself."
                : "This copy was put here by hand rather than by the installer, so it cannot replace its " +
                  "own files. Install it with the downloadable installer once and it will update itself " +
                  "from then on.";

            // Still a reject and still 'Applied = false', so nothing that reads the outcome
            // changes. What changes is that the feed's answer reaches the surface.
            return new UpdateOutcome
            {
                Verdict = UpdateVerdict.Reject(UpdateRejection.ManagedInstall,
                    $"Version {offered.Version} is available. {reason}"),
                AvailableVersion = offered.Version
            };
        }

        // This is the one place a release that exists but has not come is withheld.
        if (!await ThisMachinesTurnHasComeAsync(channel, offered.Version, cancel, withdrawal).ConfigureAwait(false))
        {
            return new UpdateOutcome
            {
                Verdict = UpdateVerdict.Reject(UpdateRejection.None,
                    $"Version {offered.Version} exists but has not reached this machine yet."),
                WaitingForItsTurn = true,
                AvailableVersion = offered.Version
            };
        }

        // Deliberately after the check rather than before it, so the outcome still names the
        // version the feed is offering.
        if (!_verifier.HasTrustRoot)
        {
            return NotApplied(UpdateRejection.NoPinnedKey,
                "No update signing key is pinned into this build, so no update can be trusted.",
                offered.Version);
        }

        try
        {
            // Both the package and its signature are fetched inside one try, so a failure of
            // either reads as FeedUnavailable with the offered version still attached.
            packagePath = await _transport.DownloadAsync(offered, cancel).ConfigureAwait(false);
            signature = await _transport.FetchSignatureAsync(offered, cancel).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log("Update download failed: " + ex.Message);
            return NotApplied(UpdateRejection.FeedUnavailable,
                "Could not download the update: " + ex.Message,
                offered.Version);
        }

        // The expected release binds the signature to this app, channel, version, file name and
        // running version, so a validly signed package for another of these is refused.
        var verdict = _verifier.Verify(packagePath, signature, new ExpectedRelease
        {
            AppId = appId,
            Channel = channel,
            Version = offered.Version,
            FileName = offered.FileName,
            RunningVersion = _runningVersion()
        });

        if (!verdict.IsApproved)
        {
            _log($"Update REJECTED ({verdict.Rejection}): {verdict.Detail}");
            // A rejected package is deleted so it cannot be applied or staged later. A failed
            // delete is only logged.
            Discard(packagePath);
            return new UpdateOutcome { Verdict = verdict, Applied = false, AvailableVersion = offered.Version };
        }

        _log("Update approved: " + verdict.Detail);

        // Asked here rather than decided for the caller, because which moment is acceptable
        // belongs to the product.
        if (_unattendedApplyAllowed is { } canApplyQuietlyNow && !canApplyQuietlyNow())
        {
            _log($"Update {offered.Version} verified and waiting to be asked for. It lands when the app is next started, or sooner if somebody clicks Update now.");

            // Staged before returning so the release still lands when the app is next started,
            // even if nobody calls ApplyNow.
            await _transport.StageOnExitAsync(offered, packagePath, cancel).ConfigureAwait(false);

            return new UpdateOutcome
            {
                Verdict = verdict,
                Applied = false,
                AwaitingConsent = true,
                AvailableVersion = offered.Version,
                ApplyNow = ct => _transport.ApplyAsync(offered, packagePath, ct)
            };
        }

        // A null function means the gate may apply straight away.
        if (_canRestartNow is { } canRestartNow && !canRestartNow())
        {
            // Verified but not landed: applying now would close the app with unsaved work open.
            _log($"Update {offered.Version} staged, not applied: unsaved work is open, and applying now would destroy it. It lands when the process exits, or on a later check.");

            // The caller may never look at the outcome. This is what carries "land it on exit"
            // across that gap.
            await _transport.StageOnExitAsync(offered, packagePath, cancel).ConfigureAwait(false);

            return new UpdateOutcome
            {
                Verdict = verdict,
                Applied = false,
                StagedForExit = true,
                AvailableVersion = offered.Version
            };
        }

        // Reached only when neither consent nor unsaved work stands in the way. Applying is the
        // last step, after verification.
        await _transport.ApplyAsync(offered, packagePath, cancel).ConfigureAwait(false);
        return new UpdateOutcome { Verdict = verdict, Applied = true, AvailableVersion = offered.Version };
    }

    /// <summary>The longest a release may be held back on this machine before it is taken anyway.</summary>
    internal static readonly TimeSpan MostPatience = TimeSpan.FromDays(14);

    /// <summary>
    /// True when this machine may take <paramref name="offeredVersion"/> now.
    ///
    /// No published plan and an unreadable one are both "apply now" - the gate exists to
    /// spread a release out, and a client that cannot see the plan has no use for being told
    /// to contact the IT department about it.
    /// </summary>
    private async Task<bool> ThisMachinesTurnHasComeAsync(
        string channel, string offeredVersion, CancellationToken cancel, Withdrawal withdrawal)
    {
        string body;
        try
        {
            body = await _transport.FetchRolloutAsync(channel, cancel).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A plan that cannot be fetched never holds a release back. Cancellation still
            // propagates.
            _log("Could not read the rollout plan, so this release is not being held back: " + ex.Message);
            return true;
        }

        var plan = RolloutPlan.TryParse(body);
        if (plan is null)
        {
            return true;
        }

        var machine = _machineIdentity();
        if (plan.AllowsThisMachine(machine, offeredVersion))
        {
            return true;
        }

        // The cap is consulted last, so a machine already inside its band carries on taking it,
        // and only applies to a release the plan itself is withholding.
        if (plan.Percent > 0)
        {
            // The journal is asked for the first hold time of this version, given now as the value
            // to record if none exists yet. Held is therefore zero on the first hold, and the cap
            // is reached 14 days after that.
            var held = _now() - _rolloutHold.FirstHeldBack(offeredVersion, _now());
            if (held >= MostPatience)
            {
                _log(
                    $"Version {offeredVersion} has been held back on this machine for {held.TotalDays:0} days, longer than the {MostPatience.TotalDays:0}-day " +
                    $"cap, so it is being taken now. A rollout somebody started and did not finish must not strand a machine on an old build.");
                return true;
            }
        }

        // A release that was staged and has since been withdrawn is mentioned in the same line.
        var withdrawn = withdrawal.Happened
            ? withdrawal.Version is { Length: > 0 } version
                ? $" {version} was waiting to install and has been withdrawn, because the feed no longer offers it."
                : " An update downloaded earlier has been withdrawn, because the feed no longer offers it."
            : string.Empty;

        _log(
            $"Version {offeredVersion} has reached {plan.Percent}% of the fleet and this machine " +
            $"is at position {RolloutRing.SlotFor(machine, offeredVersion)}, so it waits." + withdrawn + " Nothing is wrong.");
        return false;
    }

    /// <summary>True when the value is a file name the package may be written under and nothing else.</summary>
    /// <remarks>
    /// Everything here is about where the file lands. The feed's file name becomes a path in
    /// the user's Local AppData folder.
    ///
    /// The signature is checked against the file's BYTES rather than its name, so this
    /// refuses a name rather than defends against one.
    /// </remarks>
    internal static bool IsAPlainFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        // These pass the character checks below but name the current or parent folder.
        if (fileName is "." or "..")
        {
            return false;
        }

        // An alternate data stream selector. "file.exe::$DATA" is a name the file system will
        // happily open as file.exe's default stream.
        if (fileName.Contains(':'))
        {
            return false;
        }

        // Path.GetInvalidFileNameChars includes both separators, so "a/b" and "a\b" stop here.
        if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return false;
        }

        // Trailing dot / space are stripped by Win32 path parsing, so "file.exe ." and
        // "file.exe." name the same file as "file.exe" while being different C# Strings.
        var last = fileName[^1];
        if (last is ' ' or '.')
        {
            return false;
        }

        // Reserved DOS device names. "NUL.exe" opens as the device, not a file.
        if (IsAReservedDeviceName(fileName))
        {
            return false;
        }

        // A final check that Path.GetFileName strips nothing, so any remaining path form is
        // refused.
        return string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal);
    }

    private static bool IsAReservedDeviceName(string fileName)
    {
        var device = fileName;
        var dot = device.IndexOf('.');
        if (dot >= 0)
        {
            // Only the part before the first dot counts, so "CON.tar.gz" and "con" are both
            // treated as the device.
            device = device[..dot];
        }

        var upper = device.ToUpperInvariant();

        if (upper is "CON" or "PRN" or "AUX" or "NUL")
        {
            return true;
        }

        // COM1 to COM9 and LPT1 to LPT9 are the only four-character names left. "COM0" and "COM10"
        // are allowed.
        if (upper.Length != 4)
        {
            return false;
        }

        return upper[0] switch
        {
            'C' => upper[1] == 'O' && upper[2] == 'M' && upper[3] is >= '1' and <= '9',
            'L' => upper[1] == 'P' && upper[2] == 'T' && upper[3] is >= '1' and <= '9',
            _ => false
        };
    }

    private void Discard(string packagePath)
    {
        try
        {
            if (File.Exists(packagePath))
            {
                File.Delete(packagePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"Could not delete the rejected package at {packagePath}: {ex.Message}");
        }
    }

    private static UpdateOutcome NotApplied(UpdateRejection reason, string detail, string? version = null) =>
        new()
        {
            Verdict = UpdateVerdict.Reject(reason, detail),
            Applied = false,
            AvailableVersion = version
        };

    /// <summary>
    /// Whether a withdrawal has happened, shared between the body that does the work and
    /// <see cref="CheckAndApplyAsync"/> which attaches it to the outcome - so the result
    /// reports it wherever in the body it landed.
    /// </summary>
    private sealed class Withdrawal
    {
        public bool Happened { get; set; }

        /// <summary>The release that was staged and has been withdrawn, if one was.</summary>
        public string? Version { get; set; }
    }
}
