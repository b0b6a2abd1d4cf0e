using System.Text.Json;
using Zenrenor.Core.Library;

namespace Zenrenor.App;

/// <summary>
/// Deleting old captures, only ever with the person's say-so. A preview names the number first;
/// agreeing to it is remembered for that age rule, so the unattended runs can follow it until
/// the consent is withdrawn. Flagged, favourite, collected and imported captures are always kept
/// (<see cref="LibraryMaintenance.ApplyRetention"/>).
/// </summary>
public sealed class RetentionPolicy
{
    private readonly LibraryIndex _index;
    private readonly string? _consentPath;
    private TimeSpan? _consentInMemory;

    public RetentionPolicy(LibraryIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        _index = index;
        // An in-memory library keeps its consent for as long as it lives; a file library beside it.
        _consentPath = index.DatabasePath == LibraryIndex.InMemory
            ? null
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(index.DatabasePath))!, "retention-consent.json");
    }

    /// <summary>What a run for this age would delete, without deleting anything.</summary>
    public RetentionPreview Preview(TimeSpan olderThan)
    {
        var count = LibraryMaintenance.ApplyRetention(_index, olderThan, dryRun: true).Candidates.Count;
        var age = Describe(olderThan);
        return new RetentionPreview(olderThan, count, count > 0
            ? $"{count} capture{(count == 1 ? "" : "s")} older than {age} will be sent to the Recycle Bin. Flagged, favourite, collected and imported captures are kept."
            : $"Nothing to delete: every capture older than {age} is flagged, a favourite, in a collection or imported.");
    }

    public bool HasConsent(TimeSpan olderThan) => ReadConsent() == olderThan;

    /// <summary>Remembers that the person agreed to the rule the preview showed.</summary>
    public void RecordConsent(RetentionPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        _consentInMemory = preview.OlderThan;
        if (_consentPath is not null)
        {
            File.WriteAllText(_consentPath, JsonSerializer.Serialize(new Consent(preview.OlderThan.TotalDays, DateTimeOffset.UtcNow)));
        }
    }

    public void WithdrawConsent()
    {
        _consentInMemory = null;
        if (_consentPath is not null) File.Delete(_consentPath);
    }

    /// <summary>Deletes the captures older than the age, refusing unless the person agreed to that age.</summary>
    public RetentionRun Run(TimeSpan olderThan)
    {
        if (!HasConsent(olderThan))
        {
            return new RetentionRun(false, 0, [], $"Deleting captures older than {Describe(olderThan)} has not been agreed to.");
        }
        var report = LibraryMaintenance.ApplyRetention(_index, olderThan, dryRun: false);
        return new RetentionRun(true, report.Deleted, report.Failures, null);
    }

    /// <summary>Runs the agreed rule; null when nothing has been agreed to.</summary>
    public RetentionRun? AutoRunIfConsented() => ReadConsent() is { } olderThan ? Run(olderThan) : null;

    private TimeSpan? ReadConsent()
    {
        if (_consentPath is null) return _consentInMemory;
        try
        {
            return File.Exists(_consentPath) && JsonSerializer.Deserialize<Consent>(File.ReadAllText(_consentPath)) is { } consent
                ? TimeSpan.FromDays(consent.OlderThanDays)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static string Describe(TimeSpan age) =>
        age.TotalDays == 365 ? "a year" : $"{age.TotalDays:0} days";

    private sealed record Consent(double OlderThanDays, DateTimeOffset AgreedUtc);
}

/// <summary>What a retention run would do.</summary>
public sealed record RetentionPreview(TimeSpan OlderThan, int Count, string Warning)
{
    public bool WouldDeleteAnything => Count > 0;
}

/// <summary>What a retention run did, or why it did not run.</summary>
public sealed record RetentionRun(bool Ran, int Deleted, IReadOnlyList<string> Failures, string? Refusal);
