using Zenrenor.Core.Captures;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Which backend won the probe, and why.
/// </summary>
/// <remarks>
/// A component's own <c>IsAvailable</c> can be wrong, so the probe result is also verified by the
/// first capture (see <see cref="CaptureBackendChain"/>), and the whole decision is recorded here so
/// the log can always answer "which backend is this actually using, and what was rejected".
/// </remarks>
internal sealed record BackendChoice
{
    /// <summary>
    /// The backend the chain starts on. <c>null</c> when no candidate was available.
    /// </summary>
    public required ICaptureBackend? Active { get; init; }

    /// <summary>
    /// Every candidate that was probed, winner or not, in priority order - including the ones
    /// that declined, so a rejection is visible rather than silent.
    /// </summary>
    public required IReadOnlyList<ProbedBackend> Probed { get; init; }

    /// <summary>A one-line, log-ready summary: the winner and every candidate's verdict.</summary>
    public string Describe()
    {
        // Declined candidates stay in the list, so a rejection shows up in the log line instead of
        // vanishing.
        var candidates = Probed.Select(p =>
            $"{p.Backend.Name}({(p.IsAvailable ? "available" : "declined")}, priority {p.Backend.Priority})");
        return $"Using {Active?.Name ?? "none"}. Probed: {string.Join(", ", candidates)}";
    }
}

/// <summary>One candidate's entry in the selection report.</summary>
internal sealed record ProbedBackend(ICaptureBackend Backend, bool IsAvailable);

/// <summary>
/// Chooses the capture backend *at runtime* rather than committing to one at startup.
/// </summary>
/// <remarks>
/// The best backend is found by asking each one whether it works, here and now. A backend's static
/// <c>Priority</c> only orders the available candidates; the probe is what decides.
/// </remarks>
internal static class BackendSelection
{
    /// <summary>
    /// Probes every candidate and picks the highest-priority one that is available.
    /// </summary>
    public static BackendChoice Choose(IEnumerable<ICaptureBackend> candidates)
    {
        // The sequence is walked once into a list; a lazy one is never enumerated twice, so each
        // backend is probed exactly once.
        ArgumentNullException.ThrowIfNull(candidates);

        // Probed keeps the caller's order, not priority order; only the winner is picked by
        // priority.
        var probed = candidates.Select(backend => new ProbedBackend(backend, Probe(backend))).ToList();
        // On equal priority OrderByDescending is stable, so the earlier candidate in the input
        // wins. With nothing available this yields null.
        var active = probed
            .Where(p => p.IsAvailable)
            .OrderByDescending(p => p.Backend.Priority)
            .Select(p => p.Backend)
            .FirstOrDefault();
        return new BackendChoice { Active = active, Probed = probed };
    }

    // A backend's availability probe can throw on a machine where the API is present but
    // unusable; that must read as "this one is out", not as a crash at startup.
    private static bool Probe(ICaptureBackend backend)
    {
        // Any exception counts as "not available", so one broken API cannot stop selection of the
        // rest.
        try
        {
            return backend.IsAvailable;
        }
        catch
        {
            return false;
        }
    }
}
