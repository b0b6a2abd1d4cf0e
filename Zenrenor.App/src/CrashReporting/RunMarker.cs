using System.Diagnostics;
using System.Globalization;
using Zenrenor.Core;

namespace Zenrenor.CrashReporting;

/// <summary>
/// A file that exists while a run is under way: its process id and when the run began. A marker
/// found at the next start, whose process is gone, is a run that died without a clean exit.
/// </summary>
public static class RunMarker
{
    private static string MarkerPath => AppPaths.Local("run-marker.txt");

    /// <summary>Whether the marker belongs to another copy that is still running.</summary>
    public static bool WrittenByAnotherLiveCopy()
    {
        if (ReadMarker() is not { } marker || marker.ProcessId == Environment.ProcessId) return false;
        try
        {
            using var process = Process.GetProcessById(marker.ProcessId);
            // A process that started after the marker was written only reuses the id.
            return !process.HasExited && process.StartTime.ToUniversalTime() <= marker.Began.UtcDateTime;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>When the previous run began, if it left its marker behind; null after a clean exit.</summary>
    public static DateTimeOffset? PreviousRunDied() => ReadMarker()?.Began;

    public static void Begin()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllText(MarkerPath,
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "\n" + DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Removes this run's marker. Safe to call more than once.</summary>
    public static void EndedCleanly()
    {
        try
        {
            if (ReadMarker() is { } marker && marker.ProcessId == Environment.ProcessId) File.Delete(MarkerPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static (int ProcessId, DateTimeOffset Began)? ReadMarker()
    {
        try
        {
            if (!File.Exists(MarkerPath)) return null;
            var lines = File.ReadAllLines(MarkerPath);
            return lines.Length >= 2
                && int.TryParse(lines[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                && DateTimeOffset.TryParse(lines[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var began)
                ? (id, began)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
