namespace Zenrenor.Core.Destinations;

/// <summary>
/// A destination the product names, which exists nowhere yet.
///
/// It registers anyway, because one that is simply missing is indistinguishable, to a
/// person pressing share, from one that was never planned. Openly unavailable, with the
/// thing it is waiting on, is the honest version of the same gap.
/// </summary>
public sealed class UnbuiltDestination : ICaptureDestination
{
    private readonly string _requirement;

    public UnbuiltDestination(string id, string displayName, string requirement)
    {
        Id = id;
        DisplayName = displayName;
        _requirement = requirement;
    }

    public string Id { get; }

    public string DisplayName { get; }

    /// <summary>
    /// Always true, since every entry it stands for is a cloud service.
    /// </summary>
    public bool LeavesThisMachine => true;

    /// <summary>
    /// Built on each read; the sentence names the requirement and tells the user what to do
    /// meanwhile.
    /// </summary>
    public DestinationAvailability Availability => DestinationAvailability.NotImplemented(
        $"Sending to {DisplayName} is not built yet. It needs {_requirement}, which has not been " +
        "set up. Save the capture and attach it by hand for now.");

    public Task<DestinationResult> SendAsync(
        DestinationPayload payload,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(DestinationResult.Fail(Availability.Detail!));
}
