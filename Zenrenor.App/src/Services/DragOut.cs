using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Zenrenor.App.Sharing;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Rendering;
using SkiaSharp;

namespace Zenrenor.App.Services;

/// <summary>
/// Drag an image out into another app - a slide, an email, or an issue
/// tracker - without saving it anywhere first.
///
/// The drag must carry the edited, redacted bitmap itself, never the original
/// file path that happens to be sitting in the capture's <c>Path</c>. If a
/// capture has been redacted and someone drags the path, they get the original
/// with the redactions gone. So a redacted or flattened result is written to a
/// scratch file first and that file is what the drag carries.
/// </summary>
/// <remarks>
/// The drag starts once the pointer, pressed with the left button, has moved
/// past a small threshold; the press position is remembered until then and
/// forgotten on release or when capture is lost.
/// </remarks>
public static class DragOut
{
    /// <summary>
    /// How far (in device-independent pixels) the pointer has to travel with
    /// the button held before a press is treated as a drag rather than a click.
    /// </summary>
    private const double DragThreshold = 4;

    /// <summary>
    /// Turns <paramref name="source"/> into a drag handle for whatever capture
    /// <paramref name="filePath"/> currently points at. Read at the moment of
    /// the drag so a capture that was redacted after the window opened is
    /// dragged in its redacted state.
    /// </summary>
    /// <param name="onProblem">
    /// Told something went wrong, with a message meant for the user.
    /// </param>
    public static void Enable(Control source, Func<string?> filePath, Action<string>? onProblem = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(filePath);

        // Null means no press is pending; it is set only by a left-button press and cleared on
        // release, capture loss, or once a drag begins.
        Point? origin = null;

        source.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(source).Properties.IsLeftButtonPressed)
            {
                origin = e.GetPosition(source);
            }
        };

        // A plain, undragged release clears the pending drag so the next free
        // move doesn't start one out of nowhere.
        source.PointerReleased += (_, _) => origin = null;
        source.PointerCaptureLost += (_, _) => origin = null;

        source.PointerMoved += async (_, e) =>
        {
            // Moves with no remembered press, such as hovering or a right-button press, never
            // start a drag.
            if (origin is not { } start) return;

            Point delta = e.GetPosition(source) - start;
            // Both axes must stay under the threshold for this to count as still a click; crossing
            // it on either axis alone starts the drag, so a move of 5 across and 0 down is enough.
            if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold) return;

            // Clear first so further moves during this drag don't start a
            // second drag from the same press.
            origin = null;

            // The path is read only now, not when the handler was attached, so any redaction made
            // since then is what gets resolved.
            string? path = filePath();
            TopLevel? topLevel = TopLevel.GetTopLevel(source);
            try
            {
                // This resolves to the redacted or flattened scratch copy when there is one, so
                // the file handed over is never the unredacted original.
                DragResolution resolved = await ResolveDragPathAsync(path, topLevel as Window).ConfigureAwait(true);

                string? resolvedPath = resolved.Path;
                if (resolvedPath is null)
                {
                    onProblem?.Invoke(resolved.Problem ?? "Nothing was dragged.");
                    return;
                }

                IStorageProvider? provider = topLevel?.StorageProvider;
                if (provider is null)
                {
                    onProblem?.Invoke("Dragging is not available here.");
                    return;
                }

                IStorageFile? file = await provider.TryGetFileFromPathAsync(resolvedPath).ConfigureAwait(true);
                if (file is null)
                {
                    onProblem?.Invoke(Path.GetFileName(resolvedPath) + " could not be prepared for dragging.");
                    return;
                }

                var data = new DataObject();
                // The files format carries Avalonia storage items, so the
                // target app receives the file itself.
                data.Set(DataFormats.Files, new Avalonia.Platform.Storage.IStorageItem[] { file });

                // Awaiting keeps this handler alive until the drop finishes, so any exception it
                // raises lands in the catch below.
                await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or InvalidOperationException or InvalidDataException
                                          or JsonException)
            {
                // Only the listed exception types become a user message; any other exception
                // leaves the async handler unhandled.
                onProblem?.Invoke("That could not be dragged: " + ex.Message);
            }
        };
    }

    /// <summary>
    /// Decides which file the drag should carry, and runs the sensitive-data
    /// gate on it first: a screenshot dragged out is being handed to another
    /// application. The drag target is unknown, so the wording is deliberately
    /// generic - "drag this out" - rather than naming any one destination.
    /// </summary>
    /// <remarks>
    /// Only a capture that has actually been redacted needs a copy; anything
    /// else hands over the file the capture already keeps on disk. A project
    /// (<c>.snapx</c>) is not dragged as JSON - it is flattened into a PNG
    /// first.
    /// </remarks>
    internal static async Task<DragResolution> ResolveDragPathAsync(string? path, Window? owner)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return DragResolution.Failure("There is nothing to drag yet.");
        }

        if (!File.Exists(path))
        {
            return DragResolution.Failure(Path.GetFileName(path) + " is not on disk any more.");
        }

        bool isProject = IsProject(path);
        SKBitmap? bitmap;
        try
        {
            // A project file is rendered into a bitmap. An ordinary image is decoded, and a format
            // SkiaSharp cannot read gives null rather than throwing.
            bitmap = isProject ? LoadFlattenedProjectBitmap(path) : SKBitmap.Decode(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or InvalidDataException or JsonException)
        {
            return DragResolution.Failure(Path.GetFileName(path) + " could not be prepared for dragging.");
        }

        using SKBitmap? _ = bitmap;
        if (bitmap is null)
        {
            // Nothing could be decoded, so there is no picture to check and the file on disk is
            // handed over unchanged.
            return DragResolution.Success(path);
        }

        ShareGateBitmapResult gate = await SharePiiGate.CheckAsync(
            owner, bitmap, path, "drag this out", kind: ShareDestinationKind.Retained).ConfigureAwait(true);

        if (!gate.Proceed)
        {
            return DragResolution.Failure(gate.Message ?? "Nothing was dragged.");
        }

        // The gate's bitmap is a separate object and is disposed here, while the decoded original
        // is disposed by the using above.
        if (gate.Redacted && gate.Bitmap is { } redacted)
        {
            using (redacted)
            {
                return DragResolution.Success(WriteRedactedScratchCopy(redacted));
            }
        }

        // An unredacted project still needs its flattened PNG written out, because dragging the
        // .snapx path would hand over the JSON project file itself.
        return isProject ? DragResolution.Success(WriteRedactedScratchCopy(bitmap)) : DragResolution.Success(path);
    }

    private static bool IsProject(string path) =>
        string.Equals(Path.GetExtension(path), ".snapx", StringComparison.OrdinalIgnoreCase);

    private static SKBitmap? LoadFlattenedProjectBitmap(string path)
    {
        using CaptureDocument document = SnapxFormat.Load(path);
        return ExportRasteriser.Render(document);
    }

    private static string WriteRedactedScratchCopy(SKBitmap bitmap)
    {
        using SKImage image = SKImage.FromBitmap(bitmap);
        using SKData encoded = image.Encode(SKEncodedImageFormat.Png, quality: 100)
                               ?? throw new InvalidOperationException("The image could not be encoded for dragging.");
        // The returned path is the scratch file that the drag then carries.
        return Editor.ClipboardScratch.Shared.Write(encoded.ToArray());
    }

    /// <summary>What a drag ended up resolving to, or why it could not.</summary>
    internal readonly record struct DragResolution(string? Path, string? Problem)
    {
        public static DragResolution Success(string path) => new(path, null);

        public static DragResolution Failure(string problem) => new(null, problem);
    }
}
