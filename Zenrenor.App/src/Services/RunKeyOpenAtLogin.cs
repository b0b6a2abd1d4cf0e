using System.Security;
using Zenrenor.Core.Diagnostics;

namespace Zenrenor.App.Services;

/// <summary>
/// Open at login, through the only mechanism that needs no administrator rights and is
/// removed by the installer: a per-user Run value.
/// </summary>
/// <remarks>
/// <para>
/// The value name never changes. Renaming it would leave every existing copy with a
/// Run entry pointing at an executable that is gone.
/// </para>
/// <para>
/// The value contains a full path because the process at logon has no working
/// directory and Windows will not resolve a bare file name. That is why
/// <see cref="CommandLine"/> is quoted.
/// </para>
/// <para>
/// <see cref="Status"/> does not trust the value alone: Explorer's Startup-app list can
/// disable a value and leave it in place. The value's presence is a request, so the
/// default cannot overwrite a disabled startup choice.
/// </para>
/// </remarks>
public sealed class RunKeyOpenAtLogin
{
    /// <summary>
    /// Renaming this constant would orphan the Run values already written by installed copies.
    /// </summary>
    public const string ValueName = "ScreenSnip";

    private readonly IRunKey _key;
    private readonly string _executablePath;

    /// <param name="executablePath">The resolved, canonical path.</param>
    public RunKeyOpenAtLogin(IRunKey key, string executablePath)
    {
        ArgumentNullException.ThrowIfNull(key);
        // An empty path would write a Run value of just quotes and the flag, which Windows could
        // not launch.
        ArgumentException.ThrowIfNullOrEmpty(executablePath);
        _key = key;
        _executablePath = executablePath;
    }

    /// <summary>The value this copy would write.</summary>
    public string CommandLine => $"\"{_executablePath}\" --tray";

    /// <summary>
    /// Read the Run value only. Never writes, so calling this on every launch is safe, and the
    /// first-run default lives in <see cref="CheckDefault"/> where its side effect is visible.
    /// </summary>
    public OpenAtLoginState Status()
    {
        var value = _key.Read();
        if (value is null || value.Length == 0)
            return OpenAtLoginState.Off;

        // A value that is present but disabled in Startup apps still counts as Off, since Windows
        // will not run it at sign-in.
        return _key.DisabledInStartupApps() ? OpenAtLoginState.Off : OpenAtLoginState.On;
    }

    /// <summary>
    /// What should happen by default on first run. Opens the background app by default
    /// rather than needing a separate choice made before the product can be used.
    /// </summary>
    /// <remarks>
    /// The absence of a value is indistinguishable from "the user turned it off", so it
    /// defaults to On only when neither the Run value nor a Startup-apps Disabled choice
    /// exists. A user who has disabled it, in either place, is never switched back on by
    /// an update or a reinstall.
    /// </remarks>
    public OpenAtLoginDefaultCheck CheckDefault()
    {
        var value = _key.Read();
        // TurnOn only when both the value is missing or empty and no Startup-apps Disabled choice
        // exists; either one alone counts as a decision already made.
        if (value is null or { Length: 0 } && !_key.DisabledInStartupApps())
            return OpenAtLoginDefaultCheck.TurnOn;

        return OpenAtLoginDefaultCheck.AlreadyDecided;
    }

    public PlatformActionResult Set(bool enabled)
    {
        try
        {
            if (enabled)
            {
                // The value is written before the Disabled mark is cleared, so a failure on the
                // clear still leaves the request recorded.
                _key.Write(CommandLine);
                // Without clearing the Startup-apps mark, the value would be written but Windows
                // would still skip it, and Status would keep saying Off.
                if (_key.DisabledInStartupApps()) _key.ClearStartupAppsDisabled();
                return PlatformActionResult.Ok("ScreenSnip will open when you sign in to Windows.");
            }

            // Turning off both deletes the value and marks it disabled, so CheckDefault sees
            // AlreadyDecided and never turns it back on.
            _key.Delete();
            _key.MarkDisabledInStartupApps();
            return PlatformActionResult.Ok("ScreenSnip will no longer open when you sign in.");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            // Only the message is logged, and only access, security and I/O failures are caught;
            // anything else propagates.
            CrashLog.Write($"The Run value could not be {(enabled ? "written" : "removed")}: {e.Message}");
            return PlatformActionResult.Fail("Windows did not accept the change.");
        }
    }
}
