/*
 * Opens the quick annotate window. It decodes a capture from disk into a CaptureDocument tagged
 * with its source path, then shows a window sized by ScaleFor. The document is disposed when the
 * window closes, unless the window reports that it handed the document over. OpenOnUiThread defers
 * both the work-area query and the open to the UI thread and ignores whether the open worked.
 */
using Avalonia.Threading;
using SkiaSharp;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Documents;

namespace Zenrenor.App.QuickAnnotate;

/// <summary>
/// Opens the post-capture window.
/// </summary>
public static class QuickAnnotateLauncher
{
    /// <summary>
    /// The largest share of each work-area dimension the screenshot may take up at its initial
    /// scale.
    /// </summary>
    private const double MaximumScreenFraction = 0.72;

    /// <returns>The opened window, or <c>null</c> when the capture could not be read.</returns>
    public static QuickAnnotateWindow? Open(
        string imagePath,
        CaptureMetadata? metadata,
        QuickAnnotateServices services,
        double availableWidth,
        double availableHeight)
    {
        ArgumentNullException.ThrowIfNull(services);

        SKBitmap? bitmap = null;
        try
        {
            // A missing file, a decode that yields null, or an IO or access error all lead to a
            // null return. Other exceptions propagate.
            if (File.Exists(imagePath))
            {
                bitmap = SKBitmap.Decode(imagePath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            bitmap = null;
        }

        if (bitmap is null)
        {
            return null;
        }

        // The decoded bitmap goes into the document, so the Closed handler below is what releases
        // it.
        CaptureDocument document = new(bitmap, metadata) { SourcePath = imagePath };

        return Show(document, services, availableWidth, availableHeight);
    }

    public static QuickAnnotateWindow Show(
        CaptureDocument document,
        QuickAnnotateServices services,
        double availableWidth,
        double availableHeight)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(services);

        QuickAnnotateWindow window = new(
            document,
            services,
            ScaleFor(document, availableWidth, availableHeight));

        // A handoff gives the document away; closing must not then dispose it out from under the
        // editor that is now drawing it.
        window.Closed += (_, _) =>
        {
            // HandedOver is read when the window closes, not when it opens, so a handoff made at
            // any point while the window is open keeps the document alive.
            if (!window.HandedOver)
            {
                document.Dispose();
            }
        };

        services.ExcludeFromCapture?.Invoke(window);
        window.Show();
        window.Activate();

        return window;
    }

    /// <summary>Fits the screenshot within a share of the screen, never enlarging it.</summary>
    public static double ScaleFor(CaptureDocument document, double availableWidth, double availableHeight)
    {
        // Returning 1 for an empty document avoids dividing by zero in the ratios below.
        if (document.Width <= 0 || document.Height <= 0)
        {
            return 1;
        }

        double maxWidth = availableWidth * MaximumScreenFraction;
        double maxHeight = availableHeight * MaximumScreenFraction;

        if (maxWidth <= 0 || maxHeight <= 0)
        {
            return 1;
        }

        // For example, a 1920×1080 area allows up to 1382.4×777.6. A 2560×1440 capture gets
        // min(0.54, 0.54) = 0.54, while an 800×600 capture gets 1, unscaled.
        return Math.Min(1, Math.Min(maxWidth / document.Width, maxHeight / document.Height));
    }

    /// <summary>Posts onto the UI thread.</summary>
    public static void OpenOnUiThread(
        string imagePath,
        CaptureMetadata? metadata,
        QuickAnnotateServices services,
        Func<(double Width, double Height)> workArea)
    {
        Dispatcher.UIThread.Post(() =>
        {
            (double width, double height) = workArea();
            // The returned window is discarded, so a capture that cannot be read is not reported
            // from this path.
            Open(imagePath, metadata, services, width, height);
        });
    }
}
