using Zenrenor.App.Services;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Views;

/// <summary>
/// What a trip through the overlay produced: a region, or an explanation.
/// </summary>
/// <remarks>
/// When both are <see langword="null"/> the user backed out. They are
/// distinguished because "nothing captured" and "we know why" are different
/// promises to the person waiting at the other end.
/// </remarks>
public sealed record RegionSelection(PhysicalRect? Region, string? FailureMessage)
{
    /// <summary>True when the user backed out without drawing anything.</summary>
    public bool UserCancelled => Region is null && FailureMessage is null;

    /// <summary>
    /// The desktop the region was dragged out of. Null when no snapshot could
    /// be obtained.
    /// </summary>
    public FrozenDesktop? Snapshot { get; init; }

    /// <summary>The monitor the selection ran on.</summary>
    public string? MonitorId { get; init; }
}
