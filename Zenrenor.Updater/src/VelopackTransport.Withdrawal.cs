namespace Zenrenor.Updater;

public sealed partial class VelopackTransport
{
    /// <summary>
    /// Withdraws the staged apply unless <paramref name="stillOffered"/> is the release staged,
    /// and sweeps the packages nothing still offers. True when anything was withdrawn.
    /// </summary>
    internal bool CancelStagedApply(OfferedRelease? stillOffered, System.Action<string>? log)
    {
        lock (_stagedGate)
        {
            // The staged release is still the one on offer, so it is exactly what should apply.
            if (_stagedOnExitVersion is not null
                && string.Equals(_stagedOnExitVersion, stillOffered?.Version, System.StringComparison.Ordinal))
            {
                return false;
            }

            var hadStaged = _stagedOnExitVersion is not null;
            _stagedOnExitVersion = null;
            _stagedOnExitPackagePath = null;

            // Removing the package is what stops the waiting apply: it finds nothing to install.
            // Swept under the lock so a stage cannot land between the clear and the sweep.
            var removed = SweepStalePackages(WherePackagesLive(), stillOffered?.FileName, log);
            return hadStaged || removed > 0;
        }
    }
}
