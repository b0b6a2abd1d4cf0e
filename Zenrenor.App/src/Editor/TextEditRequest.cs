using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Zenrenor.Core.Documents;
using SkiaSharp;

namespace Zenrenor.App.Editor;

/// <summary>
/// What the textbox needs in order to edit an annotation that already exists.
/// </summary>
/// <remarks>
/// <para>
/// A record of an object reference and a nullable value type, so the record keeps its value
/// semantics without copying the annotation — the request refers to the live annotation itself.
/// </para>
/// <para>
/// <see cref="ClickPoint"/> is where the double-click landed and is kept separate from the
/// annotation's <c>Start</c>: for a badge the two are genuinely different (the tail tip vs the
/// circle centre), and moving a badge's tip just because someone corrected its number would not
/// be what anyone wants.
/// </para>
/// </remarks>
/// <param name="Annotation">The annotation whose text is being edited.</param>
/// <param name="ClickPoint">Where the edit started, or null when there was no editing gesture.</param>
public readonly record struct TextEditRequest(AnnotationObject Annotation, Avalonia.Point? ClickPoint);
