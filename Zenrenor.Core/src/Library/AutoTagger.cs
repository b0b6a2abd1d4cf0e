using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Zenrenor.Core.Library;

/// <summary>
/// One auto-applied tag, kept so the user can always see — and undo — what Zenrenor added on their
/// behalf.
/// </summary>
/// <remarks>
/// <para>
/// This is the whole of the trust promise: "we apply a tag automatically, silently every time" and
/// "we tell you what we did and let you take it back" are two very different products. The log
/// records only the rule that fired — never the capture's text — so keeping it doesn't put anything
/// sensitive somewhere it wasn't already.
/// </para>
/// </remarks>
public sealed record AutoTagApplication
{
    public required long CaptureId { get; init; }
    public required string CapturePath { get; init; }
    public required string Tag { get; init; }

    /// <summary>The rule's phrase, as literally as possible — "Because it contained ‘invoice’".</summary>
    public required string BecauseMatched { get; init; }
    public required DateTimeOffset AppliedUtc { get; init; }
}

/// <summary>
/// Applies auto-tag rules to captures and keeps a log of what it did.
/// </summary>
/// <remarks>
/// <para>
/// Each rule is matched against the capture's app name and window title.
/// </para>
/// <para>
/// Only ever <i>adds</i> tags. Never removes one, never changes anything else — "Every way in which
/// we change the user's data will be reversible", and adding a tag is exactly the kind of change
/// the user might want undone. A rule that removed tags would be that change's opposite and would
/// need its own undo; not adding any is the simpler way to keep the promise.
/// </para>
/// </remarks>
public sealed class AutoTagger
{
    private readonly LibraryIndex _index;
    private readonly string _logPath;

    /// <summary>Creates an auto-tagger.</summary>
    /// <param name="index">The library the tags are written into.</param>
    /// <param name="logPath">Where the append-only record of applications lives.</param>
    public AutoTagger(LibraryIndex index, string logPath)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);

        _index = index;
        _logPath = logPath;
    }

    /// <summary>
    /// Applies <paramref name="rules"/> to one capture, returning what was applied.
    /// </summary>
    /// <remarks>
    /// A tag the capture already has is not re-applied and is not logged — the log answers "what did
    /// Zenrenor <i>do</i>", and adding something that was already there did nothing.
    /// </remarks>
    public IReadOnlyList<AutoTagApplication> Apply(CaptureRecord record, IReadOnlyList<AutoTagRule> rules)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(rules);

        var applied = new List<AutoTagApplication>();
        // The set is case-insensitive, so a rule adding "Invoice" to a capture already tagged
        // "invoice" is skipped. It also catches two rules in this pass that give the same tag.
        var existing = new HashSet<string>(record.Tags, StringComparer.OrdinalIgnoreCase);

        foreach (var rule in rules)
        {
            // Rules are applied in list order. When several rules give the same tag, only the
            // first match is logged and credited in BecauseMatched.
            if (!rule.Matches(record.AppName, record.WindowTitle))
            {
                continue;
            }

            // The tag is trimmed before the duplicate check, so " work " and "work" count as one
            // tag. A tag that is null or only whitespace is dropped without being logged.
            var tag = rule.ApplyTag?.Trim();
            if (string.IsNullOrEmpty(tag) || !existing.Add(tag))
            {
                continue;
            }

            applied.Add(new AutoTagApplication
            {
                CaptureId = record.Id,
                CapturePath = record.Path,
                Tag = tag,
                BecauseMatched = rule.WhenTextContains,
                AppliedUtc = DateTimeOffset.UtcNow,
            });
        }

        // When nothing new was added, the index and the log are both left alone. The log then
        // never gets an entry for a change that did not happen.
        if (applied.Count > 0)
        {
            // One call for the whole capture rather than one per tag.
            _index.AddTags(record.Id, applied.Select(a => a.Tag));
            // The log is written after the index. If the log write fails, the tags stay in place
            // and only the undo record is lost.
            Append(applied);
        }

        return applied;
    }

    /// <summary>Everything Zenrenor has applied and not undone, oldest first.</summary>
    public IReadOnlyList<AutoTagApplication> History()
    {
        try
        {
            // A missing file is read as an empty history rather than an error. A file whose JSON
            // is "null" is read the same way.
            return File.Exists(_logPath)
                ? JsonSerializer.Deserialize<List<AutoTagApplication>>(File.ReadAllText(_logPath)) ?? []
                : [];
        }
        catch (Exception)
        {
            // Unreadable history loses the undo trail but must not fail capture or the UI.
            return [];
        }
    }

    /// <summary>
    /// Removes every tag Zenrenor auto-applied and forgets the log.
    /// </summary>
    /// <remarks>
    /// Only tags <i>it</i> applied — a tag the user added by hand is not in the log and is not
    /// touched, even on a capture that also has an auto-applied one. Returns how many tags were
    /// removed. A single tag that can't be removed is skipped rather than stopping the rest: one
    /// capture gone since still should not block undoing the other four hundred.
    /// </remarks>
    public int UndoAll()
    {
        // The full log is read in one go. An unreadable log therefore undoes nothing and returns
        // 0.
        var history = History();
        if (history.Count == 0)
        {
            return 0;
        }

        var removed = 0;
        foreach (var application in history)
        {
            try
            {
                // Each entry removes only the tag it names on its own capture. Tags the user added
                // by hand are never touched.
                _index.RemoveTag(application.CaptureId, application.Tag);
                removed++;
            }
            catch (Exception)
            {
                // The capture was deleted since it was tagged, or the tag is already gone. Either
                // way there is nothing left to undo, and this must not stop the rest.
            }
        }

        // The log is cleared even when some removals failed, so a second UndoAll does not retry
        // entries that already failed once.
        TryWrite([]);
        return removed;
    }

    private void Append(IReadOnlyList<AutoTagApplication> entries)
    {
        // Bounded so a long-lived capture history can't grow this without limit. 5,000 entries is
        // thousands of automatic tag applications — well past any realistic undo need, and the log
        // is only ever read whole.
        var all = History().ToList();
        all.AddRange(entries);
        // Only the newest entries are kept. For example, 4,998 logged plus 5 new gives 5,003, so
        // the 3 oldest are dropped and can no longer be undone.
        if (all.Count > 5_000)
        {
            all = all.GetRange(all.Count - 5_000, 5_000);
        }

        TryWrite(all);
    }

    private void TryWrite(IReadOnlyList<AutoTagApplication> entries)
    {
        try
        {
            var directory = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Each write replaces the whole file. That is why Append reads the history first and
            // writes it back with the new entries added.
            File.WriteAllText(_logPath, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
            // The log is a recovery aid, not the library. If it can't be written the library is
            // still correct; only the undo trail is missing for this application.
        }
    }

    /// <summary>
    /// A one-line plain-English description of a rule, for the Settings list and for auditing.
    /// </summary>
    public static string Describe(AutoTagRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        return string.Create(
            CultureInfo.CurrentCulture,
            $"Anything from \"{rule.WhenTextContains}\" is tagged \"{rule.ApplyTag}\"");
    }
}
