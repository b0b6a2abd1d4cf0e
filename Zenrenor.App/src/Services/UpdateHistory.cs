using System.Text.Json;
using System.Text.Json.Serialization;
using Zenrenor.Core;

namespace Zenrenor.App.Services;

/// <summary>What an update attempt came to.</summary>
public enum UpdateAttemptOutcome
{
    UpToDate,
    Updated,
    Skipped,
}

/// <summary>One update attempt.</summary>
/// <param name="Rejection">The <c>UpdateRejection</c> name when the update was refused, otherwise null.</param>
public sealed record UpdateAttempt(UpdateAttemptOutcome Outcome, string? Rejection, string? Version, DateTimeOffset WhenUtc);

/// <summary>
/// The last update attempt and how many refusals in a row led up to it, kept in a small file so
/// a fault in updating can be noticed across runs.
/// </summary>
public sealed record UpdateHistory
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public static string DefaultPath => AppPaths.Local("update-history.json");

    public UpdateAttempt? Last { get; init; }

    /// <summary>Refusals since the last attempt that was not refused.</summary>
    public int ConsecutiveRefusals { get; init; }

    public static UpdateHistory Read() => ReadFrom(DefaultPath);

    /// <summary>An unreadable or missing file reads as no history.</summary>
    public static UpdateHistory ReadFrom(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UpdateHistory>(File.ReadAllText(path), Json) ?? new UpdateHistory()
                : new UpdateHistory();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new UpdateHistory();
        }
    }

    public static void Record(UpdateAttemptOutcome outcome, string? rejection, string? version)
    {
        var before = Read();
        var refused = !string.IsNullOrEmpty(rejection);
        var after = new UpdateHistory
        {
            Last = new UpdateAttempt(outcome, refused ? rejection : null, version, DateTimeOffset.UtcNow),
            ConsecutiveRefusals = refused ? before.ConsecutiveRefusals + 1 : 0,
        };
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        File.WriteAllText(DefaultPath, JsonSerializer.Serialize(after, Json));
    }
}
