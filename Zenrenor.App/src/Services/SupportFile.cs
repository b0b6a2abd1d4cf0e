using System.IO.Compression;
using System.Runtime.InteropServices;
using Zenrenor.Core.Diagnostics;

namespace Zenrenor.App.Services;

/// <summary>
/// The support file: one zip the person can hand to support themselves. It holds the version
/// information, the settings file, the crash files and the log - never a capture - and nothing
/// is sent anywhere.
/// </summary>
public static class SupportFile
{
    /// <summary>Writes the file to <paramref name="path"/>, or to the Desktop when null, and returns where it went.</summary>
    public static Task<string> SaveAsync(SnapShell shell, string? path)
    {
        ArgumentNullException.ThrowIfNull(shell);
        path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            DiagnosticBundle.SuggestedFileName());
        var about = About(shell);
        return Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using (var writer = new StreamWriter(zip.CreateEntry("about.txt").Open()))
            {
                writer.Write(string.Join(Environment.NewLine, about));
            }
            AddFile(zip, shell.Settings.FilePath, "settings.json");
            AddFolder(zip, CrashFiles.Folder, "crashes");
            AddFolder(zip, CrashLog.Folder, "logs");
            return path;
        });
    }

    private static List<string> About(SnapShell shell)
    {
        var lines = new List<string>
        {
            AppVersion.Display(shell.Policy.UpdateChannel),
            "OS: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")",
            "Runtime: " + RuntimeInformation.FrameworkDescription,
            "Written (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            "Managed policy in force: " + (shell.Policy.AnyInForce ? "yes" : "no"),
        };
        if (shell.HostDiagnostics is { } host)
        {
            lines.AddRange(host());
        }
        return lines;
    }

    private static void AddFolder(ZipArchive zip, string folder, string entryFolder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            AddFile(zip, file, entryFolder + "/" + Path.GetFileName(file));
        }
    }

    // Read with sharing, because the log may be open for writing while it is copied.
    private static void AddFile(ZipArchive zip, string file, string entryName)
    {
        if (!File.Exists(file)) return;
        using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var target = zip.CreateEntry(entryName).Open();
        source.CopyTo(target);
    }
}

/// <summary>The name the diagnostic bundle is offered under.</summary>
public static class DiagnosticBundle
{
    public static string SuggestedFileName() => $"ScreenSnip support {DateTime.Now:yyyy-MM-dd HHmmss}.zip";
}
