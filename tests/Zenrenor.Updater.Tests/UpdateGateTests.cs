using System.Security.Cryptography;
using Zenrenor.Updater.Licensing;

namespace Zenrenor.Updater.Tests;

public class UpdateGateTests
{
    private const string App = "Zenrenor";

    /// <summary>
    /// Records whether a check and an apply reached the transport.
    /// </summary>
    private sealed class Transport : IUpdateTransport
    {
        public OfferedRelease? Offer { get; set; }
        public string PackagePath { get; set; } = "";
        public string? Signature { get; set; }
        public bool Applied { get; private set; }
        public bool Checked { get; private set; }

        public Task<OfferedRelease?> CheckAsync(string channel, CancellationToken cancel)
        {
            Checked = true;
            return Task.FromResult(Offer);
        }

        public Task<string?> DownloadAsync(OfferedRelease release, CancellationToken cancel) => Task.FromResult<string?>(PackagePath);
        public Task<string?> FetchSignatureAsync(OfferedRelease release, CancellationToken cancel) => Task.FromResult(Signature);

        public Task ApplyAsync(OfferedRelease release, string verifiedPackagePath, CancellationToken cancel)
        {
            Applied = true;
            return Task.CompletedTask;
        }

        public Task StageOnExitAsync(OfferedRelease release, string verifiedPackagePath, CancellationToken cancel) => Task.CompletedTask;
        public bool CancelStagedApply(OfferedRelease? stillOffered) => false;
        public string? StagedVersion => null;
    }

    private sealed class Policy(UpdatePolicy policy) : IUpdatePolicySource
    {
        public UpdatePolicy Read() => policy;
    }

    /// <summary>
    /// A release of 2.0.0 offered to a running 1.0.0, signed with a key made here, then bent by
    /// <paramref name="scenario"/> into the case under test.
    /// </summary>
    [Theory]
    [InlineData("genuine", UpdateRejection.None)]
    [InlineData("unsigned", UpdateRejection.Unsigned)]
    [InlineData("tampered", UpdateRejection.HashMismatch)]
    [InlineData("wrong channel", UpdateRejection.WrongChannel)]
    [InlineData("wrong version", UpdateRejection.WrongVersion)]
    [InlineData("replay", UpdateRejection.Replay)]
    [InlineData("other app", UpdateRejection.WrongApp)]
    [InlineData("not our key", UpdateRejection.NotSignedByPinnedKey)]
    [InlineData("no key pinned", UpdateRejection.NoPinnedKey)]
    [InlineData("updates off", UpdateRejection.UpdatesDisabled)]
    [InlineData("msi install", UpdateRejection.ManagedInstall)]
    [InlineData("path as file name", UpdateRejection.UnsafeFileName)]
    public async Task GateAppliesOnlyAGenuineNewerReleaseForThisChannel(string scenario, UpdateRejection expected)
    {
        // A fresh P-384 key per run. The signature below uses SHA-384 with fixed-width r and s
        // rather than DER.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var package = Path.Combine(Directory.CreateTempSubdirectory("upd-").FullName, "Zenrenor-2.0.0-full.nupkg");
        File.WriteAllBytes(package, "release payload"u8.ToArray());

        var offered = new OfferedRelease { AppId = App, Channel = "stable", Version = "2.0.0", FileName = Path.GetFileName(package) };
        var signed = new UpdateManifest
        {
            AppId = App, Channel = "stable", Version = "2.0.0", FileName = offered.FileName,
            Size = new FileInfo(package).Length, Sha256 = PinnedKeyVerifier.Sha256Hex(package),
        };
        var running = "1.0.0";
        var policy = new UpdatePolicy();
        var mode = InstallMode.SelfUpdating;
        IReadOnlyList<string> keys = [Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())];

        switch (scenario)
        {
            // The rewrite keeps the same length, so the size still matches and only the hash
            // differs.
            case "tampered": File.WriteAllBytes(package, "RELEASE PAYLOAD"u8.ToArray()); break;
            case "wrong channel": signed = signed with { Channel = "beta" }; break;
            case "wrong version": signed = signed with { Version = "1.9.0" }; break;
            // The running version already equals the offer, so the offer is not newer.
            case "replay": running = "2.0.0"; break;
            case "other app": signed = signed with { AppId = "SomeoneElse" }; break;
            // The default pinned keys do not include the key made here.
            case "not our key": keys = PinnedUpdateKeys.Default; break;
            case "no key pinned": keys = []; break;
            case "updates off": policy = policy with { Enabled = false }; break;
            case "msi install": mode = InstallMode.Msi; break;
            // Only the offered name changes. The signed manifest keeps the plain name.
            case "path as file name": offered = offered with { FileName = "../" + offered.FileName }; break;
        }

        // Signing happens after the scenario edits, so a changed manifest still carries a valid
        // signature and is refused on its content.
        var bytes = signed.ToCanonicalBytes();
        var transport = new Transport
        {
            Offer = offered,
            PackagePath = package,
            Signature = scenario == "unsigned" ? null : new UpdateSignature
            {
                Algorithm = UpdateSignature.RequiredAlgorithm,
                KeyId = "test",
                Manifest = Convert.ToBase64String(bytes),
                Signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA384, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)),
            }.ToJson(),
        };
        var gate = new SignedUpdateGate(transport, new PinnedKeyVerifier(keys), new Policy(policy), () => mode, () => running);

        var outcome = await gate.CheckAndApplyAsync(App);

        Assert.Equal(expected, outcome.Verdict.Rejection);
        Assert.Equal(expected == UpdateRejection.None, outcome.Verdict.IsApproved);
        Assert.Equal(expected == UpdateRejection.None, transport.Applied);
        // With updates disabled, the gate stops before asking the transport. Every other case
        // checks.
        Assert.Equal(scenario != "updates off", transport.Checked);
        if (expected is UpdateRejection.HashMismatch or UpdateRejection.WrongChannel)
            Assert.False(File.Exists(package)); // a rejected download is not left to be applied later
    }

    [Fact]
    public void LicenceFilePresentIsRefusedBecauseNoLicenceKeyIsPinned()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("lic-").FullName, "licence.json");

        // Checked before the file exists, so the result is Absent with no verdict.
        var absent = LicenceSeam.Check(path);
        // The manifest and signature contents are never judged. With no licence key pinned, the
        // verdict is NoPinnedKey.
        File.WriteAllText(path, new SignedLicence { Algorithm = SignedLicence.RequiredAlgorithm, Manifest = "AA==", Signature = "AA==" }.ToJson());
        var present = LicenceSeam.Check(path);

        Assert.Equal(LicencePresence.Absent, absent.Presence);
        Assert.Null(absent.Verdict);
        Assert.Equal(LicencePresence.Present, present.Presence);
        Assert.False(present.Verdict!.IsApproved);
        Assert.Equal(LicenceRejection.NoPinnedKey, present.Verdict.Rejection);
        Assert.Empty(PinnedLicenceKeys.Default);
    }
}
