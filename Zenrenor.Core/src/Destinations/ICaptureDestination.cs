namespace Zenrenor.Core.Destinations;

/// <summary>Somewhere a capture can be sent.</summary>
public interface ICaptureDestination
{
    /// <summary>Stable key the registry finds the destination by.</summary>
    string Id { get; }

    string DisplayName { get; }

    /// <summary>Read afresh each time: whether the destination can be used now, and why not.</summary>
    DestinationAvailability Availability { get; }

    /// <summary>True when sending hands the capture to something outside this computer.</summary>
    bool LeavesThisMachine { get; }

    Task<DestinationResult> SendAsync(DestinationPayload payload, CancellationToken cancellationToken = default);
}

public enum DestinationReadiness
{
    Ready,
    NotConfigured,
    NotImplemented,
    Unavailable,
}
