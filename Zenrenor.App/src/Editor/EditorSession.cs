using Zenrenor.Core.Documents;
using Zenrenor.Core.History;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;
using SkiaSharp;

namespace Zenrenor.App.Editor;

/// <summary>
/// The state of a single editing session: which document is open and how the UI is configured.
/// Drawing surfaces read from here; tools signal edits through the history.
/// </summary>
public sealed class EditorSession
{
    /// <summary>
    /// Holds objects of the current document only; Load clears it, and Undo and Redo prune entries
    /// the document no longer holds.
    /// </summary>
    private readonly List<AnnotationObject> _selection = [];

    public ToolKind ActiveTool { get; private set; } = ToolKind.Rectangle;
    public bool SnappingEnabled { get; set; } = true;

    public EditorSession(CaptureDocument document, StyleLibrary? styles = null)
    {
        Document = document;
        Styles = styles ?? StyleLibrary.CreateDefault();
        Subscribe(document);
    }

    public CaptureDocument Document { get; private set; }
    public StyleLibrary Styles { get; }

    /// <summary>
    /// Replaces the open document with freshly loaded content. History belongs to the document,
    /// and the selection is cleared together with the swap.
    /// Returns the previous document so the caller can dispose it.
    /// </summary>
    public CaptureDocument? Load(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Loading the same instance is a no-op that returns null, so a caller that disposes
        // whatever comes back never disposes the live document.
        if (ReferenceEquals(document, Document)) return null;

        var previous = Document;
        // Unhook the old document before the swap so its later Changed or History events can't
        // reach this session's listeners.
        Unsubscribe(previous);
        // The selection holds objects of the old document, so it is emptied while that document is
        // still the current one.
        ClearSelection();
        ClearPixelSelection();
        Document = document;
        Subscribe(document);

        // DocumentReplaced goes out first so surfaces can drop state tied to the old document
        // before they redraw on DocumentChanged.
        DocumentReplaced?.Invoke(this, EventArgs.Empty);
        DocumentChanged?.Invoke(this, EventArgs.Empty);
        // History lives on the document, so undo and redo availability changes with the swap even
        // though no command ran.
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        return previous;
    }

    private void Subscribe(CaptureDocument document)
    {
        document.Changed += OnDocumentChanged;
        document.History.Changed += OnHistoryChanged;
    }

    private void Unsubscribe(CaptureDocument document)
    {
        document.Changed -= OnDocumentChanged;
        document.History.Changed -= OnHistoryChanged;
    }

    private void OnDocumentChanged(object? sender, EventArgs e) => DocumentChanged?.Invoke(this, EventArgs.Empty);
    private void OnHistoryChanged(object? sender, EventArgs e) => HistoryChanged?.Invoke(this, EventArgs.Empty);

    public IReadOnlyList<AnnotationObject> Selection => _selection;

    public SelectionMask? PixelSelection { get; private set; }
    public bool HasPixelSelection => PixelSelection is { IsEmpty: false };

    public event EventHandler? DocumentChanged;
    /// <summary>
    /// The open document was replaced (a new capture). Surfaces listen for this specifically
    /// because <see cref="DocumentChanged"/> only means "redraw": on a swap we must also notice
    /// that the old document has been disposed and the base image has new dimensions.
    /// </summary>
    public event EventHandler? DocumentReplaced;
    public event EventHandler? SelectionChanged;
    public event EventHandler? ToolChanged;
    public event EventHandler? HistoryChanged;
    /// <summary>The pixel selection rectangle changed (drag, clear).</summary>
    public event EventHandler? PixelSelectionChanged;

    public void SetTool(ToolKind tool)
    {
        if (ActiveTool == tool) return;
        ActiveTool = tool;
        // Only the Select tool keeps annotations selected; switching to a drawing tool drops them.
        if (tool != ToolKind.Select) ClearSelection();
        // The pixel selection survives only tools for which IsSelection holds.
        if (!tool.IsSelection()) ClearPixelSelection();
        ToolChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The renderer tells us how big the image is on screen, for zoom-aware sizing.</summary>
    public double ViewZoom { get; set; }

    /// <summary>
    /// The factor making proportional sizes zoom-proof, from the document size and the view zoom.
    /// </summary>
    public float SizingScale => ToolSizing.ScaleFor(Document.Width, Document.Height, ViewZoom);

    /// <summary>
    /// The style new annotations take: the active tool's own memory.
    /// </summary>
    public AnnotationStyle ActiveStyle => Styles.Active(ActiveTool, Document.Size, ViewZoom);

    /// <summary>
    /// Applies a style. It becomes the working style of the single selected object's tool, or
    /// otherwise of the active tool; a selection is restyled as one undoable edit.
    /// </summary>
    public void SetActiveStyle(AnnotationStyle style)
    {
        // With exactly one object selected, that object's tool gets the style, even when the
        // active tool is a different one.
        var tool = _selection.Count == 1 ? _selection[0].Tool : ActiveTool;
        Styles.SetActive(tool, style, SizingScale);
        // Only with nothing selected: a restyle of selected objects must not change the look of
        // the next step to be armed.
        if (_selection.Count == 0 && ActiveTool == ToolKind.Step)
        {
            // The style bar sets the working style, so arming a fresh step picks it up.
            Document.ActiveSequence.PendingStyle = style;
        }
        if (_selection.Count > 0)
            Document.History.Execute(new RestyleCommand(Document, _selection.ToList(), style));
    }

    /// <summary>
    /// Applies a quick style — switching to its tool first, since a quick style belongs to
    /// one tool. The selection is restyled with it, and its step and tool-specific settings
    /// (step shape and numbering, magnifier zoom, cursor shape, watermark text) are applied too.
    /// </summary>
    public void ApplyQuickStyle(QuickStyle quick)
    {
        // Taken before SetTool, because switching to any tool but Select clears the selection.
        var selected = _selection.ToList();
        SetTool(quick.Tool);

        var style = quick.Style;
        // A saved quick style is applied through the library; an unsaved one becomes the
        // tool's working style.
        if (Styles.All.Any(saved => saved.Id == quick.Id))
            style = Styles.Apply(quick.Id);
        else
            Styles.SetActive(quick.Tool, style, SizingScale);

        // Only the restyle is recorded in history; the step and tool settings applied after it are
        // not part of that undo step.
        if (selected.Count > 0)
            Document.History.Execute(new RestyleCommand(Document, selected, style));
        ApplyStepLookFrom(style, selected);
        ApplyToolLookFrom(style, selected);
    }

    /// <summary>
    /// Applies the tool-specific settings a style carries (magnifier zoom, cursor shape,
    /// watermark text) to the selected annotations of the matching kind.
    /// </summary>
    private static void ApplyToolLookFrom(AnnotationStyle style, IReadOnlyList<AnnotationObject> selected)
    {
        foreach (var annotation in selected)
        {
            switch (annotation)
            {
                case MagnifyObject magnify:
                    magnify.Zoom = style.MagnifyZoom;
                    break;
                case CursorObject cursor:
                    cursor.Shape = style.CursorShape;
                    break;
                // A blank watermark text in the style leaves the object's current text in place
                // rather than wiping it.
                case WatermarkObject watermark when !string.IsNullOrWhiteSpace(style.WatermarkText):
                    watermark.Text = style.WatermarkText;
                    break;
            }
        }
    }

    /// <summary>
    /// Applies the step-specific part of a style — the numbering and the shape — to the selected
    /// steps and their sequences or, with no step selected, to the active sequence, whose next
    /// step takes the shape and style while the step tool is active.
    /// </summary>
    private void ApplyStepLookFrom(AnnotationStyle style, IReadOnlyList<AnnotationObject> selected)
    {
        var steps = selected.OfType<StepObject>().ToList();
        if (steps.Count == 0)
        {
            // The null check allows a document with no active sequence; in that case nothing
            // changes here.
            Document.ActiveSequence?.SetNumbering(style.StepNumbering);
            // With the step tool active, the next step takes the style's shape and look.
            if (ActiveTool == ToolKind.Step)
            {
                var sequence = Document.ActiveSequence;
                if (sequence is not null)
                {
                    sequence.PendingShape = style.StepShape;
                    sequence.PendingStyle = style;
                }
            }
            return;
        }

        foreach (var step in steps) step.Shape = style.StepShape;
        // Each selected step is mapped to its sequence by id; unknown ids give null, which OfType
        // drops, and Distinct sets each sequence's numbering once.
        foreach (var sequence in steps
                     .Select(s => Document.StepSequences.FirstOrDefault(q => q.Id == s.SequenceId))
                     .OfType<StepSequence>().Distinct())
        {
            sequence.SetNumbering(style.StepNumbering);
        }
        // These edits bypass history, so Touch is what makes listeners redraw.
        Document.Touch();
    }

    /// <summary>
    /// Applies a theme: the style library takes it first, then the annotations of the tools
    /// the theme names are restyled as one undoable step, and steps follow its step look.
    /// Annotations the theme doesn't name keep their look.
    /// </summary>
    public void ApplyTheme(Theme theme)
    {
        Styles.ApplyTheme(theme);

        // Annotations the theme names are restyled; the rest keep their look.
        var groups = Document.Annotations
            .Where(a => theme.ToolStyles.ContainsKey(a.Tool))
            .GroupBy(a => a.Tool)
            .ToList();

        // Without a themed annotation no batch is opened, so no empty step is pushed onto the
        // history.
        if (groups.Count == 0)
        {
            // Nothing on the image is themed, so there is no edit to record — but steps
            // still follow the theme.
            ApplyThemeToSteps(theme);
            return;
        }
        // All per-tool restyles fold into one batch, so a single undo reverts the whole theme.
        using var batch = Document.History.Batch($"Apply {theme.Name}");
        foreach (var group in groups)
            Document.History.Execute(new RestyleCommand(Document, group.ToList(), theme.ToolStyles[group.Key]));
        // Step shapes and numbering are changed outside history and are not reverted when the
        // batch is undone.
        ApplyThemeToSteps(theme);
    }

    /// <summary>
    /// When the theme has a step look, steps already on the image take its shape and all
    /// sequences take its numbering.
    /// </summary>
    private void ApplyThemeToSteps(Theme theme)
    {
        // A theme with no Step entry leaves steps and numbering alone.
        if (!theme.ToolStyles.TryGetValue(ToolKind.Step, out var stepLook)) return;

        foreach (var step in Document.Annotations.OfType<StepObject>())
            step.Shape = stepLook.StepShape;
        Document.ActiveSequence!.SetNumbering(stepLook.StepNumbering);
        foreach (var sequence in Document.StepSequences) sequence.SetNumbering(stepLook.StepNumbering);
        Document.Touch();
    }

    public void ClearSelection()
    {
        if (_selection.Count == 0) return;
        _selection.Clear();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Select(AnnotationObject annotation, bool add = false)
    {
        // Without add, the click replaces the selection; with add, an ungrouped object toggles in
        // or out.
        if (!add) _selection.Clear();

        // Objects joined under one group id act as one on the canvas — selecting any of them
        // selects them all.
        if (annotation.GroupId is { } group)
        {
            // Group members are only added, never toggled, so clicking a grouped object again with
            // add keeps the group selected.
            foreach (var member in Document.Annotations.Where(a => a.GroupId == group))
                if (!_selection.Contains(member)) _selection.Add(member);
        }
        else if (!_selection.Remove(annotation)) _selection.Add(annotation);

        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectMany(IEnumerable<AnnotationObject> annotations, bool add = false)
    {
        if (!add) _selection.Clear();
        foreach (var annotation in annotations)
            if (!_selection.Contains(annotation)) _selection.Add(annotation);

        // Selecting exactly one step promotes its sequence to "current" so the style
        // controls follow it.
        if (_selection.OfType<StepObject>().Take(2).ToList() is [StepObject only])
        {
            Document.UseStep(only);
        }
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Selects every live annotation (Ctrl+A). Locked objects are left out — they can't be dragged or styled.</summary>
    public void SelectAll() => SelectMany(Document.Annotations.Where(a => !a.Locked));

    public void SetPixelSelection(SelectionMask? mask)
    {
        // An empty mask is stored as null, so HasPixelSelection and the erase and fill paths need
        // only one check.
        PixelSelection = mask is { IsEmpty: false } ? mask : null;
        // This is raised even when the value didn't change, unlike ClearPixelSelection.
        PixelSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearPixelSelection()
    {
        if (PixelSelection is null) return;
        PixelSelection = null;
        PixelSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A copy of the image's pixels under the selection (the selection's own size), or null.</summary>
    public SKBitmap? ExtractPixelSelection() =>
        PixelSelection is { IsEmpty: false } mask ? mask.CopyFrom(Document.BaseImage) : null;

    /// <summary>Deletes the pixels under the selection (left transparent), as one undoable edit.</summary>
    public void ErasePixelSelection()
    {
        if (PixelSelection is not { IsEmpty: false } mask) return;
        // The erased copy goes through a command, so the base image is replaced only in a way undo
        // can reverse.
        var erased = mask.DeleteFrom(Document.BaseImage);
        Document.History.Execute(new ReplaceBaseImageCommand(Document, erased, "Cut selection"));
        // The area is now transparent, so the selection is dropped; an effect or fill keeps it for
        // further edits.
        ClearPixelSelection();
    }

    /// <summary>Re-colours the pixels under the selection (a greyscale of the same area, say), as one undoable edit.</summary>
    public void ApplyEffectToPixelSelection(Func<SKBitmap, SKBitmap> effect, string description)
    {
        if (PixelSelection is not { IsEmpty: false } mask) return;
        var processed = mask.ApplyEffectTo(Document.BaseImage, effect);
        Document.History.Execute(new ReplaceBaseImageCommand(Document, processed, description));
    }

    /// <summary>Covers the pixels under the selection with a solid colour, as one undoable edit. (Delete clears back to transparency; a cover keeps the backdrop.)</summary>
    public void FillPixelSelection(SKColor colour, string description)
    {
        if (PixelSelection is not { IsEmpty: false } mask) return;
        var filled = mask.FillIn(Document.BaseImage, colour);
        Document.History.Execute(new ReplaceBaseImageCommand(Document, filled, description));
    }

    /// <summary>Union of the selected annotations' bounds in image coordinates.</summary>
    public SKRect SelectionBounds()
    {
        // With nothing selected this gives the empty rect rather than a union with it, which would
        // grow bounds toward the origin.
        if (_selection.Count == 0) return SKRect.Empty;
        var bounds = _selection[0].GetBounds();
        for (var i = 1; i < _selection.Count; i++)
            bounds = SKRect.Union(bounds, _selection[i].GetBounds());
        return bounds;
    }

    // ---- Stamp & watermark tools --------------------------------------------------------

    /// <summary>Catalogue id for newly placed stamps; set by the Stamps panel on preset pick or custom import.</summary>
    public string? ActiveStampArtId { get; set; }

    // ---- Commands ------------------------------------------------------------------

    private static readonly List<AnnotationObject> Clipboard = [];

    /// <summary>
    /// A copied region of pixels, held apart from the annotation clipboard.
    /// </summary>
    private static byte[]? _pixelClipboard;
    /// <summary>
    /// The clipboard state is static as well; the paste count resets each time new pixels are set.
    /// </summary>
    private static SKRect _pixelClipboardBounds;
    /// <summary>How many times the current pixel clipboard was pasted, so successive pastes don't stack exactly.</summary>
    private static int _pixelPasteCount;

    public void Add(AnnotationObject annotation)
    {
        // Only a stamp placed with no art id gets the panel's current pick; a chosen art id is
        // kept.
        if (annotation is StampObject stamp && stamp.ArtId is null && ActiveStampArtId is not null)
            stamp.ArtId = ActiveStampArtId;
        Document.History.Execute(new AddAnnotationCommand(Document, annotation));
        // A placed step clears its sequence's pending look and makes that sequence current.
        if (annotation is StepObject step)
        {
            var sequence = Document.SequenceFor(step.SequenceId);
            // The pending shape and style apply to one step only; once it is placed the next step
            // falls back to the working style.
            sequence.PendingShape = null;
            sequence.PendingStyle = null;
            Document.UseStep(step);
        }
        SelectMany(new[] { annotation });
    }

    public void DeleteSelection()
    {
        if (_selection.Count == 0) return;
        Document.History.Execute(new DeleteAnnotationsCommand(Document, _selection.ToList()));
        ClearSelection();
    }

    public void MoveSelection(float dx, float dy)
    {
        // A zero move is skipped, so no empty undo step is recorded.
        if (_selection.Count == 0 || (dx == 0 && dy == 0)) return;
        Document.History.Execute(new MoveAnnotationsCommand(Document, _selection.ToList(), dx, dy));
    }

    /// <summary>
    /// Records a move that has already been applied while dragging (one undo step at drag end).
    /// </summary>
    public void RecordMove(float dx, float dy)
    {
        if (_selection.Count == 0 || (dx == 0 && dy == 0)) return;
        // Record, not Execute: the drag has already moved the objects, and executing would move
        // them twice.
        Document.History.Record(new MoveAnnotationsCommand(Document, _selection.ToList(), dx, dy));
    }

    public void Crop(SKRectI region)
    {
        // A zero or negative area is ignored rather than leaving a document with no pixels.
        if (region.Width <= 0 || region.Height <= 0) return;
        Document.History.Execute(new CropDocumentCommand(Document, region));
    }

    /// <summary>Records a resize that has already been applied while dragging.</summary>
    public void RecordResize(RectAnnotationObject annotation, SKRect before, SKRect after) =>
        Document.History.Record(new ResizeAnnotationCommand(Document, annotation, before, after));

    /// <summary>Records a flip/rotate that has already been applied (or by the executing path).</summary>
    public void RecordTransform(AnnotationObject annotation, AnnotationTransform before, AnnotationTransform after) =>
        Document.History.Record(new TransformAnnotationCommand(Document, annotation, before, after));

    /// <summary>Records a line/arrow endpoint (or arrowhead size) already applied while dragging; the style swatch edits the same way.</summary>
    public void RecordPointEdit(SKPoint before, SKPoint after, Action<SKPoint> apply)
    {
        if (before == after) return;
        Document.History.Record(new PropertyEditCommand<SKPoint>(Document, before, after, apply, "Resize"));
    }

    /// <summary>Applies (and records) a property edit on the selection — tails, sizes, any per-object property.</summary>
    public void EditProperty<T>(T before, T after, Action<T> apply, string description = "Edit")
    {
        if (EqualityComparer<T>.Default.Equals(before, after)) return;
        Document.History.Execute(new PropertyEditCommand<T>(Document, before, after, apply, description));
    }

    public void DuplicateSelection()
    {
        if (_selection.Count == 0) return;
        var copies = new List<AnnotationObject>(_selection.Count);
        using (Document.History.Batch("Duplicate"))
        {
            foreach (var annotation in _selection)
            {
                var copy = annotation.Clone();
                // The copy is offset by 12 so it doesn't sit exactly over its source.
                copy.Translate(12, 12);
                // Copied steps join the active sequence rather than the sequence of the step they
                // came from.
                if (copy is StepObject copiedStep) copiedStep.SequenceId = Document.ActiveSequence.Id;
                Document.History.Execute(new AddAnnotationCommand(Document, copy));
                copies.Add(copy);
            }
        }
        SelectMany(copies);
    }

    public void CopySelection()
    {
        Clipboard.Clear();
        // Clones are stored, so later edits to the originals don't change what is pasted.
        foreach (var annotation in _selection) Clipboard.Add(annotation.Clone());
    }

    /// <summary>Puts a cut-out region of pixels on the clipboard (kept out of the regular one).</summary>
    public void SetPixelClipboard(byte[] pngBytes, SKRect bounds)
    {
        _pixelClipboard = pngBytes;
        _pixelClipboardBounds = bounds;
        _pixelPasteCount = 0;
    }

    public void Paste()
    {
        // A copied region of pixels takes precedence (as its own annotation layer).
        if (_pixelClipboard is { Length: > 0 } pixels)
        {
            _pixelPasteCount++;
            // Each paste moves the patch another 10 on both axes: the first paste sits at +10, the
            // third at +30.
            var offset = 10f * _pixelPasteCount;
            var patch = new SelectionPatchObject
            {
                Rect = new SKRect(
                    _pixelClipboardBounds.Left + offset,
                    _pixelClipboardBounds.Top + offset,
                    _pixelClipboardBounds.Right + offset,
                    _pixelClipboardBounds.Bottom + offset),
                Pixels = pixels,
                // The active look.
                Style = ActiveStyle,
            };
            Add(patch);
            return;
        }

        // Reached only when there are no pixels on the clipboard; pasted pixels take precedence
        // over copied annotations.
        if (Clipboard.Count == 0) return;
        var pasted = new List<AnnotationObject>(Clipboard.Count);
        using (Document.History.Batch("Paste"))
        {
            foreach (var source in Clipboard)
            {
                var copy = source.Clone();
                // Every annotation paste uses the same offset of 10, so repeated pastes land in
                // one spot.
                copy.Translate(10, 10);
                if (copy is StepObject copiedStep) copiedStep.SequenceId = Document.ActiveSequence.Id;
                Document.History.Execute(new AddAnnotationCommand(Document, copy));
                pasted.Add(copy);
            }
        }
        SelectMany(pasted);
    }

    /// <summary>Tags the selection with one shared group id, so selecting any of them selects all.</summary>
    public void GroupSelection()
    {
        // A group needs at least two objects.
        if (_selection.Count < 2) return;
        var groupId = Guid.NewGuid().ToString("n");
        using (Document.History.Batch("Group"))
            foreach (var annotation in _selection) EditProperty(annotation.GroupId, groupId, v => annotation.GroupId = v, "Group");
    }

    /// <summary>Clears the group tag on the selection, so its objects select (and drag) on their own again.</summary>
    public void UngroupSelection()
    {
        if (_selection.Count == 0) return;
        using (Document.History.Batch("Ungroup"))
            foreach (var annotation in _selection) EditProperty<string?>(annotation.GroupId, null, v => annotation.GroupId = v, "Ungroup");
    }

    public void BringToFront() => ForEachSelected(Document.BringToFront);
    public void SendToBack() => ForEachSelected(Document.SendToBack);
    public void BringForward() => ForEachSelected(Document.BringForward);
    public void SendBackward() => ForEachSelected(Document.SendBackward);

    private void ForEachSelected(Action<AnnotationObject> action)
    {
        if (_selection.Count == 0) return;
        using (Document.History.Batch("Reorder"))
        {
            // A copy is walked because a reorder can raise events that change the selection.
            foreach (var annotation in _selection.ToList())
            {
                // Indices are compared around the action; an object that didn't move, say one
                // already at the front, adds nothing to the batch.
                var before = Document.IndexOf(annotation);
                action(annotation);
                var after = Document.IndexOf(annotation);
                if (before != after)
                    Document.History.Record(new ReorderCommand(Document, annotation, before, after));
            }
        }
    }

    public void Undo()
    {
        Document.History.Undo();
        // Undo can remove objects that are still selected; they are pruned so the selection holds
        // only live objects.
        PruneSelection();
    }

    public void Redo()
    {
        Document.History.Redo();
        PruneSelection();
    }

    private void PruneSelection()
    {
        // An index below zero means the document no longer holds the object.
        var removed = _selection.RemoveAll(a => Document.IndexOf(a) < 0);
        if (removed > 0) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
