namespace Zenrenor.Core.Storage;

/// <summary>
/// What the user is told about where a capture's copy lives, together with the service that
/// keeps it there, so callers need not parse the sentence to learn the service.
/// </summary>
public sealed record CaptureLocationPromise(SyncService Service, string Promise)
{
    /// <summary>
    /// No service means nothing leaves the machine, which is the whole of what Zenrenor promises.
    /// </summary>
    public bool StaysOnThisComputer => Service == SyncService.None;
}
