using Avalonia.Threading;
using Zenrenor.Core.Documents;

namespace Zenrenor.App.Editor;

/// <summary>
/// Keeps a capture that was not backed up recoverable as a working draft.
/// </summary>
/// <remarks>
/// <para>
/// A backed-up capture is saved where the backup already is (<see cref="AutoSave"/>). Everything
/// else previously had no `.snapx` at all and lived only in the editor until it was closed — so a
/// closed window took the work with it.
/// </para>
/// <para>
/// The writing itself is <see cref="DraftStore"/>'s: one file per document, written atomically
/// and rewritten in place. This class adds only <b>when</b>, and the quiet period that makes
/// "when" mean something: saving on every mark would mean re-encoding the whole document for
/// each stroke.
/// </para>
/// </remarks>
public sealed class DraftWriter : IDisposable
{
    private readonly CaptureDocument _document;
    private readonly DispatcherTimer _timer;
    private bool _stopped;
    private bool _pendingChange;
    private bool _hasDraft;

    /// <summary>What the drafts caption currently reads.</summary>
    public string Status { get; private set; } = "Local only";

    /// <summary>Raised, on the UI thread, when <see cref="Status"/> changes.</summary>
    public event EventHandler? StatusChanged;

    private void SetStatus(string value)
    {
        Status = value;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A document that arrives already marked up is pending at construction, and a
    /// <c>Changed</c> subscriber that joins afterwards has already missed it. The status is
    /// seeded here, because a subscriber cannot be told there was a change it never saw.
    /// </summary>
    public DraftWriter(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        _document = document;
        // Seeded before subscribing, so a document that already carries markup is treated as
        // pending even though no Changed event will report it.
        _pendingChange = AutoSave.HasSomethingWorthKeeping(document);
        _timer = new DispatcherTimer { Interval = AutoSave.Quiet };
        _timer.Tick += (_, _) => SyncNow();
        _document.Changed += OnChanged;

        if (_pendingChange)
        {
            // Set directly rather than through SetStatus, because nothing can have subscribed to
            // StatusChanged while the constructor is still running.
            Status = "Saving draft…";
            _timer.Start();
        }
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        if (_stopped)
        {
            return;
        }

        _pendingChange = true;
        SetStatus("Saving draft…");
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>Writes the draft now rather than waiting for the quiet period.</summary>
    public void SyncNow()
    {
        _timer.Stop();

        if (_stopped)
        {
            return;
        }

        Settle();
    }

    /// <summary>
    /// Writes the draft if there is anything to keep, and removes it if there is not.
    /// Either way the status is then accurate.
    /// </summary>
    private void Settle()
    {
        // Cleared first so a failed save does not leave a pending flag that makes Stop write
        // again.
        _pendingChange = false;

        if (AutoSave.HasSomethingWorthKeeping(_document))
        {
            bool saved = DraftStore.Save(_document);
            // OR-ed so a failed save after an earlier success still remembers that a draft file
            // exists.
            _hasDraft |= saved;
            SetStatus(saved ? "Draft saved locally" : "Draft not saved — use File > Save project");
        }
        else
        {
            // Undoing every change leaves nothing worth recovering; keeping the draft would
            // resurrect an empty canvas next time.
            DraftStore.Discard(_document);
            _hasDraft = false;
            SetStatus("Local only");
        }
    }

    /// <summary>
    /// Gives up on the draft entirely — called when the person chooses Don't Save. Stops the
    /// quiet-period save from racing the deletion and recreating the draft.
    /// </summary>
    public void DiscardNow()
    {
        _timer.Stop();

        if (_stopped)
        {
            return;
        }

        // Clearing the pending flag keeps a later Stop from writing the draft straight back.
        _pendingChange = false;
        DraftStore.Discard(_document);
        _hasDraft = false;
        SetStatus("Local only");
    }

    /// <summary>
    /// Stops writing, after a final save of anything still pending — so a change made less than
    /// two seconds before the editor closed is not lost, which is the very loss this prevents.
    /// </summary>
    public void Stop()
    {
        if (_stopped)
        {
            return;
        }

        _document.Changed -= OnChanged;
        _timer.Stop();
        // Set before the final Settle, so SyncNow and OnChanged ignore anything that arrives
        // during it.
        _stopped = true;

        if (_pendingChange)
        {
            Settle();
        }

        // Only the path claim is dropped; the draft file itself stays on disk for recovery.
        if (_hasDraft)
        {
            DraftStore.Forget(_document);
        }
    }

    /// <summary><see cref="Stop"/>, for the editor's close path.</summary>
    public void Dispose() => Stop();
}
