using System.Text.Json;
using Zenrenor.App.Services;
using Zenrenor.Updater;

namespace Zenrenor.Desktop.Tests;

public sealed class FleetBeaconTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, and Dispose deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("beacon-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string In(string name) => Path.Combine(_root, name);

    private static JsonElement Read(string file) => JsonDocument.Parse(File.ReadAllText(file)).RootElement;

    [Fact]
    public void EachMachineAndUserKeepsExactlyOneFileThatIsReplaced()
    {
        // Writing twice returns the same path. There is one file per machine and user, named
        // machine--user.json, and it is replaced in place.
        var first = FleetBeacon.WriteOnce(In("share"), In("crashes"), In("usage.json"), In("updates.json"));
        var second = FleetBeacon.WriteOnce(In("share"), In("crashes"), In("usage.json"), In("updates.json"));

        Assert.Equal(first, second);
        Assert.Equal($"{Environment.MachineName}--{Environment.UserName}.json", Path.GetFileName(second));
        Assert.Equal([second], Directory.GetFiles(In("share")));
        Assert.Equal(Environment.MachineName, Read(second).GetProperty("machine").GetString());
    }

    [Fact]
    public void TheBeaconCountsCrashFilesUsageWindowsAndTheLastUpdate()
    {
        Directory.CreateDirectory(In("crashes"));
        var newest = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        // notes.txt is the newest file but is not a crash file, so lastCrashUtc comes from
        // crash-2.txt.
        foreach (var (name, when) in new[] { ("crash-1.txt", newest.AddHours(-1)), ("crash-2.txt", newest), ("notes.txt", newest.AddHours(1)) })
        {
            File.WriteAllText(In("crashes/" + name), "x");
            File.SetLastWriteTimeUtc(In("crashes/" + name), when);
        }
        string Day(int back) => DateTime.UtcNow.AddDays(-back).ToString("yyyy-MM-dd");
        // usageToday takes Total (40). The last 7 days are 1 + 2 = 3, since day 7 falls outside.
        // The last 30 days are 1 + 2 + 4 + 8 = 15, since day 30 falls outside.
        File.WriteAllText(In("usage.json"), JsonSerializer.Serialize(new
        {
            Total = 40,
            LastUtc = "2026-03-04T05:06:07+00:00",
            ByDay = new Dictionary<string, int> { [Day(0)] = 1, [Day(6)] = 2, [Day(7)] = 4, [Day(29)] = 8, [Day(30)] = 16 },
        }));
        File.WriteAllText(In("updates.json"),
            """{"Last":{"Outcome":"Skipped","Rejection":"BadSignature","Version":"2.0","WhenUtc":"2026-03-04T05:06:07+00:00"},"ConsecutiveRefusals":3}""");

        var beacon = Read(FleetBeacon.WriteOnce(In("share"), In("crashes"), In("usage.json"), In("updates.json")));

        Assert.Equal(2, beacon.GetProperty("crashesToday").GetInt32());
        // Times come back in UTC with a Z suffix, whatever offset they were read with.
        Assert.Equal("2026-03-04T05:06:07Z", beacon.GetProperty("lastCrashUtc").GetString());
        Assert.Equal(40, beacon.GetProperty("usageToday").GetInt32());
        Assert.Equal(3, beacon.GetProperty("usageLast7Days").GetInt32());
        Assert.Equal(15, beacon.GetProperty("usageLast30Days").GetInt32());
        Assert.Equal("2026-03-04T05:06:07Z", beacon.GetProperty("lastUsageUtc").GetString());
        Assert.Equal("Skipped", beacon.GetProperty("lastUpdateOutcome").GetString());
        Assert.Equal("BadSignature", beacon.GetProperty("lastUpdateRejection").GetString());
        Assert.Equal("2026-03-04T05:06:07Z", beacon.GetProperty("lastUpdateUtc").GetString());
        Assert.Equal(3, beacon.GetProperty("updateRefusalsInARow").GetInt32());
    }

    [Fact]
    public void UnreadableCountersStillLetTheBeaconLand()
    {
        // Unreadable counter files still let the beacon be written, with zeros and nulls in place
        // of their values.
        File.WriteAllText(In("usage.json"), "not json");
        File.WriteAllText(In("updates.json"), "not json");

        var beacon = Read(FleetBeacon.WriteOnce(In("share"), In("crashes"), In("usage.json"), In("updates.json")));

        Assert.Equal(0, beacon.GetProperty("usageLast30Days").GetInt32());
        Assert.Equal(JsonValueKind.Null, beacon.GetProperty("lastUsageUtc").ValueKind);
        Assert.Equal(JsonValueKind.Null, beacon.GetProperty("lastUpdateOutcome").ValueKind);
        Assert.Equal(0, beacon.GetProperty("updateRefusalsInARow").GetInt32());
    }
}

public class ManagedPolicyTests
{
    [Fact]
    public void TheUpdateSettingsFoldIntoThePolicyAndLeaveTheRestAlone()
    {
        // The update state overrides UpdatesEnabled, which goes from true to false, and leaves
        // StorageFolder as set.
        var policy = new ManagedPolicy { StorageFolder = @"D:\Shots", UpdatesEnabled = true }
            .WithUpdateState(new UpdatePolicy { Enabled = false, IsLockedByPolicy = true, FeedUrl = "https://feed.example/", Channel = "beta" });

        Assert.Equal(@"D:\Shots", policy.StorageFolder);
        Assert.False(policy.UpdatesEnabled);
        Assert.True(policy.UpdatesLockedByPolicy);
        Assert.Equal("https://feed.example/", policy.UpdateFeedAddress);
        Assert.Equal("beta", policy.UpdateChannel);
    }
}
