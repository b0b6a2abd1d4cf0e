using SkiaSharp;

namespace Zenrenor.Core.Captures;

/// <summary>
/// Places a captured image on the Windows clipboard.
/// </summary>
/// <remarks>
/// This is the preset flow's clipboard seam. Routing every capture through it means a preset's
/// destination is honoured regardless of where the capture was started, and it keeps the picture
/// and its file-path text formats from drifting apart.
/// </remarks>
public interface IImageClipboard
{
    /// <summary>
    /// Copies <paramref name="bitmap"/> to the clipboard, offering the image in as many formats as
    /// it can be faithfully represented in.
    /// </summary>
    /// <param name="filePath">The saved file's path, or <c>null</c> if the image was not saved.</param>
    ClipboardOutcome SetImage(SKBitmap bitmap, string? filePath);

    /// <summary>
    /// Copies <paramref name="bitmap"/> with its physical size declared, so a paste can reproduce
    /// the screen's geometry where the target can use it.
    /// </summary>
    /// <remarks>
    /// Defaults to the overload without a resolution.
    /// </remarks>
    ClipboardOutcome SetImage(SKBitmap bitmap, string? filePath, int dpi)
        => SetImage(bitmap, filePath);
}
