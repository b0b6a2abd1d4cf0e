using System.Runtime.InteropServices;
using System.Text;

namespace Zenrenor.Desktop;

/// <summary>
/// The clipboard reads the drives use to check what a Copy really placed there.
/// </summary>
internal static class NativeClipboardRead
{
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr GetClipboardData(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint EnumClipboardFormats(uint format);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int GetClipboardFormatNameW(uint format, StringBuilder name, int maxCount);

    /// <summary>Index 0xFFFFFFFF returns the file count; a null buffer returns the name's length.</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern uint DragQueryFileW(IntPtr drop, uint index, StringBuilder? file, uint size);
}
