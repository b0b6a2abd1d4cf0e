/*
 * Holds the reversible edits that make up the markup history: each command applies its change to a
 * CaptureDocument in Do and reverts it in Undo. Most commands take both the before and after
 * values at construction and assign them outright, so Do and Undo can be repeated in any
 * alternation. The add and delete commands record each annotation's index in the document list and
 * its place in its step-number sequence, and Undo or Redo reinsert it there through
 * StepBookkeeping and Reinsert. AnnotationGeometryMap builds forward and inverse point maps that
 * MapAnnotationGeometryCommand runs over the annotations. The bitmap-swapping commands own the
 * bitmaps they hold and dispose them unless the document is still showing one as its base image.
 */
using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Styles;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.History;

/// <summary>Adds an annotation, recording where the step-number sequence stood.</summary>
public sealed class AddAnnotationCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly AnnotationObject _annotation;
    private int _sequenceIndex;
    private string? _sequenceId;
    /// <summary>
    /// Stays -1 until the first Do, which is how Do tells the first add from a redo after Undo.
    /// </summary>
    private int _listIndex = -1;

    public AddAnnotationCommand(CaptureDocument document, AnnotationObject annotation)
    {
        _document = document;
        _annotation = annotation;
    }

    /// <summary>
    /// For example, a tool whose display name is "Arrow" gives "Add arrow".
    /// </summary>
    public string Description => "Add " + _annotation.Tool.DisplayName().ToLowerInvariant();

    public void Do()
    {
        // On the first run the annotation is appended and its resulting list and sequence
        // positions are read back; later runs reinsert it at the positions Undo saved.
        if (_listIndex < 0)
        {
            _document.Add(_annotation);
            _listIndex = _document.IndexOf(_annotation);
            _sequenceIndex = SequencePosition();
            // Null for any annotation that is not a StepObject, in which case Restore leaves it
            // unchanged.
            _sequenceId = (_annotation as StepObject)?.SequenceId;
        }
        else
        {
            // The sequence id is restored before Reinsert, so the step rejoins the sequence it
            // left.
            StepBookkeeping.Restore(_annotation, _sequenceId);
            _document.Reinsert(_annotation, _listIndex, _sequenceIndex);
        }
    }

    public void Undo()
    {
        // Positions are captured at undo time rather than reused from Do, because later edits may
        // have moved the annotation in the list or its sequence.
        _listIndex = _document.IndexOf(_annotation);
        _sequenceIndex = SequencePosition();
        _sequenceId = (_annotation as StepObject)?.SequenceId;
        _document.Remove(_annotation);
    }

    private int SequencePosition()
    {
        // Non-step annotations and steps whose sequence is not found both yield 0.
        if (_annotation is not StepObject step) return 0;
        var sequence = _document.StepSequences.FirstOrDefault(s => s.Id == step.SequenceId);
        return sequence?.IndexOf(step) ?? 0;
    }
}

/// <summary>
/// Restores a step's sequence membership before it is put back into the document.
/// </summary>
internal static class StepBookkeeping
{
    public static void Restore(AnnotationObject annotation, string? sequenceId)
    {
        // Only steps with a saved id are touched, so a null id leaves the step's current
        // SequenceId as it is.
        if (annotation is StepObject step && sequenceId is not null)
            step.SequenceId = sequenceId;
    }
}

/// <summary>Deletes one or more annotations as a single undoable step.</summary>
public sealed class DeleteAnnotationsCommand : IUndoableCommand
{
    /// <summary>
    /// One entry per deleted annotation, holding where it stood in the list and, for steps, in its
    /// numbered sequence.
    /// </summary>
    private sealed record Removal(AnnotationObject Annotation, int ListIndex, int SequenceIndex, string? SequenceId);

    private readonly CaptureDocument _document;
    private readonly List<Removal> _removed = new();

    public DeleteAnnotationsCommand(CaptureDocument document, IEnumerable<AnnotationObject> annotations)
    {
        _document = document;
        foreach (var a in annotations)
        {
            int sequenceIndex = 0;
            string? sequenceId = null;
            if (a is StepObject step)
            {
                sequenceId = step.SequenceId;
                // Positions are read while every annotation is still present, so each index refers
                // to the full, undeleted list and sequence.
                sequenceIndex = document.StepSequences.FirstOrDefault(s => s.Id == step.SequenceId)?.IndexOf(step) ?? 0;
            }
            _removed.Add(new Removal(a, document.IndexOf(a), sequenceIndex, sequenceId));
        }
        // Highest list index first; undo walks the list backwards so reinsertion runs in ascending order.
        _removed.Sort((a, b) => b.ListIndex.CompareTo(a.ListIndex));
    }

    /// <summary>
    /// A single removal gives "Delete annotation"; three give "Delete 3 annotations".
    /// </summary>
    public string Description => _removed.Count == 1 ? "Delete annotation" : $"Delete {_removed.Count} annotations";

    public void Do()
    {
        foreach (var r in _removed)
            _document.Remove(r.Annotation);
    }

    public void Undo()
    {
        // Walking from the end reinserts the lowest list index first, so each saved index is
        // correct once all lower entries are back in place.
        for (int i = _removed.Count - 1; i >= 0; i--)
        {
            var removal = _removed[i];
            StepBookkeeping.Restore(removal.Annotation, removal.SequenceId);
            // Steps of the same sequence that stood earlier in it but are not back yet are not
            // counted, so the position is relative to the steps already present.
            int pending = _removed.Take(i).Count(r => r.SequenceId is not null
                && r.SequenceId == removal.SequenceId && r.SequenceIndex < removal.SequenceIndex);
            _document.Reinsert(removal.Annotation, removal.ListIndex, removal.SequenceIndex - pending);
        }
    }
}

/// <summary>Moves a set of annotations by a delta in base-image pixels.</summary>
public sealed class MoveAnnotationsCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly IReadOnlyList<AnnotationObject> _annotations;
    private readonly float _dx;
    private readonly float _dy;

    public MoveAnnotationsCommand(CaptureDocument document, IReadOnlyList<AnnotationObject> annotations, float dx, float dy)
    {
        _document = document;
        _annotations = annotations;
        _dx = dx;
        _dy = dy;
    }

    public string Description => "Move";

    public void Do()
    {
        // Undo moves each annotation by the negated delta, so Do and Undo cancel each other out.
        foreach (var a in _annotations) a.Translate(_dx, _dy);
        _document.Touch();
    }

    public void Undo()
    {
        foreach (var a in _annotations) a.Translate(-_dx, -_dy);
        _document.Touch();
    }
}

/// <summary>Resizes a rectangle-like annotation by swapping its stored rectangle.</summary>
public sealed class ResizeAnnotationCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly RectAnnotationObject _annotation;
    private readonly SKRect _before;
    private readonly SKRect _after;

    public ResizeAnnotationCommand(CaptureDocument document, RectAnnotationObject annotation, SKRect before, SKRect after)
    {
        _document = document;
        _annotation = annotation;
        _before = before;
        _after = after;
    }

    public string Description => "Resize";

    public void Do()
    {
        // Absolute rectangles are set rather than a delta applied, so repeating Do leaves the same
        // result.
        _annotation.SetRect(_after);
        _document.Touch();
    }

    public void Undo()
    {
        _annotation.SetRect(_before);
        _document.Touch();
    }
}

/// <summary>Changes an annotation's transform.</summary>
public sealed class TransformAnnotationCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly AnnotationObject _annotation;
    private readonly AnnotationTransform _before;
    private readonly AnnotationTransform _after;

    public TransformAnnotationCommand(
        CaptureDocument document,
        AnnotationObject annotation,
        AnnotationTransform before,
        AnnotationTransform after)
    {
        _document = document;
        _annotation = annotation;
        _before = before;
        _after = after;
    }

    public string Description => "Transform";

    public void Do()
    {
        _annotation.Transform = _after;
        _document.Touch();
    }

    public void Undo()
    {
        _annotation.Transform = _before;
        _document.Touch();
    }
}

/// <summary>
/// Edits one scalar property of an annotation — opacity, line thickness,
/// corner radius, etc. One generic command instead of one class per
/// property; the caller supplies the before and after values and the setter.
/// </summary>
public sealed class PropertyEditCommand<T> : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly T _before;
    private readonly T _after;
    /// <summary>
    /// Called with the after value by Do and the before value by Undo; the caller decides which
    /// property it writes.
    /// </summary>
    private readonly Action<T> _apply;

    public PropertyEditCommand(CaptureDocument document, T before, T after, Action<T> apply, string description = "Edit")
    {
        _document = document;
        _before = before;
        _after = after;
        _apply = apply;
        Description = description;
    }

    public string Description { get; }

    public void Do()
    {
        // Touch runs after the setter so the document registers the new value.
        _apply(_after);
        _document.Touch();
    }

    public void Undo()
    {
        _apply(_before);
        _document.Touch();
    }
}

/// <summary>Restyles a set of annotations in one undoable step.</summary>
public sealed class RestyleCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly AnnotationStyle _style;
    /// <summary>
    /// Each annotation's own style is stored, because the selected annotations may have differed
    /// before the shared style replaced them.
    /// </summary>
    private readonly List<(AnnotationObject Annotation, AnnotationStyle Previous)> _previous = new();

    public RestyleCommand(CaptureDocument document, IEnumerable<AnnotationObject> annotations, AnnotationStyle style)
    {
        _document = document;
        _style = style;
        // Previous styles are read here, so the command must be built before any new style is
        // assigned.
        foreach (var a in annotations)
            _previous.Add((a, a.Style));
    }

    public string Description => "Change style";

    public void Do()
    {
        // Every annotation receives the same style instance.
        foreach (var (a, _) in _previous) a.Style = _style;
        _document.Touch();
    }

    public void Undo()
    {
        foreach (var (a, previous) in _previous) a.Style = previous;
        _document.Touch();
    }
}

/// <summary>Moves an annotation to a new position in the paint order.</summary>
public sealed class ReorderCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly AnnotationObject _annotation;
    private readonly int _from;
    private readonly int _to;

    public ReorderCommand(CaptureDocument document, AnnotationObject annotation, int from, int to)
    {
        _document = document;
        _annotation = annotation;
        _from = from;
        _to = to;
    }

    public string Description => "Reorder";

    /// <summary>
    /// Both directions pass an absolute z-index, so Undo returns the annotation to where it
    /// started.
    /// </summary>
    public void Do() => _document.SetZIndex(_annotation, _to);

    public void Undo() => _document.SetZIndex(_annotation, _from);
}

/// <summary>Moves a step within its numbering sequence, renumbering the rest.</summary>
public sealed class MoveStepCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly StepSequence _sequence;
    private readonly int _from;
    private readonly int _to;

    public MoveStepCommand(CaptureDocument document, StepSequence sequence, int from, int to)
    {
        _document = document;
        _sequence = sequence;
        _from = from;
        _to = to;
    }

    public string Description => "Reorder step";

    public void Do()
    {
        // Undo moves the step from the destination back to the source, so the sequence order is
        // reversed exactly.
        _sequence.Move(_from, _to);
        _document.Touch();
    }

    public void Undo()
    {
        _sequence.Move(_to, _from);
        _document.Touch();
    }
}

/// <summary>Edits the text of a text or callout annotation.</summary>
public sealed class EditTextCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly AnnotationObject _annotation;
    private readonly string _before;
    private readonly string _after;
    /// <summary>
    /// The box is stored along with the text, so undoing an edit that resized the box restores its
    /// size as well.
    /// </summary>
    private readonly SKRect _boxBefore;
    private readonly SKRect _boxAfter;
    private readonly AnnotationTransform _transformBefore;
    private readonly AnnotationTransform _transformAfter;

    public EditTextCommand(
        CaptureDocument document,
        AnnotationObject annotation,
        string before,
        string after,
        SKRect boxBefore,
        SKRect boxAfter,
        AnnotationTransform transformBefore,
        AnnotationTransform transformAfter)
    {
        _document = document;
        _annotation = annotation;
        _before = before;
        _after = after;
        _boxBefore = boxBefore;
        _boxAfter = boxAfter;
        _transformBefore = transformBefore;
        _transformAfter = transformAfter;
    }

    public string Description => "Edit text";

    public void Do() => Apply(_after, _boxAfter, _transformAfter);

    public void Undo() => Apply(_before, _boxBefore, _transformBefore);

    private void Apply(string text, SKRect box, AnnotationTransform transform)
    {
        // Only text and callout annotations get the text and box; any other annotation type
        // receives just the transform below.
        switch (_annotation)
        {
            case TextObject textObject:
                textObject.Text = text;
                textObject.SetRect(box);
                break;
            case CalloutObject callout:
                callout.Text = text;
                callout.SetRect(box);
                break;
        }

        // The transform is applied for every annotation type, after the text and box are set.
        _annotation.Transform = transform;
        _document.Touch();
    }
}

/// <summary>Replaces the document's base image (crop/rotate/straighten).</summary>
public sealed class ReplaceBaseImageCommand : IUndoableCommand, IDisposable
{
    private readonly CaptureDocument _document;
    private readonly SKBitmap _after;
    /// <summary>
    /// Filled by Do with the bitmap that the document held before the swap; it stays null until Do
    /// has run.
    /// </summary>
    private SKBitmap? _before;
    private bool _disposed;

    public ReplaceBaseImageCommand(CaptureDocument document, SKBitmap after, string description)
    {
        _document = document;
        _after = after;
        Description = description;
    }

    public string Description { get; }

    /// <summary>
    /// ReplaceBaseImage returns the image it replaced, which becomes the bitmap Undo puts back.
    /// </summary>
    public void Do() => _before = _document.ReplaceBaseImage(_after);

    public void Undo()
    {
        // Undo does nothing if Do has never run, because no earlier bitmap is known.
        if (_before is null) return;
        _document.ReplaceBaseImage(_before);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so a second Dispose returns at once and neither bitmap is
        // disposed twice.
        _disposed = true;
        // Whichever bitmap the document is currently showing is left alone; only the one no longer
        // in use is freed.
        if (!ReferenceEquals(_before, _document.BaseImage))
            _before?.Dispose();
        if (!ReferenceEquals(_after, _document.BaseImage))
            _after.Dispose();
    }
}

/// <summary>
/// Produces forward/inverse coordinate maps for the whole-canvas geometry
/// transforms (rotate, flip, resize).
/// </summary>
public static class AnnotationGeometryMap
{
    /// <summary>
    /// Maps of a rotation by 90 degrees clockwise (or counter-clockwise) for an image
    /// that was width by height before.
    /// </summary>
    public static (Func<SKPoint, SKPoint> Forward, Func<SKPoint, SKPoint> Inverse) Rotate(
        float width, float height, bool clockwise)
    {
        // Clockwise, a point (x, y) maps to (height - y, x). For a 100 x 50 image, (10, 5) becomes
        // (45, 10), and the inverse maps (45, 10) back to (10, 50 - 45) = (10, 5).
        if (clockwise)
            return (p => new SKPoint(height - p.Y, p.X), p => new SKPoint(p.Y, height - p.X));
        // Counter-clockwise, (x, y) maps to (y, width - x). For a 100 x 50 image, (10, 5) becomes
        // (5, 90), and the inverse maps it back to (100 - 90, 5).
        return (p => new SKPoint(p.Y, width - p.X), p => new SKPoint(width - p.Y, p.X));
    }

    /// <summary>Maps of a horizontal mirror across an image of the given width.</summary>
    public static (Func<SKPoint, SKPoint> Forward, Func<SKPoint, SKPoint> Inverse) FlipHorizontal(float width)
    {
        // A mirror is its own inverse, so the same function is returned for both directions.
        Func<SKPoint, SKPoint> map = p => new SKPoint(width - p.X, p.Y);
        return (map, map);
    }

    /// <summary>Maps of a vertical mirror across an image of the given height.</summary>
    public static (Func<SKPoint, SKPoint> Forward, Func<SKPoint, SKPoint> Inverse) FlipVertical(float height)
    {
        Func<SKPoint, SKPoint> map = p => new SKPoint(p.X, height - p.Y);
        return (map, map);
    }

    /// <summary>Maps of a resize of an image from width by height to newWidth by newHeight.</summary>
    public static (Func<SKPoint, SKPoint> Forward, Func<SKPoint, SKPoint> Inverse) Resize(
        float width, float height, float newWidth, float newHeight)
    {
        // The scale factors are computed once and captured by both lambdas. For example, 200 x 100
        // resized to 100 x 100 gives sx = 0.5 and sy = 1, so (40, 10) maps to (20, 10).
        float sx = newWidth / width;
        float sy = newHeight / height;
        return (p => new SKPoint(p.X * sx, p.Y * sy), p => new SKPoint(p.X / sx, p.Y / sy));
    }
}

/// <summary>
/// Maps every annotation's geometry through a coordinate function
/// (rotate/flip/resize all reuse this).
/// </summary>
public sealed class MapAnnotationGeometryCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly IReadOnlyList<AnnotationObject> _annotations;
    private readonly Func<SKPoint, SKPoint> _forward;
    private readonly Func<SKPoint, SKPoint> _inverse;
    // How many quarter-turns the image rotates by (0 for flip/resize). Nonzero means
    // each annotation is also told about the rotation via OnImageRotated.
    private readonly int _quarterTurns;

    public MapAnnotationGeometryCommand(
        CaptureDocument document,
        IReadOnlyList<AnnotationObject> annotations,
        Func<SKPoint, SKPoint> forward,
        Func<SKPoint, SKPoint> inverse,
        int quarterTurns,
        string description)
    {
        _document = document;
        _annotations = annotations;
        _forward = forward;
        _inverse = inverse;
        _quarterTurns = quarterTurns;
        Description = description;
    }

    public string Description { get; }

    public void Do()
    {
        foreach (var a in _annotations)
        {
            // The geometry is mapped before OnImageRotated runs, and Undo keeps the same order
            // using the inverse map.
            a.MapGeometryWithClip(_forward);
            if (_quarterTurns != 0) a.OnImageRotated(_quarterTurns);
        }

        _document.Touch();
    }

    public void Undo()
    {
        foreach (var a in _annotations)
        {
            // Rotating back the other way for the undo pass.
            a.MapGeometryWithClip(_inverse);
            // Turning by the rest of a full turn undoes the rotation. For example, 1 quarter-turn
            // in Do is answered by 3 in Undo, and 1 + 3 = 4 quarter-turns returns to the start.
            if (_quarterTurns != 0) a.OnImageRotated(4 - _quarterTurns);
        }

        _document.Touch();
    }
}

/// <summary>Crops the canvas to a region and remaps annotation geometry (and clips).</summary>
public sealed class CropCommand : IUndoableCommand, IDisposable
{
    private readonly CropDocumentCommand _command;

    public CropCommand(CaptureDocument document, SKRectI region, SKBitmap cropped)
    {
        // The bitmap is required here, while the wrapped command would also accept null.
        ArgumentNullException.ThrowIfNull(cropped);

        _command = new CropDocumentCommand(document, region, cropped);
        // For example, an 800 x 600 region gives "Crop to 800 x 600".
        Description = $"Crop to {region.Width} x {region.Height}";
    }

    public string Description { get; }

    public void Do() => _command.Do();

    public void Undo() => _command.Undo();

    public void Dispose() => _command.Dispose();
}

/// <summary>
/// Crops the canvas to a region and remaps annotation geometry (and clips).
/// Captures the pre-crop bitmap for undo.
/// </summary>
public sealed partial class CropDocumentCommand : IUndoableCommand, IDisposable
{
    private readonly CaptureDocument _document;
    private readonly SKRectI _region;
    private SKBitmap? _after;
    private SKBitmap? _before;
    private IReadOnlyList<AnnotationObject>? _annotations;
    private SKPoint[][]? _clipsBefore;
    private SKPoint[][]? _clipsAfter;
    private bool _disposed;

    public CropDocumentCommand(CaptureDocument document, SKRectI region, SKBitmap? cropped = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        // An empty or inverted region is rejected before any state is stored.
        if (region.Width <= 0 || region.Height <= 0)
        {
            throw new ArgumentException("A crop region must have a positive width and height.", nameof(region));
        }

        _document = document;
        _region = region;
        _after = cropped;
    }

    public string Description => "Crop";

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Both bitmaps may be null, for example if no bitmap was supplied; any bitmap the document
        // is still showing is skipped.
        if (_before is not null && !ReferenceEquals(_before, _document.BaseImage))
            _before.Dispose();
        if (_after is not null && !ReferenceEquals(_after, _document.BaseImage))
            _after.Dispose();
    }

    private SKPoint[]? ClipForRegion(AnnotationObject a)
    {
        // Crop clipping is left to each annotation, which receives the integer crop region.
        return a.ClipForCrop(_region);
    }
}

/// <summary>Adds or removes an image effect (shadow/glow/blur).</summary>
public sealed class EffectCommand : IUndoableCommand
{
    private readonly CaptureDocument _document;
    private readonly ImageEffect _effect;
    private readonly bool _adding;
    /// <summary>
    /// Holds the effect's list position for Undo; when removing, Do replaces the constructor's
    /// value with the actual index.
    /// </summary>
    private int _index;

    public EffectCommand(CaptureDocument document, ImageEffect effect, bool adding)
    {
        _document = document;
        _effect = effect;
        _adding = adding;
        // Starts at the current effect count; an added effect is appended, and Undo removes it by
        // reference, not by this index.
        _index = document.Effects.Count;
    }

    public string Description => (_adding ? "Add " : "Remove ") + _effect.DisplayName.ToLowerInvariant();

    public void Do()
    {
        if (_adding)
            _document.Effects.Add(_effect);
        else
        {
            // The index is found just before removal, so Undo reinserts the effect at the same
            // place in the list.
            _index = _document.Effects.Effects.ToList().IndexOf(_effect);
            _document.Effects.Remove(_effect);
        }

        _document.Touch();
    }

    public void Undo()
    {
        if (_adding)
            _document.Effects.Remove(_effect);
        else
            _document.Effects.Insert(_index, _effect);

        _document.Touch();
    }
}
