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

    // This class hides the core log inside this namespace, so its writes are passed straight on.
    public static void Write(string message) => Zenrenor.Core.Diagnostics.CrashLog.Write(message);

    public static void Write(string message, Exception exception, string? path = null) =>
        Zenrenor.Core.Diagnostics.CrashLog.Write(message, exception, path);

    public static string RedactPath(string? path) => Zenrenor.Core.Diagnostics.CrashLog.RedactPath(path);
}
