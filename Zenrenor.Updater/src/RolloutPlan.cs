using System.Text;
using System.Text.Json;

namespace Zenrenor.Updater;

/// <summary>
/// What the feed says about how much of the audience should be moved to the offered release
/// right now.
/// </summary>
/// <remarks>
/// Missing, unreadable, unparseable, oversized and non-conforming documents all collapse to
/// <c>null</c>, which means there is no plan and leaves every pre-existing publish path
/// untouched. A half-rollout is something an operator has to ask for and must never be something
/// the gate does by accident.
/// </remarks>
public sealed record RolloutPlan
{
    /// <summary>
    /// What is published alongside each channel's feed, e.g. <c>rollout.disconnect.json</c>.
    /// </summary>
    /// <remarks>
    /// Deliberately outside the version-scoped half of the feed namespace:
    /// this file has to exist and be overwritten before a release,
    /// not inside one's own directory.
    /// </remarks>
    public static string FileNameFor(string channel) => "rollout." + channel + ".json";

    /// <summary>
    /// The version this plan applies to. Anything else is ignored rather than guessed at, so
    /// that a plan left over from a release that has since been withdrawn cannot throttle the
    /// one that replaced it.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// <c>0</c> is not "off", it is the pause state: the release is in place but no ring at
    /// all has reached it yet. <c>100</c> is "everyone, promptly."
    /// </summary>
    public required int Percent { get; init; }

    /// <summary>The plan under which every release is for everybody.</summary>
    public static RolloutPlan EveryoneFor(string version) => new() { Version = version, Percent = 100 };

    /// <summary>
    /// Reads a <c>rollout.&lt;channel&gt;.json</c> document, or returns <c>null</c>.
    /// </summary>
    /// <remarks>
    /// <c>null</c> means there is no plan, and no machine may apply one it cannot see.
    /// </remarks>
    public static RolloutPlan? TryParse(string json)
    {
        // Null, empty and whitespace-only input all mean no plan.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // A source can serve a file of any size, and this document has no business being
        // large: it holds a version string and a percentage, so nothing legitimate comes
        // close to this.
        if (json.Length > MaxJsonLength)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A missing, non-string or empty version means no plan. Surrounding whitespace is
            // trimmed only after this check.
            if (!root.TryGetProperty("version", out JsonElement version)
                || version.ValueKind != JsonValueKind.String
                || version.GetString() is not { Length: > 0 } offeredVersion)
            {
                return null;
            }

            // A fractional number or one beyond Int32 fails TryGetInt32 and means no plan. An
            // integer outside the range is clamped instead, so 150 becomes 100 and -5 becomes 0.
            if (!root.TryGetProperty("percent", out JsonElement percentElement)
                || percentElement.ValueKind != JsonValueKind.Number
                || !percentElement.TryGetInt32(out int percent))
            {
                return null;
            }

            // A JSON exception below becomes null. Any other exception type still propagates to
            // the caller.
            return new RolloutPlan
            {
                Version = offeredVersion.Trim(),
                Percent = Math.Clamp(percent, 0, 100),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Upper bound on a plan document's length, honoured before the parser is handed anything.
    /// </summary>
    public const int MaxJsonLength = 4096;

    /// <summary>
    /// Whether this machine is inside the part of the audience the plan has reached.
    /// </summary>
    /// <remarks>
    /// A plan for a different version is ignored, not applied: this gate holds the approval of
    /// the release to a fraction, and assuming which release a stale fraction is about would be
    /// guessing.
    /// </remarks>
    public bool AllowsThisMachine(string machineIdentity, string offeredVersion) =>
        !string.Equals(Version, offeredVersion?.Trim(), StringComparison.OrdinalIgnoreCase)
        || RolloutRing.HasReached(machineIdentity, offeredVersion, Percent);
}
