using System;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Zenrenor.Updater;

/// <summary>
/// Where a person's recorded answer to the startup prompt is kept on Windows.
/// </summary>
/// <remarks>
/// Writes go to CurrentUser only. A policy value under either hive also counts
/// as an answer.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class WindowsUpdatePreference
{
    /// <summary>
    /// Writes a person's answer to the startup prompt and returns whether it was recorded.
    /// </summary>
    /// <param name="enabled">Whether automatic updates are permitted.</param>
    /// <param name="channel">
    /// An explicit channel choice to record alongside it, or null to leave the chosen channel
    /// untouched.
    /// </param>
    public static bool Write(bool enabled, string? channel = null, Action<string>? log = null) =>
        Write("SOFTWARE\\Fabrikam Works\\Quickframe", enabled, channel, log);

    /// <summary>
    /// The write, factored over the key path so the round trip can be exercised without
    /// standing in for the real one. <paramref name="log"/> is where the operator learns
    /// that what they chose did not take effect, rather than being told that it had.
    /// </summary>
    internal static bool Write(string preferenceKeyPath, bool enabled, string? channel, Action<string>? log)
    {
        try
        {
            // CreateSubKey opens the key if present and creates it otherwise, so the first answer
            // also creates the key.
            using var preference = Registry.CurrentUser.CreateSubKey(preferenceKeyPath, writable: true);
            if (preference is null)
            {
                log?.Invoke("Could not open this user's Quickframe settings key, so the update choice was not saved.");
                return false;
            }

            // Stored as a DWord so that HasBeenAnswered, which accepts only an int value,
            // recognises it.
            preference.SetValue("UpdatesEnabled", enabled ? 1 : 0, RegistryValueKind.DWord);

            // A null channel leaves any earlier recorded channel in place rather than clearing it.
            if (channel is not null)
            {
                preference.SetValue("UpdateChannel", UpdateChannels.Normalise(channel), RegistryValueKind.String);
            }

            return true;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException ||
            ex is System.Security.SecurityException ||
            ex is System.IO.IOException
        )
        {
            log?.Invoke($"Could not save the update choice: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Whether anyone - the person at the keyboard or the organisation - has already made
    /// the choice, which is the only thing that should silence the startup prompt.
    /// </summary>
    public static bool HasBeenAnswered() =>
        HasBeenAnswered("SOFTWARE\\Policies\\Fabrikam Works\\Quickframe", "SOFTWARE\\Fabrikam Works\\Quickframe");

    internal static bool HasBeenAnswered(string policyKeyPath, string preferenceKeyPath)
    {
        try
        {
            // Machine policy is checked before user policy, though either one answers the
            // question.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var policy = hive.OpenSubKey(policyKeyPath);
                // A value of any other registry type, such as a string, does not count as an
                // answer.
                if (policy?.GetValue("UpdatesEnabled") is int)
                {
                    return true;
                }
            }

            using var preference = Registry.CurrentUser.OpenSubKey(preferenceKeyPath);
            // Both 0 and 1 count as answered; only the value's presence and type matter here.
            return preference?.GetValue("UpdatesEnabled") is int;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException ||
            ex is System.Security.SecurityException ||
            ex is System.IO.IOException
        )
        {
            // An unreadable registry counts as unanswered.
            return false;
        }
    }
}
