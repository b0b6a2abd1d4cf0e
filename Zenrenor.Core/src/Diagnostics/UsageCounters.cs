using System.Text.Json;

namespace Zenrenor.Core.Diagnostics;

/// <summary>
/// Reads and counts the usage kept on this machine: how many captures, and on which days.
/// </summary>
public static class UsageCounters
{
    private static readonly object Gate = new();

    public static string DefaultPath => AppPaths.Local("usage.json");

    /// <summary>
    /// Counts one stored capture, by its UTC day. A file that cannot be read or written loses
    /// the count, never the capture.
    /// </summary>
    public static void Count(DateTimeOffset whenUtc)
    {
        try
        {
            lock (Gate)
            {
                var snapshot = Read();
                var day = whenUtc.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                var byDay = new Dictionary<string, int>(snapshot.ByDay, StringComparer.Ordinal);
                byDay[day] = byDay.GetValueOrDefault(day) + 1;
                Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
                File.WriteAllText(DefaultPath, JsonSerializer.Serialize(snapshot with
                {
                    Total = snapshot.Total + 1,
                    FirstUtc = snapshot.FirstUtc ?? whenUtc,
                    LastUtc = whenUtc,
                    ByDay = byDay,
                }));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    public static UsageSnapshot Read() => ReadFrom(DefaultPath);

    /// <summary>A missing file is no usage yet; an unreadable one throws, for the caller to decide.</summary>
    public static UsageSnapshot ReadFrom(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<UsageSnapshot>(File.ReadAllText(path)) ?? UsageSnapshot.Nothing
            : UsageSnapshot.Nothing;
}
