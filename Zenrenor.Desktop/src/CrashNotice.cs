using System.Runtime.InteropServices;
using System.Threading;

namespace Zenrenor.Desktop;

/// <summary>
/// Makes a crash visible: an unhandled exception shows a message that says where the crash log was saved.
/// <para>
/// Logging and reporting do not change, so diagnostics keep flowing.
/// </para>
/// </summary>
internal static class CrashNotice
{
    private const uint MbOk = 0x00000000u;
    private const uint MbIconError = 0x00000010u;
    private const uint MbSystemModal = 0x00001000u;

    /// <summary>
    /// Shows the notice when an exception goes unhandled.
    /// </summary>
    public static void Install() => AppDomain.CurrentDomain.UnhandledException += (_, _) => Show();

    internal static string Message() =>
        "ScreenSnip has stopped unexpectedly.\n\n"
        + $"The details were saved to:\n{Zenrenor.Core.Diagnostics.CrashLog.CurrentFile}\n\n"
        + "If you are reporting this, attach that file. Nothing is sent anywhere on its own.";

    /// <summary>
    /// 0 until the first notice, then 1; Interlocked keeps two threads that crash together from
    /// both showing a box.
    /// </summary>
    private static int _shown;

    // An Avalonia window cannot be used here: the dispatcher may be the thing that failed. The Win32 box works when
    // everything else might not, and blocks so the process cannot exit before it is seen.
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    private static void Show()
    {
        // Interlocked.Exchange returns the old value, so only the first caller sees 0.
        if (Interlocked.Exchange(ref _shown, 1) != 0) return; // one dialog, however many handlers fired
        try
        {
            // A null owner makes the box stand alone; system-modal keeps it above the other
            // windows.
            MessageBoxW(0, Message(), "ScreenSnip", MbOk | MbIconError | MbSystemModal);
        }
        catch
        {
            // Never the reason a crashing process fails to crash.
        }
    }
}
