namespace Zenrenor.Core.Recording;

/// <summary>
/// Keeps trim extraction from piling up behind a handle being dragged (FEATURE-P4-007).
///
/// WHY this is not just "a lock around the seek": a drag produces positions far faster than
/// one player can be seeked, and the positions that pile up are all for the <b>same</b>
/// handle — only the last one is still true by the time a seek could start. So each edge
/// keeps exactly one slot, a request overwrites the slot for its own handle, and the
/// caller polls <see cref="Next"/>. Long gone positions never queue behind recent ones.
/// </summary>
public sealed class TrimPreviewCoalescer
{
    private readonly object _gate = new();
    private readonly Dictionary<TrimHandle, TimeSpan> _pending = new();
    private bool _busy;

    /// <summary>
    /// How many requests landed in a slot that an earlier request was still waiting in.
    /// </summary>
    public int Superseded { get; private set; }

    /// <summary>True when nothing is pending and nothing is running — a drag has finished.</summary>
    public bool Idle
    {
        // Idle needs both conditions: a worker between its last Next and an empty queue still
        // counts as busy.
        get { lock (_gate) return !_busy && _pending.Count == 0; }
    }

    /// <summary>
    /// Record a request. Returns true when the caller should start a worker — false when one
    /// is already running and this slot was just overwritten, which is the whole point: a
    /// drag adds nothing but the latest value.
    /// </summary>
    public bool Request(TrimHandle handle, TimeSpan position)
    {
        lock (_gate)
        {
            // Superseded counts only overwrites of a slot still waiting, not requests that arrive
            // while a worker runs on an empty slot.
            if (_pending.ContainsKey(handle))
            {
                Superseded++;
            }
            _pending[handle] = position;
            // Only the first request while idle gets true, so at most one worker is started at a
            // time.
            if (_busy)
            {
                return false;
            }
            _busy = true;
            return true;
        }
    }

    /// <summary>
    /// Take the next request to serve, or clear busy when there is none.
    ///
    /// The start edge drains first: moving the start later invalidates positions the end
    /// request is still about, so serving the end first would test a range that is about
    /// to stop existing.
    /// </summary>
    public (TrimHandle Handle, TimeSpan Position)? Next()
    {
        lock (_gate)
        {
            // The fixed array sets the drain order, start edge before end edge.
            foreach (var handle in new[] { TrimHandle.Start, TrimHandle.End })
            {
                if (_pending.TryGetValue(handle, out var position))
                {
                    _pending.Remove(handle);
                    return (handle, position);
                }
            }
            // Busy is cleared under the same lock that found the slots empty, so a Request racing
            // with this either is served or starts a new worker.
            _busy = false;
            return null;
        }
    }

    /// <summary>Forget everything — the extractor was disposed mid-drag.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _pending.Clear();
            _busy = false;
        }
    }
}
