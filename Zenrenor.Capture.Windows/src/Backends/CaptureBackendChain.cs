using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>One backend dislodged during a session: what it fell back to, when, and why.</summary>
internal sealed record BackendDemotion(string Backend, string FellBackTo, int CaptureNumber, string Reason);

/// <summary>
/// Tries the chosen backend and, if it fails, demotes it and falls through to the next - it never
/// surfaces a failure while an alternative remains.
/// </summary>
/// <remarks>
/// This is what makes <c>IsAvailable</c> advisory rather than decisive. A probe and the first real
/// capture can disagree, so the first capture is the real test, and when it (or a later one) fails the
/// backend is demoted for the rest of the session and the capture is retried on the next.
///
/// The lowest-priority backend is never demoted: falling past the end of the chain leaves nothing
/// to try, so the failure is reported as-is rather than swallowed.
/// </remarks>
internal sealed class CaptureBackendChain : ICaptureBackend, ICapturePreparer, IDisposable
{
    private readonly IReadOnlyList<ICaptureBackend> _ordered;
    private readonly Action<string>? _log;
    private readonly Action<nint>? _beforeCapture;
    /// <summary>
    /// Demotions are tracked by Name with ordinal comparison, so two backends sharing a name are
    /// demoted together.
    /// </summary>
    private readonly HashSet<string> _demoted = new(StringComparer.Ordinal);
    private readonly List<BackendDemotion> _demotions = [];
    /// <summary>
    /// One gate guards _active, _captures, _demoted and _demotions; backend calls themselves run
    /// outside it so a slow capture does not block readers.
    /// </summary>
    private readonly object _gate = new();

    private ICaptureBackend _active;
    private int _captures;

    public CaptureBackendChain(IEnumerable<ICaptureBackend> backends, Action<string>? log = null, Action<nint>? beforeCapture = null)
    {
        // Sorting here fixes the fallback order for the whole session; the last entry is the
        // lowest-priority safety net that Demote never removes.
        _ordered = backends.OrderByDescending(b => b.Priority).ToList();
        if (_ordered.Count == 0)
            throw new ArgumentException("A capture chain needs at least one backend.", nameof(backends));

        // Starts on the top-priority backend without probing; the first capture is what confirms
        // or demotes it.
        _active = _ordered[0];
        _log = log;
        _beforeCapture = beforeCapture;
    }

    /// <inheritdoc />
    public string Name => _active.Name;

    // A chain with any backend can capture, and keeps this constant rather than tracking which
    // backends are still live: availability of the *whole* is what callers ask about, and the
    // per-capture win/demote bookkeeping lives in `_demoted`, not here.
    /// <inheritdoc />
    public bool IsAvailable => true;

    /// <inheritdoc />
    public int Priority => _active.Priority;

    /// <summary>Backends dislodged during this session, in the order they happened.</summary>
    public IReadOnlyList<BackendDemotion> Demotions
    {
        // Returns a snapshot copy so callers can enumerate while another thread adds a demotion.
        get { lock (_gate) return _demotions.ToList(); }
    }

    /// <summary>
    /// A one-line user-facing fallback warning, or <c>null</c> when nothing was dislodged.
    /// </summary>
    public string? FallbackWarning
    {
        get
        {
            lock (_gate)
            {
                if (_demotions.Count == 0) return null;

                return string.Join("; ",
                    _demotions.Select(d => $"{d.Backend}, demoted to {d.FellBackTo} on {Ordinal(d.CaptureNumber)} capture: {d.Reason}"));
            }
        }
    }

    // Reads "first"/"second"/"third" for 1-3 and falls back to "capture N" beyond that.
    private static string Ordinal(int captureNumber) => captureNumber switch
    {
        1 => "first",
        2 => "second",
        3 => "third",
        _ => $"capture {captureNumber}",
    };

    /// <inheritdoc />
    public string Describe()
    {
        lock (_gate)
        {
            // Reads _demoted under the gate because Demote mutates the set from capture threads.
            var chain = _ordered.Select(b => $"{b.Name}({(_demoted.Contains(b.Name) ? "demoted" : "ready")}, priority {b.Priority})");
            return $"Active {_active.Name}. Chain: {string.Join(", ", chain)}";
        }
    }

    // The shape-specific methods below all funnel into `Attempt`; the one reason each differs is
    // `needsWindowSupport`, which is what makes the window path skip backends that cannot do it.
    /// <inheritdoc />
    public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options) =>
        Attempt(backend => backend.CaptureRegion(region, options), needsWindowSupport: false, targetWindow: 0);

    /// <inheritdoc />
    public void PrepareRegion(PhysicalRect region, CaptureOptions options)
    {
        ICaptureBackend active;
        // Only the reference is read under the lock; preparing runs outside it, so the active
        // backend may change before the prepare lands.
        lock (_gate)
        {
            active = _active;
        }
        (active as ICapturePreparer)?.PrepareRegion(region, options);
    }

    /// <inheritdoc />
    public void PrepareWhereTheNextCaptureIsLikelyToLand(CaptureOptions options)
    {
        ICaptureBackend active;
        lock (_gate)
        {
            active = _active;
        }
        (active as ICapturePreparer)?.PrepareWhereTheNextCaptureIsLikelyToLand(options);
    }

    /// <summary>
    /// Walks _ordered without the gate; the list is never modified after construction, so this
    /// needs no lock.
    /// </summary>
    public void DiscardPrepared()
    {
        // Across the whole chain, not just the active backend - a demotion can leave a prepared
        // frame behind on the one that just lost.
        foreach (var backend in _ordered)
            (backend as ICapturePreparer)?.DiscardPrepared();
    }

    /// <inheritdoc />
    public CaptureResult CaptureWindow(nint windowHandle, CaptureOptions options) =>
        // Backends that declare they cannot capture windows are skipped, and an `Unsupported`
        // answer moves on to the next backend without demoting anything.
        Attempt(backend => backend.CaptureWindow(windowHandle, options), needsWindowSupport: true, windowHandle);

    /// <inheritdoc />
    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options) =>
        Attempt(backend => backend.CaptureDisplay(monitorId, options), needsWindowSupport: false, targetWindow: 0);

    private CaptureResult Attempt(
        Func<ICaptureBackend, CaptureResult> capture,
        bool needsWindowSupport,
        nint targetWindow)
    {
        // Invoked before the counter moves and outside the gate, once per request regardless of
        // how many backends are then tried.
        _beforeCapture?.Invoke(targetWindow);

        List<ICaptureBackend> candidates;
        int captureNumber;
        lock (_gate)
        {
            // Every request gets a number even if it fails, so demotion records can say which
            // capture it happened on.
            captureNumber = ++_captures;
            // A snapshot of undemoted backends; a demotion made by a concurrent capture does not
            // affect this loop.
            candidates = _ordered.Where(b => !_demoted.Contains(b.Name)).ToList();
        }

        // The last failure experienced, kept so that exhausting the chain reports *something*
        // rather than nothing.
        CaptureResult? lastFailure = null;

        foreach (var backend in candidates)
        {
            // Only a backend that declares CanCaptureWindows false is skipped; one without
            // IBackendCapabilities is still tried.
            if (needsWindowSupport && backend is IBackendCapabilities { CanCaptureWindows: false })
                continue;

            CaptureResult result;
            try
            {
                result = capture(backend);
            }
            catch (Exception ex)
            {
                // A backend must not throw, but if one does, falling through is the safe move.
                _log?.Invoke($"{backend.Name} threw during capture and has been demoted: {ex.GetType().Name}: {ex.Message}");
                // A throw is treated like a hard failure: demoted, unless it is the last backend.
                Demote(backend, captureNumber, $"{ex.GetType().Name}: {ex.Message}");
                lastFailure = CaptureResult.Fail(CaptureFailure.BackendFailure, $"{backend.Name} failed unexpectedly: {ex.Message}");
                continue;
            }

            if (result.Success)
            {
                // A success on a lower backend makes it active even though the ones above were not
                // demoted.
                lock (_gate) _active = backend;
                return result;
            }

            if (result.Failure == CaptureFailure.Unsupported)
            {
                // "I cannot answer this request" - definitive, and says nothing about this
                // backend's health, so it neither demotes the backend nor masquerades as a
                // backend failure. Ask the next backend.
                _log?.Invoke($"{backend.Name} does not support this request ({result.Message}); trying the next backend without demoting it.");
                // Each replaced failure is disposed so only the final one returned to the caller
                // still owns resources.
                lastFailure?.Dispose();
                lastFailure = result;
                continue;
            }

            // Any failure other than BackendFailure or Unsupported ends the request with that
            // result, without trying further backends.
            if (result.Failure != CaptureFailure.BackendFailure)
            {
                // Cancellation, a vanished target or a timeout is not a fault in the backend; repeating it elsewhere achieves nothing.
                return result;
            }

            // Transient failures such as a locked screen move on without demotion, so the backend
            // is tried again on the next capture.
            if (backend is IBackendCapabilities { LastFailureWasTransient: true })
            {
                // The backend itself said the failure was about the situation rather than a defect
                // in it, so this is NOT a demotion.
                _log?.Invoke($"{backend.Name} could not capture ({result.Message}); trying the next backend without demoting it - a transient condition, not a defect.");
                lastFailure?.Dispose();
                lastFailure = result;
                continue;
            }

            _log?.Invoke($"{backend.Name} could not capture ({result.Message}); trying the next backend.");
            Demote(backend, captureNumber, result.Message ?? "no reason given");
            lastFailure?.Dispose();
            lastFailure = result;
        }

        // Reached only when every candidate was skipped or failed; with all skipped for lacking
        // window support, the generic message is used.
        return lastFailure ?? CaptureResult.Fail(CaptureFailure.BackendFailure, "No capture backend was able to take this capture.");
    }

    private void Demote(ICaptureBackend backend, int captureNumber, string reason)
    {
        lock (_gate)
        {
            // Compared by reference, not name, so only the exact lowest-priority instance is
            // protected.
            if (ReferenceEquals(backend, _ordered[^1]))
                return; // The safety net stays in place whatever else happens.

            _demoted.Add(backend.Name);

            // The first undemoted backend in priority order; the safety net is never demoted, so
            // this is never null in practice.
            var fellBackTo = _ordered.FirstOrDefault(b => !_demoted.Contains(b.Name));
            if (fellBackTo is not null) _active = fellBackTo;

            _demotions.Add(new BackendDemotion(backend.Name, fellBackTo?.Name ?? "nothing", captureNumber, reason));
        }

        // Done outside the gate: holding the chain's lock across it would block every other
        // capture while the demoted backend drops its prepared frame.
        if (backend is ICapturePreparer preparer)
            preparer.DiscardPrepared();
    }

    /// <summary>
    /// Releases every backend the chain was handed.
    /// </summary>
    /// <remarks>
    /// The chain owns its members, so it must release them. A member that is not disposable is skipped.
    /// </remarks>
    public void Dispose()
    {
        foreach (var backend in _ordered)
            if (backend is IDisposable disposable) disposable.Dispose();
    }
}
