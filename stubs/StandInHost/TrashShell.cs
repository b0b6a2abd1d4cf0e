// Stand-in for the OS shell (IShellIntegration / IRecycleBin): the freedesktop Trash folder under the home
// folder, and xdg-open for revealing and opening files.
using System.Diagnostics;
using Zenrenor.Capture;
using Zenrenor.Core.Library;

namespace Zenrenor.StandInHost;

internal sealed class TrashShell : IShellIntegration
{
    static string TrashFolder => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data
        ? data
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"), "Trash");

    public RecycleResult SendToRecycleBin(string path)
    {
        if (!File.Exists(path))
        {
            return RecycleResult.NotFound;
        }
        try
        {
            string files = Path.Combine(TrashFolder, "files"), info = Path.Combine(TrashFolder, "info");
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(info);
            string name = Path.GetFileName(path);
            for (int n = 2; File.Exists(Path.Combine(files, name)) || File.Exists(Path.Combine(info, name + ".trashinfo")); n++)
            {
                name = $"{Path.GetFileNameWithoutExtension(path)}.{n}{Path.GetExtension(path)}";
            }
            File.WriteAllText(Path.Combine(info, name + ".trashinfo"),
                $"[Trash Info]\nPath={Uri.EscapeDataString(Path.GetFullPath(path)).Replace("%2F", "/")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
            File.Move(path, Path.Combine(files, name));
            return RecycleResult.Recycled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return RecycleResult.Failed(ex.Message);
        }
    }

    public void RevealInFileManager(string path) => XdgOpen(Path.GetDirectoryName(path) ?? path);

    public void OpenWithDefaultApplication(string path) => XdgOpen(path);

    internal static bool XdgOpen(string target)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { target }, UseShellExecute = false });
            return p is not null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
