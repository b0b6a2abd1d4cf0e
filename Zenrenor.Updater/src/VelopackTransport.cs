using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Zenrenor.Updater;

/// <summary>
/// Reads the feed that Velopack actually consumes. This is the delivery and
/// install mechanism, but it is not treated as a trust boundary because the
/// publisher is unsigned.
/// </summary>
public sealed partial class VelopackTransport : IUpdateTransport, System.IDisposable
{
    private readonly string _feedUrl;
    private readonly System.Net.Http.HttpClient _http;
    private readonly bool _ownsHttpClient;
    private LocatingUpdateManager? _manager;
    private UpdateInfo? _lastCheck;

    /// <summary>
    /// Subclassed only to reach the protected Locator, which DownloadAsync needs to find the
    /// packages directory.
    /// </summary>
    private sealed class LocatingUpdateManager(string urlOrPath, UpdateOptions options)
        : UpdateManager(urlOrPath, options, null)
    {
                public IVelopackLocator PackageLocator => Locator;
    }

    /// <summary>
    /// What the installation's own Velopack locator says about where its
    /// packages live and which of them it is still prepared to hand out.
    /// </summary>
    internal readonly record struct PackageFolder(string? Directory, IReadOnlyCollection<string> KeepFileNames);

    /// <summary>
    /// Static, so the staged state is shared by every transport in the process and guarded by
    /// _stagedGate.
    /// </summary>
    private static string? _stagedOnExitVersion;
    /// <summary>
    /// The local package that is currently staged to take effect at the next exit.
    /// </summary>
    private static string? _stagedOnExitPackagePath;
    private static readonly System.Object _stagedGate = new();

    /// <summary>
    /// No local locator exists when nothing has been installed, which is the
    /// legitimate state of a tray that found no installation and therefore had
    /// no staged update to abandon either.
    /// </summary>
    internal static System.Func<PackageFolder> WherePackagesLive = InstalledPackageFolder;

    /// <summary>
    /// Never throws; every failure becomes an empty folder, which makes the sweep remove nothing.
    /// </summary>
    private static PackageFolder InstalledPackageFolder()
    {
        try
        {
            if (!VelopackLocator.IsCurrentSet)
            {
                return new PackageFolder(null, System.Array.Empty<string>());
            }

            IVelopackLocator locator = VelopackLocator.Current;
            var installed = locator.CurrentlyInstalledVersion;
            // Only packages whose version equals the installed one are kept; with no installed
            // version nothing is exempt by version.
            var keep = installed is null
                ? System.Array.Empty<string>()
                : locator.GetLocalPackages()
                    .Where(asset => asset.Version == installed)
                    .Select(asset => asset.FileName)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToArray();

            return new PackageFolder(locator.PackagesDir, keep);
        }
        catch (System.Exception)
        {
            // The sweep is opportunistic tidying. A locator Velopack could not resolve on this
            // machine is not a reason to fail a settle after it has already succeeded.
            return new PackageFolder(null, System.Array.Empty<string>());
        }
    }

    /// <summary>
    /// Deletes any <c>.nupkg</c> left in the packages folder that nothing is still offering.
    /// </summary>
    /// <remarks>
    /// <paramref name="stillOfferedFileName"/> exempts the one package an installation is
    /// committed to installing at the next exit. Packages of the installed version are kept too.
    /// </remarks>
    internal static int SweepStalePackages(PackageFolder folder, string? stillOfferedFileName, System.Action<string>? log)
    {
        var directory = folder.Directory;
        // A missing or empty directory means there is nothing to sweep, returning zero rather than
        // failing.
        if (directory is null || directory.Length <= 0 || !Directory.Exists(directory))
        {
            return 0;
        }

        string[] packages;
        try
        {
            // Top level only, so packages in subfolders are never deleted.
            packages = Directory.GetFiles(directory, "*.nupkg", SearchOption.TopDirectoryOnly);
        }
        catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
        {
            log?.Invoke($"The update folder could not be read, so nothing was withdrawn: {ex.Message}");
            return 0;
        }

        var removed = 0;
        foreach (var path in packages)
        {
            var name = Path.GetFileName(path);

            // Checked for the name the caller passes, which is the name the offer was downloaded
            // under. Do not widen this exemption.
            if (stillOfferedFileName is { Length: > 0 } committed
                && string.Equals(name, committed, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Both exemptions compare case-insensitively, matching Windows file name rules.
            if (folder.KeepFileNames.Any(keep => string.Equals(keep, name, System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            try
            {
                File.Delete(path);
                removed++;
                log?.Invoke($"Withdrew {name}, which nothing on this machine is still offering.");
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
                // A file held open elsewhere is left for a later sweep.
                log?.Invoke($"{name} could not be withdrawn: {ex.Message}");
            }
        }

        // Counts only files actually deleted; skipped and undeletable files are not included.
        return removed;
    }

    public VelopackTransport(string feedUrl, System.Net.Http.HttpClient? http = null)
    {
        // Trailing slashes are trimmed so that URLs built as feed plus slash plus name never carry
        // a double slash.
        _feedUrl = feedUrl.TrimEnd('/');
        // Only a client created here is disposed; a client passed in stays owned by the caller.
        _ownsHttpClient = http is null;
        _http = http ?? new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(30) };
    }

    public Task<OfferedRelease?> CheckAsync(string channel, CancellationToken cancel)
    {
        // Each check replaces the manager, so download, apply and stage act on the most recent
        // check only.
        _manager = new LocatingUpdateManager(_feedUrl, new UpdateOptions
        {
            ExplicitChannel = channel,
            AllowVersionDowngrade = false,
        });

        return CheckCoreAsync(channel, cancel);
    }

    private async Task<OfferedRelease?> CheckCoreAsync(string channel, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();

        // The token is checked only before the call; Velopack's check itself is not given it.
        var result = await _manager!.CheckForUpdatesAsync().ConfigureAwait(false);

        _lastCheck = result;
        // Null means no newer release on this channel, so nothing is offered.
        if (_lastCheck is null)
        {
            return null;
        }

        var target = _lastCheck.TargetFullRelease;

        return new OfferedRelease
        {
            AppId = _manager.AppId ?? string.Empty,
            Channel = channel,
            Version = target.Version.ToString(),
            FileName = target.FileName,
            AdvertisedSha256 = target.SHA256,
        };
    }

    public async Task<string?> DownloadAsync(OfferedRelease release, CancellationToken cancel)
    {
        if (_manager is null || _lastCheck is null)
        {
            throw new System.InvalidOperationException("CheckAsync has to run before DownloadAsync.");
        }

        // Resolve the file Velopack actually names.
        await _manager.DownloadUpdatesAsync(_lastCheck, null, cancel).ConfigureAwait(false);

        var packages = _manager.PackageLocator.PackagesDir
            ?? throw new System.InvalidOperationException(
                "Velopack downloaded an update but could not say where, so there is nothing to verify.");

        // The path is built from the name the last check targeted, not from the release argument.
        return System.IO.Path.Combine(packages, _lastCheck.TargetFullRelease.FileName);
    }

    /// <summary>
    /// An HTTPS feed is URL space, not a directory we can read.
    /// </summary>
    // Compared case-insensitively, because both spellings appear in real configuration.
    private bool IsDirectoryFeed =>
        !_feedUrl.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) &&
        !_feedUrl.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase);

    public async Task<string?> FetchSignatureAsync(OfferedRelease release, CancellationToken cancel)
    {
        if (IsDirectoryFeed)
        {
            var path = Path.Combine(_feedUrl, release.FileName + ".sig");
            if (!File.Exists(path))
            {
                return null;
            }

            // A detached signature is a few hundred bytes. Checked before anything is read so a
            // multi-gigabyte file left in the feed folder cannot become our memory.
            if (new FileInfo(path).Length > UpdateSignature.MaxSignatureJsonLength)
            {
                return null;
            }

            // The file can change between the size check and the read; the parser's own length
            // check still applies afterwards.
            return await File.ReadAllTextAsync(path, cancel).ConfigureAwait(false);
        }

        var url = $"{_feedUrl}/{release.FileName}.sig";

        // 404 means there is no signature, which must read as "refuse" rather than
        // as an error, and as distinct from a signature that exists but does not check.
        //
        // Capped in two ways, because this is read before the signature's own checks run:
        // the declared length and the bytes actually received.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        // A missing Content-Length skips this check, leaving the streaming cap below as the only
        // limit.
        if (response.Content.Headers.ContentLength is { } declared && declared > UpdateSignature.MaxSignatureJsonLength)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var bounded = new MemoryStream();
        var buffer = new byte[8192];
        int read;

        while ((read = await stream.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
        {
            bounded.Write(buffer, 0, read);
            // Checked after each write, so memory use peaks at the cap plus one buffer, about 64
            // KiB plus 8 KiB.
            if (bounded.Length > UpdateSignature.MaxSignatureJsonLength)
            {
                return null;
            }
        }

        // Any bytes that are not valid UTF-8 are replaced rather than rejected; the signature
        // parse decides validity.
        return Encoding.UTF8.GetString(bounded.ToArray());
    }

    public async Task<string?> FetchRolloutAsync(string channel, CancellationToken cancel)
    {
        // Rollout files share the 4096-byte cap on both the folder and HTTP paths.
        var file = RolloutPlan.FileNameFor(channel);

        try
        {
            if (IsDirectoryFeed)
            {
                var path = Path.Combine(_feedUrl, file);
                if (!File.Exists(path))
                {
                    return null;
                }

                if (new FileInfo(path).Length > RolloutPlan.MaxJsonLength)
                {
                    return null;
                }

                return await File.ReadAllTextAsync(path, cancel).ConfigureAwait(false);
            }

            using var response = await _http.GetAsync($"{_feedUrl}/{file}", HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            if (response.Content.Headers.ContentLength is { } declared && declared > RolloutPlan.MaxJsonLength)
            {
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            using var bounded = new MemoryStream();
            var buffer = new byte[4096];
            int read;

            while ((read = await stream.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                bounded.Write(buffer, 0, read);
                if (bounded.Length > RolloutPlan.MaxJsonLength)
                {
                    return null;
                }
            }

            return Encoding.UTF8.GetString(bounded.ToArray());
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // Rollout is advisory. Failing closed on it would hold an
            // otherwise-verified update behind a wire problem.
            return null;
        }
    }

    public Task ApplyAsync(OfferedRelease release, string verifiedPackagePath, CancellationToken cancel)
    {
        if (_manager is null || _lastCheck is null)
        {
            throw new System.InvalidOperationException("Nothing has been checked, so there is nothing to apply.");
        }

        // verifiedPackagePath is the one the engine confirmed; it is not passed on
        // to Velopack, which applies the release from its own package directory.
        _manager.ApplyUpdatesAndRestart(_lastCheck.TargetFullRelease);

        // Return immediately; the caller is expected to close and let the new
        // version start. Awaiting an app exit would keep this updater alive.
        return Task.CompletedTask;
    }

    public Task StageOnExitAsync(OfferedRelease release, string verifiedPackagePath, CancellationToken cancel)
    {
        if (_manager is null || _lastCheck is null)
        {
            throw new System.InvalidOperationException("Nothing has been checked, so there is nothing to stage.");
        }

        lock (_stagedGate)
        {
            // Staging the same version twice is a no-op, so repeated exit handling does not queue
            // a second apply.
            if (string.Equals(_stagedOnExitVersion, release.Version, System.StringComparison.Ordinal))
            {
                return Task.CompletedTask;
            }

            // Stages the already-downloaded, verified package only, silently and without a restart.
            _manager.WaitExitThenApplyUpdates(_lastCheck.TargetFullRelease, silent: true, restart: false);
            // Recorded only after the Velopack call returns, so a throw from it leaves nothing
            // marked as staged.
            _stagedOnExitVersion = release.Version;
            _stagedOnExitPackagePath = verifiedPackagePath;
        }
        return Task.CompletedTask;
    }

    /// <summary>The version currently staged to apply at the next clean exit, or null.</summary>
    public static string? StagedOnExitVersion => _stagedOnExitVersion;

    /// <summary>The version currently staged to apply at the next clean exit, or null.</summary>
    public string? StagedVersion => _stagedOnExitVersion;

    /// <summary>
    /// Attempts to withdraw a "next exit" commitment.
    /// </summary>
    /// <param name="stillOffered">
    /// The offer that is negotiating again. When it is the one staged, the staged package is the
    /// one it found and is exactly what should apply.
    /// </param>
    public bool CancelStagedApply(OfferedRelease? stillOffered) =>
        CancelStagedApply(stillOffered, log: null);

    /// <summary>
    /// Test hooks take the same lock as staging so they cannot interleave with a real stage.
    /// </summary>
    internal static void RememberStagedForTest(string version, string packagePath)
    {
        lock (_stagedGate)
        {
            _stagedOnExitVersion = version;
            _stagedOnExitPackagePath = packagePath;
        }
    }

    internal static void ForgetStagedForTest()
    {
        lock (_stagedGate)
        {
            _stagedOnExitVersion = null;
            _stagedOnExitPackagePath = null;
        }
    }

    public void Dispose()
    {
        // An injected client is left open for its owner.
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }
}
