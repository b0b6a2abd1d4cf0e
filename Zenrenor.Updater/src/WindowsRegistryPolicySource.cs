using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Zenrenor.Updater;

/// <summary>
/// The update policy as Windows holds it: an organisation's policy under either hive wins and
/// locks the choice; otherwise the person's own answer to the startup prompt; otherwise the
/// defaults.
/// </summary>
/// <remarks>
/// Reads the same keys <see cref="WindowsUpdatePreference"/> writes.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryPolicySource : IUpdatePolicySource
{
    internal const string PolicyKeyPath = "SOFTWARE\\Policies\\Fabrikam Works\\Quickframe";
    internal const string PreferenceKeyPath = "SOFTWARE\\Fabrikam Works\\Quickframe";

    private readonly string _policyKeyPath;
    private readonly string _preferenceKeyPath;

    public WindowsRegistryPolicySource()
        : this(PolicyKeyPath, PreferenceKeyPath)
    {
    }

    /// <summary>Tests point this at keys of their own.</summary>
    internal WindowsRegistryPolicySource(string policyKeyPath, string preferenceKeyPath)
    {
        _policyKeyPath = policyKeyPath;
        _preferenceKeyPath = preferenceKeyPath;
    }

    public UpdatePolicy Read()
    {
        try
        {
            string? channel = null;
            string? feed = null;
            // Machine policy before user policy; the first hive that sets a value gives it.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var policy = hive.OpenSubKey(_policyKeyPath);
                if (policy is null)
                {
                    continue;
                }

                channel ??= policy.GetValue("UpdateChannel") as string;
                feed ??= policy.GetValue("UpdateFeed") is string f && !string.IsNullOrWhiteSpace(f)
                    ? Environment.ExpandEnvironmentVariables(f)
                    : null;
                // Only a DWORD counts, as it does for WindowsUpdatePreference.HasBeenAnswered.
                if (policy.GetValue("UpdatesEnabled") is int enabled)
                {
                    return new UpdatePolicy
                    {
                        Enabled = enabled != 0,
                        Channel = UpdateChannels.Normalise(channel ?? ReadPreferenceChannel()),
                        Source = "policy",
                        IsLockedByPolicy = true,
                        FeedUrl = feed ?? UpdateService.DefaultFeed,
                    };
                }
            }

            using var preference = Registry.CurrentUser.OpenSubKey(_preferenceKeyPath);
            var answered = preference?.GetValue("UpdatesEnabled") as int?;
            return new UpdatePolicy
            {
                Enabled = answered is not 0,
                Channel = UpdateChannels.Normalise(channel ?? preference?.GetValue("UpdateChannel") as string),
                Source = answered is null ? "default" : "user preference",
                FeedUrl = feed ?? UpdateService.DefaultFeed,
            };
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException ||
            ex is System.Security.SecurityException ||
            ex is IOException)
        {
            // An unreadable registry leaves the defaults in force.
            return new UpdatePolicy { FeedUrl = UpdateService.DefaultFeed };
        }
    }

    private string? ReadPreferenceChannel()
    {
        using var preference = Registry.CurrentUser.OpenSubKey(_preferenceKeyPath);
        return preference?.GetValue("UpdateChannel") as string;
    }
}
