using SkiaSharp;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Documents.Effects;
using Zenrenor.Core.History;

namespace Zenrenor.Core.Documents;

/// <summary>
/// A single capture: a base bitmap plus an ordered list of annotations and a history stack. The base
/// bitmap is never mutated in place—every destructive effect (crop, rotate, redaction) produces a new
/// bitmap via <see cref="ReplaceBaseImage"/> so undo can hand back the old one.
/// </summary>
public sealed class CaptureDocument : IDisposable
{
    private SKBitmap _baseImage;
    private SKBitmap? _originalImage;   // the uncropped capture, kept once a crop has happened
    private readonly List<AnnotationObject> _annotations = new();
    private readonly List<StepSequence> _sequences = new();
    private bool _disposed;

    /// <summary>Non-destructive image corrections.</summary>
    public EffectStack Effects { get; } = new();

    /// <summary>Which sequence new steps join (null until one has been chosen).</summary>
    private string? _activeSequenceId;

    /// <summary>The step most recently chosen to chain from.</summary>
    private StepObject? _referenceStep;

    /// <summary>Values destroyed by redaction, kept so the export can show them to the user.</summary>
    private readonly List<DestroyedValue> _pendingRedactionReceipt = new();

    /// <summary>Creates a document around a base bitmap and its capture metadata.</summary>
    public CaptureDocument(SKBitmap baseImage, CaptureMetadata? metadata = null)
    {
        ArgumentNullException.ThrowIfNull(baseImage);
        _baseImage = baseImage;
        Metadata = metadata;
        History = new HistoryStack();
    }

    /// <summary>
    /// The base image. Callers drawing annotations should not need this directly—use
    /// <see cref="AnnotationRenderer"/>—but the export / image-strip ops need it.
    /// </summary>
    public SKBitmap BaseImage => _baseImage;

    public int Width => _baseImage.Width;
    public int Height => _baseImage.Height;
    public SKSize Size => new(_baseImage.Width, _baseImage.Height);

    /// <summary>
    /// Where and from which monitor the capture came. Null for an image that was opened rather than
    /// captured.
    /// </summary>
    public CaptureMetadata? Metadata { get; set; }

    /// <summary>Path of the file this document was opened from, or null for an unsaved capture.</summary>
    public string? SourcePath { get; set; }

    /// <summary>The project folder, when this capture is part of one.</summary>
    public string? ProjectPath { get; set; }

    /// <summary>
    /// Edit history, shared across all annotations in this capture, so one Ctrl+Z walks back any edit
    /// in order.
    /// </summary>
    public HistoryStack History { get; }

    public IReadOnlyList<AnnotationObject> Annotations => _annotations;

    /// <summary>Every numbered sequence in this capture.</summary>
    public IReadOnlyList<StepSequence> StepSequences => _sequences;

    /// <summary>Whether there is unsaved state. Set by mutations; cleared by <see cref="MarkSaved"/>.</summary>
    public bool IsDirty { get; private set; }

    public event EventHandler? Changed;

    /// <summary>Whether any annotation redacts, obscures or conceals real content — and so whether
    /// export ought to check what it destroyed before writing.</summary>
    public bool HasRedactions => _annotations.Any(a => a.HidesOriginalContent);

    /// <summary>The hiding annotations, in order.</summary>
    public IReadOnlyList<AnnotationObject> HiddenContent
        => _annotations.Where(a => a.HidesOriginalContent).ToList();

    /// <summary>Destroyed values waiting to be shown to the user at export.</summary>
    public IReadOnlyList<DestroyedValue> PendingRedactionReceipt => _pendingRedactionReceipt;

    /// <summary>Records values destroyed now, so the export can state what a redaction actually destroyed.</summary>
    public void RecordDestroyedForReceipt(IEnumerable<DestroyedValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        _pendingRedactionReceipt.AddRange(values);
    }

    /// <summary>Clears destroyed values once the receipt has been offered at export.</summary>
    public void ClearPendingRedactionReceipt() => _pendingRedactionReceipt.Clear();

    /// <summary>
    /// Add an annotation. It gets a ZIndex one above the current highest, so new annotations draw on top.
    /// Returns nothing—the caller pairs this with an <see cref="AddMarkupAction"/> in history.
    /// </summary>
    public void Add(AnnotationObject annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        // New annotations go one above the highest ZIndex rather than at Count, since indices may
        // have gaps after removals.
        annotation.ZIndex = _annotations.Count == 0 ? 0 : _annotations.Max(a => a.ZIndex) + 1;
        _annotations.Add(annotation);

        // A numbered step belongs to a sequence: numbers are derived from position, never stored, so
        // inserting or deleting one renumbers the rest.
        if (annotation is StepObject step) SequenceFor(step.SequenceId).Add(step);
        Touch();
    }

    /// <summary>Remove an annotation. Returns true on removal.</summary>
    public bool Remove(AnnotationObject annotation)
    {
        if (!_annotations.Remove(annotation)) return false;

        // Remove a step from its sequence too, so the numbers close up behind it.
        if (annotation is StepObject step)
            _sequences.FirstOrDefault(s => s.Id == step.SequenceId)?.Remove(step);
        Touch();
        return true;
    }

    /// <summary>Re-insert a removed annotation at its previous index (for undo paths).</summary>
    public void Reinsert(AnnotationObject annotation, int listIndex, int sequenceIndex)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        // The index is clamped, so a stale position from history lands at an end instead of
        // throwing.
        _annotations.Insert(Math.Clamp(listIndex, 0, _annotations.Count), annotation);

        // A removed step returns to its sequence at its old position, so the numbering is exactly as
        // it was.
        if (annotation is StepObject step) SequenceFor(step.SequenceId).Insert(sequenceIndex, step);
        Touch();
    }

    public int IndexOf(AnnotationObject annotation) => _annotations.IndexOf(annotation);

    public AnnotationObject? ById(string id) => _annotations.FirstOrDefault(a => a.Id == id);

    /// <summary>
    /// Topmost annotation with a pick region containing <paramref name="documentPoint"/>, or null.
    /// </summary>
    public AnnotationObject? HitTest(SKPoint documentPoint)
    {
        // Walked from the end, since later entries draw on top; the first hit is therefore the
        // topmost.
        for (var i = _annotations.Count - 1; i >= 0; i--)
        {
            var ann = _annotations[i];
            if (ann.HitTest(documentPoint)) return ann;
        }
        return null;
    }

    /// <summary>All unlocked annotations whose bounds intersect <paramref name="marquee"/>.</summary>
    public IReadOnlyList<AnnotationObject> HitTest(SKRect marquee)
        => _annotations.Where(a => !a.Locked && a.GetBounds().IntersectsWith(marquee)).ToList();

    /// <summary>Move an annotation to a new ZIndex, renormalising the rest. Pure mutation.</summary>
    public void SetZIndex(AnnotationObject annotation, int index)
    {
        // Removing first means the clamp is against the shortened list, and the loop afterwards
        // makes ZIndex match list position with no gaps.
        if (!_annotations.Remove(annotation)) return;
        _annotations.Insert(Math.Clamp(index, 0, _annotations.Count), annotation);
        for (var i = 0; i < _annotations.Count; i++) _annotations[i].ZIndex = i;
        Touch();
    }

    public void BringToFront(AnnotationObject annotation) => SetZIndex(annotation, _annotations.Count);
    public void SendToBack(AnnotationObject annotation) => SetZIndex(annotation, 0);
    public void BringForward(AnnotationObject annotation)
        => SetZIndex(annotation, Math.Min(_annotations.Count - 1,
            _annotations.IndexOf(annotation) + 1));
    public void SendBackward(AnnotationObject annotation)
        => SetZIndex(annotation, Math.Max(0, _annotations.IndexOf(annotation) - 1));

    /// <summary>
    /// The requested sequence, creating it if it does not exist yet and always in the document's
    /// collection when it is returned — so a numbering change lands in the document that owns the
    /// step, rather than in a copy nothing else sees.
    /// </summary>
    public StepSequence SequenceFor(string? id)
    {
        if (id is not null)
        {
            var found = _sequences.FirstOrDefault(s => s.Id == id);
            if (found is not null) return found;
        }

        var created = new StepSequence();
        if (id is not null) created.Id = id;
        _sequences.Add(created);
        return created;
    }

    /// <summary>The sequence new steps join: the chosen one, else the first, else a newly created one.</summary>
    public StepSequence ActiveSequence
    {
        get
        {
            var id = _activeSequenceId;
            if (id is not null)
            {
                var found = _sequences.FirstOrDefault(s => s.Id == id);
                if (found is not null) return found;
            }
            // A chosen id whose sequence no longer exists falls back to the first sequence; with
            // none at all, a new one is created and added.
            return _sequences.Count > 0 ? _sequences[0] : SequenceFor(null);
        }
    }

    /// <summary>
    /// The step the next one chains from: the step last chosen, while it is still in the active
    /// sequence, otherwise that sequence's last step.
    /// </summary>
    public StepObject? ReferenceStep
    {
        get
        {
            var sequence = ActiveSequence;
            var recent = _referenceStep;

            // The recent step only counts while it still sits in the sequence that is being added to —
            // otherwise a selection made in another sequence would become this one's chain point.
            if (recent is not null && recent.SequenceId == sequence.Id && _annotations.Contains(recent))
                return recent;

            return sequence.Members.LastOrDefault();
        }
    }

    /// <summary>Remembers the step just clicked on, so chaining still works after the mouse leaves it.</summary>
    public void UseStep(StepObject step)
    {
        ArgumentNullException.ThrowIfNull(step);
        _referenceStep = step;
        if (step.SequenceId is { } id) _activeSequenceId = id;
    }

    /// <summary>
    /// Starts a fresh sequence: the next step back to its start number, regardless of what is on the
    /// canvas. The previous sequences are kept, so this is not destructive.
    /// </summary>
    public StepSequence StartNewSequence(StepNumbering numbering = StepNumbering.Numeric, int startAt = 1)
    {
        var sequence = new StepSequence { Numbering = numbering, StartAt = startAt };
        // Inserted at the front, so when the chosen id is lost the fallback in ActiveSequence
        // picks this newest sequence.
        _sequences.Insert(0, sequence);
        _activeSequenceId = sequence.Id;
        _referenceStep = null;
        Touch();
        return sequence;
    }

    /// <summary>
    /// Rebuilds every sequence's membership from the annotations themselves, so a project only needs
    /// to store the annotations, and whatever order they are saved in is the order the steps are
    /// numbered in.
    /// </summary>
    public void RehydrateSequences()
    {
        _sequences.Clear();
        // Steps with no sequence id share one group keyed "default", and members keep the order
        // they have in the annotation list.
        foreach (var group in _annotations.OfType<StepObject>().GroupBy(s => s.SequenceId ?? "default"))
        {
            var sequence = new StepSequence { Id = group.Key };
            sequence.Rehydrate(group);
            _sequences.Add(sequence);
        }
    }

    internal void AddSequence(StepSequence sequence) => _sequences.Add(sequence);
    /// <summary>
    /// Replacing the base image is the only legal way to transform pixels—crop, rotate,
    /// redaction-blur-destruction-of-original. Returns the replaced bitmap.
    /// </summary>
    public SKBitmap ReplaceBaseImage(SKBitmap replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);

        // The first transform keeps the original aside: cropping must never be destructive enough that
        // the user cannot take the uncropped capture back.
        _originalImage ??= _baseImage.Copy();

        var old = _baseImage;
        _baseImage = replacement;
        Touch();
        // The document drops its reference to the old bitmap and never disposes it, so the caller
        // must.
        return old; // caller owns the returned bitmap's lifetime
    }

    /// <summary>The capture as it was before any crop or other transform was applied.</summary>
    public SKBitmap? OriginalImage => _originalImage;

    public bool CanRestoreOriginal => _originalImage is not null;

    /// <summary>
    /// Puts the uncropped capture back. Returns the bitmap it replaced, which the caller keeps so the
    /// step can be undone.
    /// </summary>
    public SKBitmap? RestoreOriginal()
    {
        if (_originalImage is null) return null;
        var current = _baseImage;
        // A copy is handed out so the kept original is never owned by the base image and can be
        // restored again.
        _baseImage = _originalImage.Copy();
        Touch();
        return current;
    }

    /// <summary>For the undo machinery only: reinstates the untouched capture.</summary>
    public void AdoptOriginal(SKBitmap original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // The original being replaced is disposed here, so the caller gives up ownership of the
        // bitmap it passes in.
        _originalImage?.Dispose();
        _originalImage = original;
    }

    public void MarkSaved() => IsDirty = false;
    public void MarkUnsaved() => IsDirty = true;

    public void Touch()
    {
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces the entire annotation list in one go — used by undo actions and the save/load path.
    /// Each annotation gets a fresh ZIndex, and the step sequences are rebuilt.
    /// </summary>
    public void ReplaceAnnotations(IEnumerable<AnnotationObject> annotations)
    {
        _annotations.Clear();
        _annotations.AddRange(annotations);
        // ZIndex is renumbered from list order so the incoming objects' stored values cannot
        // conflict.
        for (var i = 0; i < _annotations.Count; i++) _annotations[i].ZIndex = i;

        // Sequences are rebuilt from scratch, so any chosen active id that no longer matches falls
        // back through ActiveSequence.
        RehydrateSequences();
        Touch();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _baseImage.Dispose();
        _originalImage?.Dispose();
    }
}
