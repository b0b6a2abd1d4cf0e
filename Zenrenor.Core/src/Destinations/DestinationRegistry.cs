using System.Collections.ObjectModel;

namespace Zenrenor.Core.Destinations;

/// <summary>
/// Where a capture can go next.
///
/// Destinations are added here by id, and callers reach them through the registry rather
/// than naming a concrete destination, so a destination can be added without the rest of
/// the application knowing it exists.
/// </summary>
public sealed class DestinationRegistry
{
    private readonly List<ICaptureDestination> _destinations = new();

    public IReadOnlyList<ICaptureDestination> All => _destinations;

    /// <summary>The destinations a capture can currently be sent to.</summary>
    public IReadOnlyList<ICaptureDestination> Ready
    {
        get
        {
            var ready = new List<ICaptureDestination>();
            // Availability is read afresh on each access, so a destination can move in or out of
            // this list between calls without re-registering.
            ready.AddRange(_destinations.Where(d => d.Availability.IsReady));
            // A new list each time, wrapped read-only, so callers cannot add to the registry
            // through it.
            return new ReadOnlyCollection<ICaptureDestination>(ready);
        }
    }

    public DestinationRegistry Add(ICaptureDestination destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Ids are compared with ==, which is ordinal, matching Find; a second destination with the
        // same id would otherwise never be reachable by Find.
        if (_destinations.Any(d => d.Id == destination.Id))
        {
            throw new InvalidOperationException(
                $"A destination with the id \"{destination.Id}\" is already registered.");
        }

        _destinations.Add(destination);
        // Returns the registry so registrations can be chained.
        return this;
    }

    public ICaptureDestination? Find(string id)
        => _destinations.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// A check that runs before any destination is given the capture.
    ///
    /// It may hand back a different payload to send instead; returning null stops the send.
    /// Because it sits here, it applies to every destination, including the ones that do
    /// not exist yet, without each of them having to remember.
    /// </summary>
    public Func<DestinationPayload, CancellationToken, Task<DestinationPayload>>? PreSendGate { get; set; }

    /// <summary>
    /// Hand a capture to one destination.
    ///
    /// Never throws. A destination that cannot take the capture says so in the result, and
    /// it falls to the caller to say that out loud.
    /// </summary>
    public async Task<DestinationResult> SendAsync(
        string id,
        DestinationPayload payload,
        CancellationToken cancellationToken = default)
    {
        // A null payload is a caller bug and throws; every other failure below comes back as a
        // result.
        ArgumentNullException.ThrowIfNull(payload);

        var destination = Find(id);
        if (destination is null)
        {
            // An unknown id is reported rather than thrown, keeping the never-throws promise.
            return DestinationResult.Fail($"There is no destination called \"{id}\".");
        }

        var availability = destination.Availability;
        if (!availability.IsReady)
        {
            // The destination's own reason is shown when it gives one; the generic sentence is
            // only a fallback.
            return DestinationResult.Fail(availability.Detail ?? $"{destination.DisplayName} is not available.");
        }

        // A destination is trusted with a file that is still there; checking that once,
        // here, saves every destination from having to.
        if (!File.Exists(payload.FilePath))
        {
            return DestinationResult.Fail(
                $"The capture is no longer at {payload.FilePath}, so it could not be sent.");
        }

        // The gate runs after the existence check, so it never sees a missing file; the file check
        // is not repeated for a replacement payload.
        if (PreSendGate is not null)
        {
            DestinationPayload? reviewed;
            try
            {
                reviewed = await PreSendGate(payload, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return DestinationResult.Fail($"Sending to {destination.DisplayName} was cancelled.");
            }
            catch (Exception ex)
            {
                return DestinationResult.Fail($"Nothing was sent: {ex.Message}");
            }

            // Null means the gate declined, which is reported as a plain failure rather than an
            // error.
            if (reviewed is null)
            {
                return DestinationResult.Fail("Nothing was sent.");
            }

            payload = reviewed;
        }

        try
        {
            return await destination.SendAsync(payload, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Caught before the general handler so cancellation gets its own sentence instead of
            // an exception message.
            return DestinationResult.Fail($"Sending to {destination.DisplayName} was cancelled.");
        }
        catch (Exception ex)
        {
            // Any other exception from the destination becomes a failure carrying its message, so
            // nothing escapes to the caller.
            return DestinationResult.Fail($"{destination.DisplayName} could not be reached: {ex.Message}");
        }
    }

    /// <summary>
    /// The cloud destinations that are not built yet — each of them openly unavailable,
    /// with the thing it is waiting on.
    ///
    /// They are registered rather than simply absent because one that is missing is
    /// indistinguishable from one that was never planned. A user sees the gap, and why,
    /// instead of discovering it.
    /// </summary>
    public DestinationRegistry AddUnbuiltCloudDestinations()
    {
        // Three of these share one requirement; each still registers under its own id.
        foreach (var (id, name, requirement) in new[]
        {
            ("teams", "Microsoft Teams", "a Microsoft 365 app registration"),
            ("slack", "Slack", "a Slack app and its OAuth credentials"),
            ("onedrive", "OneDrive", "a Microsoft 365 app registration"),
            ("googledrive", "Google Drive", "a Google Cloud OAuth client"),
            ("dropbox", "Dropbox", "a Dropbox app key"),
            ("sharepoint", "SharePoint", "a Microsoft 365 app registration"),
        })
        {
            // Add throws on a duplicate id, so calling this twice on one registry throws.
            Add(new UnbuiltDestination(id, name, requirement));
        }

        return this;
    }
}
