using System.Diagnostics;

using System.Runtime.InteropServices;

using Zenrenor.Core.Library;

namespace Zenrenor.Capture.Windows;

/// <summary>
/// The Windows library's shell operations.
///
/// <para>
/// <b>Why not <c>File.Delete</c>:</b> the gallery's Delete tells the user
/// "Send it to the Recycle Bin", and <c>File.Delete</c> does neither half —
/// it removes permanently, and without <c>FOF_ALLOWUNDO</c> not even the
/// Bin could bring it back. Destroying someone's photo while the dialog
/// describes something recoverable is not an acceptable error.
/// </para>
/// </summary>
public sealed class WindowsShellIntegration : IShellIntegration, IRecycleBin
{
    /// <inheritdoc />
    public RecycleResult SendToRecycleBin(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return RecycleResult.Failed("No file path was given.");
        }

        if (!File.Exists(path))
        {
            return RecycleResult.NotFound;
        }

        try
        {
            var operation = new Shell32.ShFileOpStruct
            {
                Func = Shell32.FoDelete,
                From = path + "\0\0",
                Flags = Shell32.FofAllowUndo
                    | Shell32.FofNoConfirmation
                    | Shell32.FofSilent
                    | Shell32.FofNoErrorUi
                    | Shell32.FofNoConfirmMkdir
                    | Shell32.FofWantNukeWarning,
            };

            var rc = Shell32.SHFileOperation(ref operation);
            if (rc != 0)
            {
                return RecycleResult.Failed(
                    $"Windows would not move the file to the Recycle Bin (code {rc}). " +
                    "It is usually open in another program.");
            }

            // A zero return code can still mean the user or shell aborted part of the operation.
            if (operation.AnyOperationsAborted)
            {
                return RecycleResult.Failed("The delete was cancelled.");
            }

            return RecycleResult.Recycled;
        }
        catch (Exception ex)
        {
            return RecycleResult.Failed(ex.Message);
        }
    }

    /// <inheritdoc />
    public void RevealInFileManager(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // A directory is opened itself; a file is selected in its folder.
        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (folder is null || !Directory.Exists(folder))
        {
            return;
        }

        var folderId = IntPtr.Zero;
        var itemId = IntPtr.Zero;

        try
        {
            folderId = Shell32.ILCreateFromPathW(folder);
            if (folderId == IntPtr.Zero)
            {
                return;
            }

            if (File.Exists(path))
            {
                itemId = Shell32.ILCreateFromPathW(path);
                if (itemId != IntPtr.Zero)
                {
                    // Passing the item as a child selects the file inside the opened folder.
                    IntPtr[] children = [itemId];
                    Shell32.SHOpenFolderAndSelectItems(folderId, (uint)children.Length, children, 0);
                    return;
                }
            }

            // With no selectable file, the folder itself is opened with nothing selected.
            Shell32.SHOpenFolderAndSelectItems(folderId, 0, null, 0);
        }
        catch (Exception)
        {
            // Failing to open Explorer needs no more than the folder not
            // opening.
        }
        finally
        {
            // Both ID lists are shell allocations freed on every path, including an early return.
            if (itemId != IntPtr.Zero)
            {
                Shell32.ILFree(itemId);
            }

            if (folderId != IntPtr.Zero)
            {
                Shell32.ILFree(folderId);
            }
        }
    }

    /// <inheritdoc />
    public void OpenWithDefaultApplication(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            // UseShellExecute resolves the extension through its file
            // association — what double-clicking the file does.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Same footing as failing to reveal: an affordance, not a guarantee.
        }
    }

    private static class Shell32
    {
        // wFunc and the FOF flag values as shellapi.h declares them.
        internal const uint FoDelete = 0x0003;

        internal const ushort FofAllowUndo = 0x0040;
        internal const ushort FofNoConfirmation = 0x0010;
        internal const ushort FofSilent = 0x0004;
        internal const ushort FofNoErrorUi = 0x0400;
        internal const ushort FofNoConfirmMkdir = 0x0200;
        internal const ushort FofWantNukeWarning = 0x4000;

        // Unicode, so the wide variant is used and the strings in the struct
        // are UTF-16 — the ANSI variant mangles any non-ASCII path.
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int SHFileOperation(ref ShFileOpStruct operation);

        // The wide entry point with Unicode marshalling, so paths with
        // accents or CJK characters resolve.
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern nint ILCreateFromPathW(string path);

        [DllImport("shell32.dll")]
        internal static extern void ILFree(nint idList);

        [DllImport("shell32.dll")]
        internal static extern int SHOpenFolderAndSelectItems(
            nint folderIdList,
            uint count,
            nint[]? childIdLists,
            uint flags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct ShFileOpStruct
        {
            public nint Hwnd;
            public uint Func;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string From;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string? To;

            /// <summary>
            /// FOF flags are a 16-bit field in SHFILEOPSTRUCT, so this must stay ushort for the
            /// layout to match.
            /// </summary>
            public ushort Flags;

            [MarshalAs(UnmanagedType.Bool)]
            public bool AnyOperationsAborted;

            public nint NameMappings;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string? ProgressTitle;
        }
    }
}
