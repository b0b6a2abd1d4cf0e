using Microsoft.Win32;

namespace Zenrenor.Updater;

/// <summary>
/// Works out how this copy of Snap was installed, so the right updater is used instead of two
/// updaters fighting over approximately the same files.
/// </summary>
/// <remarks>
/// Installing the MSI <i>over</i> a Squirrel install does not remove or disable the app's Squirrel
/// hooks, so the robust test is the one Squirrel's own code runs: look for <c>Update.exe</c> in the
/// parent of the exe's <c>current</c> directory. <c>%LocalAppData%\180D Snap\Update.exe</c> is the
/// wrong place to look: MITERIO-Connect also lives under <c>%LocalAppData%\180D Snap</c>, so its
/// presence there proves only that the folder is shared, not that <i>this</i> app is what is
/// installed in it.
/// </remarks>
public static class InstallModeDetector
{
    internal const string MarkerKeyPath = @"SOFTWARE\garsaLor\MITERIO Snap";
    internal const string MarkerValueName = "InstallSource";

    /// <summary>
    /// Only the literal value "msi" counts as the marker. Machine-wide is read before per-user, and
    /// either one is enough.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static InstallMode Detect(string executablePath) =>
        DetectCore(
            executablePath,
            () => ReadMarker(Registry.LocalMachine) == "msi"
               || ReadMarker(Registry.CurrentUser) == "msi");

    /// <summary>Seams out the registry so the whole decision tree is testable on any OS.</summary>
    internal static InstallMode DetectCore(string executablePath, Func<bool> msiMarkerPresent)
    {
        var directory = Path.GetDirectoryName(executablePath);
        // Squirrel-style layouts put the exe in "current" with Update.exe one level up. A folder
        // with a different name never counts, even when Update.exe sits beside the exe.
        if (directory is not null
            && string.Equals(Path.GetFileName(directory), "current", StringComparison.OrdinalIgnoreCase))
        {
            var appDir = Path.GetDirectoryName(directory);
            if (appDir is not null && File.Exists(Path.Combine(appDir, "Update.exe")))
            {
                return InstallMode.SelfUpdating;
            }
        }

        // Checked only after the self-updating layout fails, so a leftover MSI marker cannot take
        // over an install that is still hooked to Update.exe.
        if (msiMarkerPresent())
        {
            return InstallMode.WindowsInstaller;
        }

        // Neither an Update.exe layout nor an MSI marker was found, so no updater applies.
        return InstallMode.Development;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadMarker(RegistryKey root)
    {
        using RegistryKey? key = root.OpenSubKey(MarkerKeyPath);
        // A missing key or a value that is not a string both read as null, which is not "msi".
        return key?.GetValue(MarkerValueName) as string;
    }
}
