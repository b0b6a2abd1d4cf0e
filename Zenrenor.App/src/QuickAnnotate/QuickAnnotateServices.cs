using SkiaSharp;
using Zenrenor.Core.Documents;

namespace Zenrenor.App.QuickAnnotate;

/// <summary>
/// Everything the window does that is not drawing.
/// </summary>
public sealed record QuickAnnotateServices
{
    /// <summary>
    /// Gets the owner window so the privacy check can show its prompt over it, and the file path,
    /// which may be null.
    /// </summary>
    public required Func<SKBitmap, string?, Avalonia.Controls.Window, Task<QuickAnnotateOutcome>> CopyImage { get; init; }

    /// <param name="document">May not have a <see cref="CaptureDocument.SourcePath"/>.</param>
    public Func<SKBitmap, CaptureDocument, QuickAnnotateOutcome> Save { get; init; }

    public Action<CaptureDocument> OpenInEditor { get; init; }

    /// <summary>
    /// Reads the text out of the capture at hand. Absent when the build has no recogniser.
    /// </summary>
    public Action<CaptureDocument>? RecogniseText { get; init; }

    public Action<Avalonia.Controls.Window>? ExcludeFromCapture { get; init; }
}

/// <summary>The outcome of a service call.</summary>
public sealed record QuickAnnotateOutcome(bool Success, string? Message)
{
    /// <summary>
    /// A message is optional on success and required on failure.
    /// </summary>
    public static QuickAnnotateOutcome Ok(string? message = null) => new(true, message);

    public static QuickAnnotateOutcome Fail(string message) => new(false, message);
}
