using System.Text.Json;
using Zenrenor.App.Services;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Updater;

namespace Zenrenor.Desktop;

/// <summary>
/// Writes this machine's state to a share, and nothing else, every day it runs.
/// </summary>
/// <remarks>
/// A file per machine and user, so two machines writing at once cannot collide. The folder comes from the managed
/// policy; without one, nothing is written.
/// </remarks>
internal static class FleetBeacon
{
    public static readonly TimeSpan DefaultFirstSpread = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(24);

    public static void ReportInBackground(Action<string>? log = null, TimeSpan? firstSpread = null, TimeSpan? interval = null)
    {
        var spread = firstSpread ?? DefaultFirstSpread;
        var every = interval ?? DefaultInterval;

        // A task, not a thread: this is awaiting, not blocking. Every failure is caught, because there is no one to
        // tell and nothing is lost.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // A spread before each write, so machines started together do not all write together.
                    var wait = UpdateService.PickSpread(spread);
                    // The wait comes before every write, the first one included, so even a single
                    // report is spread out.
                    if (wait > TimeSpan.Zero) await Task.Delay(wait).ConfigureAwait(false);

                    // The policy is read again on each pass, so a share set or removed later takes
                    // effect without a restart.
                    var folder = ManagedPolicyReader.Read().FleetBeaconFolder;
                    if (folder is not null)
                    {
                        var written = WriteOnce(folder);
                        log?.Invoke("Fleet beacon written: " + written);
                    }
                }
                catch (Exception ex)
                {
                    log?.Invoke("Fleet beacon not written: " + ex.Message);
                }

                // A positive interval loops for the life of the process; the 24-hour wait comes
                // after the write, whether it worked or failed.
                if (every <= TimeSpan.Zero) return; // zero or negative reports once
                await Task.Delay(every).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// One beacon, returned for tests. The folder is the caller's, because a test must never write to the one a
    /// deployed endpoint reports to.
    /// </summary>
    public static string WriteOnce(string beaconFolder, string? crashFolder = null, string? usageFile = null, string? updateFile = null)
    {
        // The crash files in the crash folder, and the time of the newest.
        var folder = crashFolder ?? CrashLog.Folder;
        var crashes = 0;
        DateTime? lastCrash = null;
        if (Directory.Exists(folder))
        {
            // Every crash file in the folder counts, whatever its date, so crashesToday counts the
            // folder's content, not one day.
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("crash-*.txt"))
            {
                crashes++;
                if (lastCrash is null || file.LastWriteTimeUtc > lastCrash) lastCrash = file.LastWriteTimeUtc;
            }
        }

        // Never fatal: a beacon that cannot read the counters still lands, with those values empty.
        var usage = ReadUsage(usageFile);
        var updates = ReadUpdateHistory(updateFile);

        var beacon = new
        {
            machine = Environment.MachineName,
            user = Environment.UserName,
            appVersion = AppVersion.Number(),
            channel = ReadChannel(),
            reportedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            crashesToday = crashes,
            lastCrashUtc = lastCrash?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            usageToday = usage.Total,
            usageLast7Days = usage.Last7Days,
            usageLast30Days = usage.Last30Days,
            lastUsageUtc = usage.LastUtc,
            lastUpdateOutcome = updates.Outcome,
            lastUpdateRejection = updates.Rejection,
            lastUpdateUtc = updates.WhenUtc,
            updateRefusalsInARow = updates.ConsecutiveRefusals,
        };

        Directory.CreateDirectory(beaconFolder);
        // Characters not allowed in a file name become '_', so any machine or user name gives a
        // valid file name, e.g. "PC01--alice.json".
        var target = Path.Combine(beaconFolder, Sanitise(Environment.MachineName) + "--" + Sanitise(Environment.UserName) + ".json");

        // Write-then-move: a reader of the folder never sees half a file, and the modified time is that of the last
        // write that finished.
        var temp = target + $".{Environment.ProcessId}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(beacon, new JsonSerializerOptions { WriteIndented = true }));
        // overwrite: true replaces yesterday's file, so each machine and user keeps exactly one
        // file.
        File.Move(temp, target, overwrite: true);
        return target;
    }

    /// <summary>
    /// How much the overlay has been used, in total and over the last 7 and 30 days.
    /// </summary>
    private static BeaconUsage ReadUsage(string? usageFile)
    {
        try
        {
            var snapshot = usageFile is null ? UsageCounters.Read() : UsageCounters.ReadFrom(usageFile);
            return new(
                Total: snapshot.Total,
                Last7Days: CountSince(snapshot, 7),
                Last30Days: CountSince(snapshot, 30),
                LastUtc: snapshot.LastUtc?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
        }
        catch (Exception)
        {
            // Zeros and a null time stand in when the counters cannot be read.
            return new BeaconUsage(0, 0, 0, null); // a beacon that cannot read the counter still lands
        }
    }

    /// <summary>
    /// The last update attempt, and how many refusals in a row led up to now.
    /// </summary>
    private static BeaconUpdates ReadUpdateHistory(string? updateFile)
    {
        try
        {
            var history = updateFile is null ? UpdateHistory.Read() : UpdateHistory.ReadFrom(updateFile);
            var last = history.Last;
            return last is null
                ? new BeaconUpdates(null, null, null, history.ConsecutiveRefusals)
                : new BeaconUpdates(
                    last.Outcome.ToString(),
                    last.Rejection,
                    last.WhenUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                    history.ConsecutiveRefusals);
        }
        catch (Exception)
        {
            // With no readable history, the refusal count is 0 and every other field is null.
            return new BeaconUpdates(null, null, null, 0);
        }
    }

    private static int CountSince(UsageSnapshot snapshot, int days)
    {
        // The window includes today: days = 7 starts 6 days back, so on the 10th it counts the 4th
        // through the 10th. The keys are yyyy-MM-dd strings, so an ordinal compare orders them by
        // date.
        var from = DateTime.UtcNow.AddDays(-(days - 1)).ToString("yyyy-MM-dd");
        return snapshot.ByDay.Where(pair => string.CompareOrdinal(pair.Key, from) >= 0).Sum(pair => pair.Value);
    }

    private static string ReadChannel()
    {
        try
        {
            // Straight from the registry policy source.
            return new WindowsRegistryPolicySource().Read().Channel;
        }
        catch (Exception)
        {
            // Any failure reading the registry reports the channel as "stable".
            return "stable";
        }
    }

    private static string Sanitise(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private readonly record struct BeaconUsage(int Total, int Last7Days, int Last30Days, string? LastUtc);
    private readonly record struct BeaconUpdates(string? Outcome, string? Rejection, string? WhenUtc, int ConsecutiveRefusals);
}
