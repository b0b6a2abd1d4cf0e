using System.Runtime.InteropServices;

namespace Zenrenor.Desktop;

/// <summary>
/// The console calls a windowed executable needs before it can write to a terminal.
/// </summary>
internal static partial class NativeConsole
{
    /// <summary>-1 attaches to the console of the parent process.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool AttachConsole(int processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool AllocConsole();
}
