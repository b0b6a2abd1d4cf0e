namespace Zenrenor.Capture;

public interface IClipboardService
{
    void SetText(string text);

    /// <param name="filePath">
    /// Optional path of the copied image's file on disk. Callers that have one (the result
    /// panel copying its own saved PNG) should pass it: some paste targets - notably
    /// Electron apps like Slack/Discord - read the file reference but drop the bitmap itself.
    /// </param>
    ClipboardResult SetImage(SkiaSharp.SKBitmap bitmap, string? filePath = null);

    /// <summary>
    /// Returns null when the clipboard holds no image.
    /// </summary>
    SkiaSharp.SKBitmap? GetImage();
}
