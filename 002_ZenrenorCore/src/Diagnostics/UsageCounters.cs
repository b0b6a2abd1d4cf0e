using System.Text.Json;

namespace Zenrenor.Core.Diagnostics;

/// <summary>
/// Reads the usage counts kept on this machine: how many captures, and on which days.
/// </summary>
public static class UsageCounters
{
    public static string DefaultPath => AppPaths.Local("usage.json");

    public static UsageSnapshot Read() => ReadFrom(DefaultPath);

    /// <summary>A missing file is no usage yet; an unreadable one throws, for the caller to decide.</summary>
    public static UsageSnapshot ReadFrom(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<UsageSnapshot>(File.ReadAllText(path)) ?? UsageSnapshot.Nothing
            : UsageSnapshot.Nothing;
}
