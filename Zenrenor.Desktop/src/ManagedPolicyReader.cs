using Microsoft.Win32;
using Zenrenor.App;
using Zenrenor.App.Services;
using Zenrenor.Updater;

namespace Zenrenor.Desktop;

/// <summary>
/// Reads managed policy from the Windows registry.
/// </summary>
internal static class ManagedPolicyReader
{
    internal const string PolicyKeyPath = @"SOFTWARE\Policies\garsaLor\jaldaRex";

    public static ManagedPolicy Read() => Read(PolicyKeyPath);

    /// <summary>
    /// Tests point this at a key of their own instead of the real policy path,
    /// which this process has no business creating on a developer's machine.
    /// </summary>
    internal static ManagedPolicy Read(string keyPath)
    {
        try
        {
            // HKLM before HKCU: policy written machine-wide wins over anything a
            // user could have set.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var key = hive.OpenSubKey(keyPath);
                // A hive without the key falls through to the next; if neither has it, the result
                // is ManagedPolicy.None.
                if (key is null) continue;

                var storage     = key.GetValue("StorageFolder")        as string;
                var locked       = key.GetValue("StorageFolderLocked");
                var rollingAllowed = key.GetValue("RollingBufferAllowed");
                var takeover    = key.GetValue("PrintScreenTakeover");
                var fleetBeacon  = key.GetValue("FleetBeaconFolder") as string;
                var piiLocked    = key.GetValue("PiiGateLocked");
                var updateChannel = key.GetValue("UpdateChannel") as string;

                // A key holding none of these values carries no policy; any one
                // of them on its own is enough to return it.
                if (storage is null && locked is null && rollingAllowed is null &&
                    takeover is null && fleetBeacon is null && piiLocked is null &&
                    updateChannel is null)
                    continue;

                // Only the first hive holding any value is used; the values are never merged
                // across hives.
                return new ManagedPolicy
                {
                    // Registry strings come back unexpanded.
                    StorageFolder       = string.IsNullOrWhiteSpace(storage) ? null : Environment.ExpandEnvironmentVariables(storage),
                    StorageFolderLocked = locked is int l && l != 0,
                    RollingBufferAllowed = rollingAllowed is not int r || r != 0,
                    // Absent means leave it, not "off".
                    PrintScreenTakeover = takeover is int t ? t != 0 : null,
                    FleetBeaconFolder = string.IsNullOrWhiteSpace(fleetBeacon) ? null : Environment.ExpandEnvironmentVariables(fleetBeacon),
                    PiiGateLocked     = piiLocked is int p && p != 0,
                    UpdateChannel = UpdateChannels.Normalise(updateChannel),
                };
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                     or IOException or UnauthorizedAccessException)
        {
            // No access to the key means no policy for us; fail to no-policy.
        }

        return ManagedPolicy.None;
    }

    /// <summary>
    /// The policy with the given update settings folded in: whether updates are
    /// enabled, whether that is locked by policy, the feed address and the channel.
    /// </summary>
    public static ManagedPolicy WithUpdateState(this ManagedPolicy policy, UpdatePolicy update) =>
        policy with
        {
            UpdatesEnabled        = update.Enabled,
            UpdatesLockedByPolicy = update.IsLockedByPolicy,
            UpdateFeedAddress      = update.FeedUrl,
            UpdateChannel       = update.Channel,
        };
}
