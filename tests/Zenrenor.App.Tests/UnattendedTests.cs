using Zenrenor.App.Services;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Library;
using Zenrenor.CrashReporting;

namespace Zenrenor.App.Tests;

/// <summary>The jobs the hosts start and leave to run by themselves: the daily cleanup and crash reports.</summary>
public sealed class UnattendedTests
{
    [Fact]
    public void The_daily_sweep_sends_a_consented_old_capture_to_the_recycle_bin_and_says_how_many()
    {
        var folder = TestApp.Folder();
        var bin = new Bin();
        using var index = new LibraryIndex(Path.Combine(folder, "library.db"), bin);
        var old = TestApp.Png(folder, "old.png");
        // Created 40 days ago, older than the 30-day window. Consent recorded from the preview
        // covers this file.
        index.Upsert(new CaptureRecord { Path = old, CreatedUtc = DateTimeOffset.UtcNow.AddDays(-40), Mode = Core.Captures.CaptureMode.Region, Width = 200, Height = 100 });
        var retention = new RetentionPolicy(index);
        retention.RecordConsent(retention.Preview(TimeSpan.FromDays(30)));
        DateTimeOffset? lastRun = null;
        var said = 0;

        // With no earlier run recorded the sweep is due at once. It must send the file to the bin,
        // report a count of 1 and store the run time.
        using var cleanup = new ScheduledCleanup(retention, () => lastRun, when => lastRun = when, () => true, deleted => said = deleted);
        cleanup.SweepIfDue(DateTimeOffset.UtcNow);

        Assert.Equal([old], bin.Recycled);
        Assert.Equal(1, said);
        Assert.NotNull(lastRun);
    }

    [Fact]
    public async Task A_run_that_died_is_announced_and_its_report_sent_once_only_with_consent()
    {
        var sent = new List<string>();
        var consent = false;
        var queue = new CrashReportQueue(CrashFiles.Folder, () => consent, () => "test",
            (report, _, _) => { sent.Add(report); return Task.FromResult(true); }, _ => { });

        // A report queued while consent is off is kept, not dropped. After consent it is sent
        // once, and the third pass finds nothing left to send.
        queue.RecordUncleanShutdown(DateTimeOffset.UtcNow.AddMinutes(-5));
        await queue.SendPendingAsync();
        consent = true;
        await queue.SendPendingAsync();
        await queue.SendPendingAsync();

        Assert.NotNull(CrashLog.LastCrash());
        Assert.Contains("ended without a clean exit", Assert.Single(sent));
    }

    private sealed class Bin : IRecycleBin
    {
        public List<string> Recycled { get; } = [];

        public RecycleResult SendToRecycleBin(string path)
        {
            Recycled.Add(path);
            return RecycleResult.Recycled;
        }
    }
}
