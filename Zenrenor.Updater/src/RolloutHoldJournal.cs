using System;
using System.Globalization;
using System.IO;

namespace Zenrenor.Updater;

/// <summary>
/// Records when a release was first held back, so that "the window opens N hours after the
/// release was first seen, not after each check."
/// </summary>
/// <remarks>
/// Without this the window slides: <c>now</c> is the time of the current check, so a laggard
/// still inside their window has that window reset every time they look, and never reaches a
/// later step. The start must be fixed once, at the first check that saw a release, and never move.
/// Keyed by version because a new release should get its own window rather
/// than inherit the remainder of the previous one.
/// </remarks>
public sealed class RolloutHoldJournal : IRolloutHoldJournal
{
    private readonly string _path;

    public RolloutHoldJournal(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    private static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MITERIO Snap",
        "rollout-hold.txt");

    /// <summary>
    /// The stored start is returned only when line 0 matches this version, ignoring case, and line
    /// 1 parses. Any other case overwrites the file and starts the window at now.
    /// </summary>
    public DateTimeOffset FirstHeldBack(string version, DateTimeOffset now)
    {
        try
        {
            if (File.Exists(_path))
            {
                string[] lines = File.ReadAllLines(_path);
                // The file has only two lines, version then a round-trip timestamp, so it
                // remembers one release at a time.
                if (lines.Length >= 2
                    && string.Equals(lines[0].Trim(), version, StringComparison.OrdinalIgnoreCase)
                    && DateTimeOffset.TryParse(
                        lines[1].Trim(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out DateTimeOffset recorded))
                {
                    // A journal written by a clock set in the future would otherwise hold a
                    // machine until that future arrived.
                    return recorded > now ? now : recorded;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            // Fall through and restart the window rather than blocking the updater: failing to
            // remember when we started costs only a little rollout safety on one machine.
        }

        // The write failures caught below are ignored. The window then starts at now on this check
        // and will simply restart on the next.
        try
        {
            string? directory = Path.GetDirectoryName(_path);
            if (directory is not null && directory.Length > 0)
            {
                Directory.CreateDirectory(directory);
            }

            // The "o" format round-trips through the RoundtripKind parse above.
            File.WriteAllLines(
                _path,
                new[] { version, now.ToString("o", CultureInfo.InvariantCulture) });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return now;
    }
}
