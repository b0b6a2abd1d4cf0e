using Zenrenor.App.Services;

namespace Zenrenor.Desktop;

/// <summary>
/// The desktop host's installation of the crash log. <see cref="CrashFiles"/> is the whole mechanism; the host
/// supplies the update channel the managed policy sets.
/// </summary>
internal static class CrashLog
{
    public static string Folder => CrashFiles.Folder;

    /// <summary>
    /// The channel is read through a delegate, so it is taken from the policy when a crash file is
    /// written, not once at install.
    /// </summary>
    public static void Install() => CrashFiles.Install(() => ManagedPolicyReader.Read().UpdateChannel);
}
