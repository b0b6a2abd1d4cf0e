using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Zenrenor.Core;

namespace Zenrenor.App.Services;

/// <summary>
/// Turns a process that dies from an unhandled exception into a FILE somebody can open.
///
/// This writes what ScreenSnip knew and nothing else — the exception, the build,
/// when it happened — to one folder, so a report has one place to point at.
///
/// It cannot help with a native crash that ends the process before .NET sees
/// anything, or with a failure that happens before Install has run.
/// </summary>
public static class CrashFiles
{
    /// <summary>
    /// Keep this many, so a process that keeps dying — which is what a crash loop
    /// on startup looks like — cannot fill the folder.
    /// </summary>
    private const int KeepNewest = 20;

    /// <summary>
    /// Read lazily at crash time, so the latest Install wins even after the hooks are in place.
    /// </summary>
    private static Func<string?>? _channel;
    private static int _installed;

    /// <summary>Where they land.</summary>
    public static string Folder => Zenrenor.Core.AppPaths.Local("crashes");

    /// <summary>
    /// Install both hooks. Call once, before anything else starts: a crash that
    /// happens while the settings file is being loaded is still worth a file.
    /// A later call only replaces the channel source.
    ///
    /// The handlers record the exception without consuming it, so the runtime's
    /// own termination of the process is unchanged.
    /// </summary>
    public static void Install(Func<string?>? channel = null)
    {
        // The channel is replaced before the guard, which is how a second call updates it without
        // adding handlers.
        _channel = channel;

        // Exchange makes installation happen once even if two threads call at the same moment.
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.ExceptionObject as Exception, e.IsTerminating);

        // A Task whose exception nobody observed. This does not take the process
        // down, so without a file nobody would know it happened.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // SetObserved stops the exception from escalating where the runtime is set to end the
            // process on unobserved ones.
            Write(e.Exception, terminating: false);
            e.SetObserved();
        };
    }

    private static void Write(Exception? exception, bool terminating)
    {
        try
        {
            // Created on each write because the folder may have been removed since the last crash.
            Directory.CreateDirectory(Folder);

            // The second and the process id in the name, so files from different
            // processes do not overwrite each other.
            var when = DateTime.UtcNow;
            // Two crashes in the same second from one process still share a name, and the later
            // overwrites the earlier.
            var path = Path.Combine(Folder, $"crash-{when:yyyyMMdd-HHmmss}-{Environment.ProcessId}.txt");

            File.WriteAllText(path,
                $"{AppVersion.Display(SafeChannel())}{Environment.NewLine}OS: {RuntimeInformation.OSDescription}{Environment.NewLine}When (UTC): {when:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}Terminating: {terminating}{Environment.NewLine}{Environment.NewLine}{exception?.ToString() ?? "The runtime reported a failure with no exception object."}{Environment.NewLine}");

            // Pruning after writing means the new file is always among the twenty kept.
            Prune();
        }
        catch
        {
            // The unhandled-exception path is the worst place to throw from — it
            // would mask the real failure behind a file error.
        }
    }

    /// <summary>
    /// The channel for the version line, without ever failing the failure path:
    /// null when it cannot be read.
    /// </summary>
    private static string? SafeChannel()
    {
        // A channel source that throws during a crash must not stop the report being written.
        try { return _channel?.Invoke(); }
        catch { return null; }
    }

    /// <summary>Keeps only the newest files, so the folder does not grow without bound.</summary>
    private static void Prune()
    {
        try
        {
            // Sorted by write time rather than name, so a file copied in later does not look older
            // than it is.
            var stale = new DirectoryInfo(Folder)
                .EnumerateFiles("crash-*.txt")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(KeepNewest);

            foreach (var file in stale)
            {
                // A locked file is left for the next prune rather than aborting the rest.
                try { file.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }
}
