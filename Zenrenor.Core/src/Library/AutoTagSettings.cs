using System.IO;
using System.Text.Json;

namespace Zenrenor.Core.Library;

/// <summary>
/// Persists the auto-tag rule list to a plain JSON file beside the database.
/// </summary>
/// <remarks>
/// <para>
/// Kept out of the SQLite index on purpose: the index is a <b>rebuildable cache</b>, and a rule is
/// not derivable from a capture — deleting the cache to fix search must never silently delete the
/// user's rules.
/// </para>
/// <para>
/// A plain file rather than an encrypted one: rules hold a tag name and a phrase, never a capture's
/// text.
/// </para>
/// </remarks>
public sealed class AutoTagSettings
{
    private readonly string _path;

    /// <summary>Creates settings stored at an explicit file path.</summary>
    /// <param name="path">The JSON file to read and write.</param>
    public AutoTagSettings(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>Settings stored beside the database.</summary>
    /// <param name="databasePath">The index database; the settings file sits in the same folder.</param>
    public static AutoTagSettings BesideDatabase(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // GetDirectoryName returns null for a root path, so "." (the working folder) is used
        // instead.
        var directory = Path.GetDirectoryName(databasePath) ?? ".";
        return new AutoTagSettings(Path.Combine(directory, "auto-tag-rules.json"));
    }

    /// <summary>Where the applied-tag log lives — a separate file so clearing rules never clears undo.</summary>
    public string HistoryPath
    {
        // This file sits in the same folder as the rules file, under a fixed name. Moving the
        // rules file moves the log with it.
        get { return Path.Combine(Path.GetDirectoryName(_path) ?? ".", "auto-tag-history.json"); }
    }

    /// <summary>The saved rules, or none when nothing has been configured.</summary>
    public IReadOnlyList<AutoTagRule> Load()
    {
        try
        {
            // A missing file means no rules. A file holding the JSON "null" also means no rules.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<AutoTagRule>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (Exception)
        {
            // An unreadable settings file means no rules, not a failure to start.
            return [];
        }
    }

    /// <summary>Persists the rule list.</summary>
    public void Save(IReadOnlyList<AutoTagRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Unlike Load, Save lets I/O errors propagate, so the caller learns that the user's rules
        // were not stored.
        File.WriteAllText(_path, JsonSerializer.Serialize(rules, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>True when at least one rule is enabled and has a phrase — lets the background pass skip entirely.</summary>
    public bool AnyEnabled()
    {
        // This reads the file on every call. A rule that is enabled but has a blank phrase does
        // not count as enabled.
        return Load().Any(r => r.Enabled && !string.IsNullOrWhiteSpace(r.WhenTextContains));
    }
}
