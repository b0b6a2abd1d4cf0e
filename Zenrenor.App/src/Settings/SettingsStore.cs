namespace Zenrenor.App.Settings;

using System.Text.Json;
using System.Text.Json.Serialization;
using Zenrenor.Core;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Security;
using Zenrenor.Core.Styles;

/// <summary>
/// Reads and writes <see cref="AppSettings"/> as a single JSON file.
///
/// Loading never throws: a missing file is the first-run case, and a file that
/// will not parse is kept aside rather than overwritten, so nothing a user
/// configured is destroyed while a default takes its place for the session.
/// </summary>
public sealed class SettingsStore
{
    private readonly JsonSerializerOptions _format;
    private AppSettings _current;
    private readonly object _gate = new();

    public SettingsStore(string filePath, ILibraryKeyProtector? recentProtector = null)
    {
        // The path is fixed for the store's lifetime; Load and every save use this same file.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // One instance for both directions: a reader and a writer that disagreed
        // about an option would be a bug waiting to happen.
        _format = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(), new RecentCaptureListConverter(recentProtector), new SKColorConverter() },
        };

        FilePath = filePath;
        // Healing happens only in memory here; the repaired settings reach disk on the next
        // successful Update.
        _current = HealPoisonedColours(Load(filePath, _format, out var message));
        LoadMessage = message;
    }

    /// <summary>Where the settings are read from and saved to. Exposed so the UI
    /// can tell a user where their configuration lives - it is a JSON file, and
    /// "where is it" is a routine support question.</summary>
    public string FilePath { get; }

    /// <summary>
    /// Set when the file existed but could not be read, or was read only in part,
    /// and the store fell back to defaults. Null on a clean load, including the
    /// first run (no file yet).
    /// </summary>
    public string? LoadMessage { get; }

    public AppSettings Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public event EventHandler<AppSettings>? Changed;

    /// <summary>
    /// Applies a change to a copy of the current settings, saves it, and only
    /// then makes it current and announces it.
    ///
    /// <para>Every change goes through this one place under one lock, so two
    /// writers cannot each save a private copy and silently revert the other's
    /// change.</para>
    ///
    /// <para>A failed write reports why and leaves the in-memory settings
    /// untouched and every subscriber unnotified, so what the user is shown stays
    /// the same thing that a restart would give them.</para>
    /// </summary>
    public SaveOutcome Update(Func<AppSettings, AppSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        AppSettings settings;

        lock (_gate)
        {
            // change runs inside the lock, so it has to be quick and must not call Update again,
            // or the gate is held while it waits.
            settings = change(_current)
                       ?? throw new InvalidOperationException("A settings change must return the new settings, not null.");

            // Refuse the change rather than persisting something invalid.
            if (settings.Bar.Validate() is { } invalid)
            {
                return new SaveOutcome(false, invalid);
            }

            var outcome = TryWrite(settings);

            if (!outcome.Success)
            {
                return outcome;
            }

            _current = settings;
        }

        // Raised outside the lock, so a handler can read Current or call Update without
        // deadlocking; handlers run on the thread that called Update.
        Changed?.Invoke(this, settings);

        return new SaveOutcome(true, null);
    }

    private SaveOutcome TryWrite(AppSettings settings)
    {
        var directory = Path.GetDirectoryName(FilePath);

        // Write aside and move, rather than writing FilePath in place. Serialising
        // straight to the live file left a window where it existed but was short,
        // and a reader sets aside a file it cannot parse and replaces it with
        // defaults. Replacing is a single overwrite, so a reader only ever sees the
        // old document or the new one.
        var scratch = FilePath + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";

        try
        {
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var stream = new FileStream(scratch, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: false))
            {
                JsonSerializer.Serialize(stream, settings, _format);

                // Before the move, not after: a move publishes the directory
                // entry, and bytes that have not been forced to disk yet are
                // exactly what a hard stop or a power cut takes - leaving a
                // settings file that parses to nothing.
                stream.Flush(flushToDisk: true);
            }

            // A serialiser failure never reaches this move, so a live file is only ever replaced
            // by a complete, flushed document.
            File.Move(scratch, FilePath, overwrite: true);

            return new SaveOutcome(true, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or JsonException or System.Security.Cryptography.CryptographicException)
        {
            // A half-written scratch file is removed rather than left for the
            // next launch to trip over - and a scratch file that will not delete
            // is of no consequence, since nothing reads it and the old document
            // is still the good one.
            try
            {
                if (File.Exists(scratch))
                {
                    File.Delete(scratch);
                }
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }

            // Just the message goes back; the exception is not rethrown, so a caller sees only
            // SaveOutcome.
            return new SaveOutcome(false, "Your settings could not be saved: " + exception.Message);
        }
    }

    private static AppSettings Load(string path, JsonSerializerOptions format, out string? message)
    {
        message = null;

        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        string json;

        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The file is there and the whole configuration went with it, so
            // this has to be said rather than defaulting in silence.
            message = "Your settings could not be read, so the defaults were used: " + exception.Message;

            return new AppSettings();
        }

        try
        {
            // A file holding just the JSON literal null deserialises to null and ends up here, not
            // in the catch.
            if (JsonSerializer.Deserialize<AppSettings>(json, format) is { } loaded)
            {
                return loaded;
            }

            message = "The settings file was empty, so the defaults were used.";

            return new AppSettings();
        }
        catch (JsonException exception)
        {
            // One group of settings that cannot be read is not the whole file's
            // problem. Keeping what parses and defaulting the rest is the trade:
            // nothing that could have been kept is lost, and nothing is adopted
            // that was not deserialised.
            if (Salvage(json, format, out var dropped) is { } salvaged)
            {
                message = dropped.Count == 1
                    ? "One group of settings could not be read and went back to its default: "
                      + dropped[0] + ". Everything else was kept."
                    : "Some settings could not be read and went back to their defaults: "
                      + string.Join(", ", dropped) + ". Everything else was kept.";

                return salvaged;
            }

            // A file that will not parse is set aside rather than overwritten on
            // the next save, so the user can recover from it.
            var aside = path + ".broken";

            try
            {
                // Overwrite replaces an older .broken copy, so only the latest unreadable file is
                // kept.
                File.Move(path, aside, overwrite: true);

                message = "Your settings could not be read, so the defaults were used. The old file was kept at " + aside + ".";
            }
            catch (Exception moveFailure) when (moveFailure is IOException or UnauthorizedAccessException)
            {
                // When even the move fails, the file stays in place and the next save overwrites
                // it.
                message = "Your settings could not be read, so the defaults were used: " + exception.Message;
            }

            return new AppSettings();
        }
    }

    /// <summary>
    /// Deserialises <paramref name="json"/> a top-level group at a time, so a
    /// group that cannot be read is the one that goes back to its defaults
    /// rather than all of them.
    ///
    /// <para>The file's top level is one object per group, so taking a group's
    /// text out and giving the rest back to the deserialiser drops only that
    /// group. Each removal leaves one fewer bad group, so this ends within one
    /// pass per group, and gives up (null) when the error does not say which
    /// group failed.</para>
    /// </summary>
    internal static AppSettings? Salvage(
        string json,
        JsonSerializerOptions format,
        out List<string> dropped)
    {
        dropped = [];

        Dictionary<string, string> groups;

        try
        {
            using var document = JsonDocument.Parse(json);

            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Ordinal keys match the case of the names in JsonException.Path, so Remove finds the
            // group the error points to.
            groups = document.RootElement.EnumerateObject().ToDictionary(
                prop => prop.Name,
                prop => prop.Value.GetRawText(),
                StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return null;
        }

        // One attempt per group plus one more: each failed attempt names at
        // most one group to take out.
        for (var attempt = 0; attempt <= groups.Count; attempt++)
        {
            // Key names are re-escaped through the serialiser, while each value is its raw text,
            // copied as it was.
            var document = '{' + string.Join(',',
                               groups.Select(g => JsonSerializer.Serialize(g.Key) + ':' + g.Value)) + '}';

            try
            {
                return JsonSerializer.Deserialize<AppSettings>(document, format);
            }
            catch (JsonException exception)
            {
                // An error whose path has no group, or names a group already removed, would fail
                // the same way again, so giving up stops the loop.
                if (TopLevelGroupOf(exception.Path) is not { } group || !groups.Remove(group))
                {
                    // Not a named group the parse was at: there is nothing to
                    // take out and try again.
                    return null;
                }

                dropped.Add(group);
            }
        }

        return null;
    }

    /// <summary>
    /// Repairs colours that were written poisoned by an earlier version,
    /// without touching any that a user deliberately picked.
    ///
    /// <para>Reading performs no write of its own: a settings file can be on a
    /// read-only location, and a constructor that throws on those would leave
    /// the application unable to start.</para>
    /// </summary>
    internal static AppSettings HealPoisonedColours(AppSettings settings)
    {
        var healedStyles = PoisonedColours.Heal(settings.LastUsedToolStyles);
        var healedDefaults = PoisonedColours.Heal(settings.ToolDefaults);
        var healedInk = PoisonedColours.HealWatermarkInk(settings.Watermark.Colour);
        // default is the all-zero colour, which for the watermark ink counts as poisoned; any such
        // template makes every template go through HealWatermarkInk.
        var anyTemplateNeedsHealing = settings.WatermarkTemplates.Any(
            t => t.Watermark.Colour == default);
        var healedTemplates = anyTemplateNeedsHealing
            ? settings.WatermarkTemplates.Select(t => t with
            {
                Watermark = t.Watermark with
                {
                    Colour = PoisonedColours.HealWatermarkInk(t.Watermark.Colour),
                },
            }).ToList()
            : (IReadOnlyList<WatermarkTemplate>)settings.WatermarkTemplates;

        // Heal gives the same instances back when nothing changed, so reference equality is how an
        // untouched load keeps the original settings object.
        if (ReferenceEquals(healedStyles, settings.LastUsedToolStyles)
            && ReferenceEquals(healedDefaults, settings.ToolDefaults)
            && healedInk == settings.Watermark.Colour
            && !anyTemplateNeedsHealing)
        {
            return settings;
        }

        return settings with
        {
            LastUsedToolStyles = healedStyles,
            ToolDefaults = healedDefaults,
            Watermark = settings.Watermark with { Colour = healedInk },
            WatermarkTemplates = healedTemplates,
        };
    }

    /// <summary>
    /// The settings group a deserialisation error points into, however deep -
    /// <see cref="JsonException.Path"/> is the property the reader stopped at,
    /// so a group broken by its own contents surfaces as a nested path like
    /// "$.Recovery.IdleJpegQuality", whose first segment is the group. Returns
    /// null when no group name can be recovered.
    /// </summary>
    private static string? TopLevelGroupOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // "$.Recovery.IdleJpegQuality" comes out as "Recovery.IdleJpegQuality" and then
        // "Recovery"; "$[0]" comes out as "[0]", which leaves an empty name and therefore null.
        var trimmed = (path.StartsWith('$') ? path[1..] : path).TrimStart('.');

        var end = trimmed.IndexOfAny(['.', '[']);

        var name = end < 0 ? trimmed : trimmed[..end];

        return string.IsNullOrEmpty(name) ? null : name;
    }

    public static string DefaultPath()
        => AppPaths.Roaming("settings.json");
}

public sealed record SaveOutcome(bool Success, string? Message);
