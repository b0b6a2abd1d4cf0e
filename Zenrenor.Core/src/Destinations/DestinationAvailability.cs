namespace Zenrenor.Core.Destinations;

/// <summary>
/// Whether a destination can be used right now.
///
/// A destination that is not there carries the reason, because that reason is what the
/// user is shown. "Not available" on its own would leave them guessing.
/// </summary>
public sealed record DestinationAvailability
{
    /// <summary>
    /// A single shared instance; Ready carries no Detail.
    /// </summary>
    public static DestinationAvailability Ready { get; } = new() { Readiness = DestinationReadiness.Ready };

    /// <summary>
    /// Only Ready counts; every other readiness value blocks a send.
    /// </summary>
    public bool IsReady => Readiness == DestinationReadiness.Ready;

    public required DestinationReadiness Readiness { get; init; }

    /// <summary>Something a person can act on.</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Each factory fixes the readiness and requires a detail, so a blocked destination always has
    /// a reason to show.
    /// </summary>
    public static DestinationAvailability NotConfigured(string detail) =>
        new() { Readiness = DestinationReadiness.NotConfigured, Detail = detail };

    public static DestinationAvailability NotImplemented(string detail) =>
        new() { Readiness = DestinationReadiness.NotImplemented, Detail = detail };

    public static DestinationAvailability Unavailable(string detail) =>
        new() { Readiness = DestinationReadiness.Unavailable, Detail = detail };
}
