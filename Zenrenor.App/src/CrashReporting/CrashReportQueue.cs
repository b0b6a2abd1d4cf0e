using System.Runtime.InteropServices;
using Zenrenor.App.Services;

namespace Zenrenor.CrashReporting;

/// <summary>
/// The crash files waiting to be sent. Only the files in the crash folder are sent, only while the
/// person has said yes to sending them, and a file is sent once; the files themselves stay for the
/// support file.
/// </summary>
public sealed class CrashReportQueue
{
    private const string SentListName = "sent.txt";

    private readonly string _folder;
    private readonly Func<bool> _sendAllowed;
    private readonly Func<string> _userAgent;
    private readonly Func<string, string, CancellationToken, Task<bool>> _send;
    private readonly Action<string> _log;

    /// <param name="send">Sends one report with the user agent; true once it was accepted.</param>
    public CrashReportQueue(string folder, Func<bool> sendAllowed, Func<string> userAgent,
        Func<string, string, CancellationToken, Task<bool>> send, Action<string> log)
    {
        _folder = folder;
        _sendAllowed = sendAllowed;
        _userAgent = userAgent;
        _send = send;
        _log = log;
    }

    /// <summary>
    /// Files a report for a run that ended without a clean exit: no exception was caught, so the
    /// process was ended from outside or by a native fault. The crash notice announces it.
    /// </summary>
    public void RecordUncleanShutdown(DateTimeOffset startedAt)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            var path = Path.Combine(_folder, $"crash-{startedAt.UtcDateTime:yyyyMMdd-HHmmss}-unclean.txt");
            File.WriteAllText(path,
                $"{AppVersion.Display()}{Environment.NewLine}OS: {RuntimeInformation.OSDescription}{Environment.NewLine}" +
                $"The run that started at {startedAt.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC ended without a clean exit.{Environment.NewLine}");
            // Stamped too, so the next start's crash notice tells of it as of any other crash.
            Zenrenor.Core.Diagnostics.CrashLog.StampCrash(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log("The unclean shutdown could not be recorded: " + e.Message);
        }
    }

    /// <summary>Sends every crash file not sent before, while sending is allowed.</summary>
    public async Task SendPendingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_sendAllowed() || !Directory.Exists(_folder)) return;

            var listPath = Path.Combine(_folder, SentListName);
            var files = Directory.GetFiles(_folder, "crash-*.txt").Select(f => Path.GetFileName(f)).ToList();
            var sent = File.Exists(listPath) ? File.ReadAllLines(listPath).Intersect(files).ToHashSet() : [];
            int failed = 0;
            foreach (var name in files.Except(sent).Order())
            {
                // Asked again before each file: the person may say no while the queue runs.
                if (!_sendAllowed()) break;
                var report = await File.ReadAllTextAsync(Path.Combine(_folder, name), cancellationToken).ConfigureAwait(false);
                if (await _send(report, _userAgent(), cancellationToken).ConfigureAwait(false)) sent.Add(name);
                else failed++;
            }
            await File.WriteAllLinesAsync(listPath, sent.Order(), cancellationToken).ConfigureAwait(false);
            if (failed > 0) _log($"{failed} crash report(s) could not be sent and stay queued.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            _log("Crash reports were not sent: " + e.Message);
        }
    }
}
