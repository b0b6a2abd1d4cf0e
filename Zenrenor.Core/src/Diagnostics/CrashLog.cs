using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Zenrenor.Core.Diagnostics;

/// <summary>Where a transcription failed, for the log.</summary>
public enum TranscriptionStage
{
    Recognising,
    Storing,
}

/// <summary>
/// The application's diagnostic log: one text file of time-stamped lines under the local data
/// folder, plus a <c>crash-*.txt</c> file and a crash stamp for each unhandled exception.
/// </summary>
/// <remarks>
/// Writing never throws: a log that cannot be written must not take the app down with it. Paths
/// go through <see cref="RedactPath"/> so a log sent for support names neither the user nor the
/// window a capture was named after.
/// </remarks>
public static class CrashLog
{
    private const string LogFileName = "log.txt";
    private const string PreviousLogFileName = "log.old.txt";
    private const string CrashStampFileName = "crash.stamp";
    private const long MaxLogBytes = 2 * 1024 * 1024;

    private static readonly object Gate = new();
    private static int _handlersInstalled;

    /// <summary>The folder holding the log and the crash files.</summary>
    public static string Folder => AppPaths.Local("logs");

    /// <summary>The log file being written to.</summary>
    public static string CurrentFile => Path.Combine(Folder, LogFileName);

    private static string CrashStampPath => Path.Combine(Folder, CrashStampFileName);

    public static void Write(string message) => Append(message);

    /// <summary>Logs a failure with its exception and, when given, what is known of the file involved.</summary>
    public static void Write(string message, Exception exception, string? path = null)
    {
        var text = new StringBuilder(message).AppendLine().Append(exception);
        if (!string.IsNullOrEmpty(path))
            text.AppendLine().Append("File: ").Append(Describe(path));
        Append(text.ToString());
    }

    public static void WriteTranscriptionFailure(TranscriptionStage stage, Exception exception, string path)
    {
        var doing = stage == TranscriptionStage.Storing ? "storing the transcript" : "recognising speech";
        Write($"Transcription failed while {doing} for \"{RedactPath(path)}\"", exception, path);
    }

    /// <summary>Logs the process's memory use at a named point, to follow start-up cost.</summary>
    public static void WriteMemory(string when)
    {
        using var process = Process.GetCurrentProcess();
        Append(string.Create(CultureInfo.InvariantCulture,
            $"Memory after {when}: working set {process.WorkingSet64 / (1024 * 1024)} MB, managed {GC.GetTotalMemory(false) / (1024 * 1024)} MB"));
    }

    /// <summary>
    /// Logs unhandled and unobserved exceptions. An unhandled one also gets a crash file and
    /// the crash stamp that <see cref="LastCrash"/> reads at the next start.
    /// </summary>
    public static void InstallGlobalHandlers()
    {
        if (Interlocked.Exchange(ref _handlersInstalled, 1) == 1) return;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            WriteCrash(e.ExceptionObject as Exception, e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Write("A background task failed and nobody observed it", e.Exception);
    }

    /// <summary>When the last unexpected stop happened and its crash file, or null if none is outstanding.</summary>
    public static (DateTime When, string File)? LastCrash()
    {
        try
        {
            if (!File.Exists(CrashStampPath)) return null;
            var file = File.ReadAllText(CrashStampPath).Trim();
            return (File.GetLastWriteTime(CrashStampPath), file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Stamps a crash file written elsewhere, such as a run that died without a clean exit, so the next start announces it.</summary>
    public static void StampCrash(string file)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(CrashStampPath, file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Marks the last crash as answered, so it is not announced again.</summary>
    public static void ClearCrashStamp()
    {
        try
        {
            File.Delete(CrashStampPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The path with the home folder shown as <c>~</c> and the file name replaced by a short hash
    /// of it (the extension kept), so the same file can be followed through a log without naming it.
    /// </summary>
    public static string RedactPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;

        var folder = Path.GetDirectoryName(path) ?? string.Empty;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (home.Length > 0 && folder.StartsWith(home, StringComparison.OrdinalIgnoreCase))
            folder = "~" + folder[home.Length..];

        var name = Path.GetFileNameWithoutExtension(path);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)), 0, 4).ToLowerInvariant();
        return Path.Combine(folder, hash + Path.GetExtension(path));
    }

    private static string Describe(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? string.Create(CultureInfo.InvariantCulture, $"{RedactPath(path)}, {info.Length} bytes")
                : RedactPath(path) + ", not on disk";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return RedactPath(path) + ", unreadable";
        }
    }

    private static void WriteCrash(Exception? exception, bool terminating)
    {
        var when = DateTime.UtcNow;
        Append("Unhandled exception" + (terminating ? ", the process is ending" : string.Empty)
            + Environment.NewLine + (exception?.ToString() ?? "No exception object was given."));
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                var file = Path.Combine(Folder, $"crash-{when:yyyyMMdd-HHmmss}-{Environment.ProcessId}.txt");
                File.WriteAllText(file,
                    $"OS: {RuntimeInformation.OSDescription}{Environment.NewLine}"
                    + $"When (UTC): {when:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}"
                    + $"Terminating: {terminating}{Environment.NewLine}{Environment.NewLine}"
                    + (exception?.ToString() ?? "No exception object was given.") + Environment.NewLine);
                File.WriteAllText(CrashStampPath, file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void Append(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                var path = CurrentFile;
                // One generation is kept, so the log cannot grow without bound.
                if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes)
                    File.Move(path, Path.Combine(Folder, PreviousLogFileName), overwrite: true);
                File.AppendAllText(path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + "  " + message + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
