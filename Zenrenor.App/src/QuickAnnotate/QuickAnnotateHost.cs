/*
 * Opens the post-capture windows: the quick annotate window, a text-selection window, and a Get
 * Text window, all built from a capture bitmap or an image path. The path overloads check the file
 * exists and decode it, treating IO and access errors as an unreadable capture. Both text windows
 * get a private copy of the bitmap, which is disposed when that window closes. ServicesFor builds
 * the callbacks the annotate window uses to copy through the share gate, save next to the source,
 * hand off to the editor and start text selection. Open and the path overload of OpenGetText post
 * their work onto the UI thread; the other entry points run on the caller's thread.
 */
using Avalonia.Threading;
using SkiaSharp;
using Zenrenor.App.Editor;
using Zenrenor.App.Services;
using Zenrenor.App.Sharing;
using Zenrenor.App.Views;
using Zenrenor.Capture;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Export;
using Zenrenor.Core.Recognition;

namespace Zenrenor.App.QuickAnnotate;

public static class QuickAnnotateHost
{
    /// <summary>
    /// The work area is measured inside the posted callback, when the window is about to open. A
    /// null window means the launcher could not read the file, and this path only writes a log
    /// entry with the path redacted; the user sees nothing.
    /// </summary>
    public static void Open(SnapShell shell, string imagePath, Zenrenor.Core.Captures.CaptureMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(shell);

        Dispatcher.UIThread.Post(() =>
        {
            (double screenWidth, double screenHeight) = WorkArea(shell);
            QuickAnnotateWindow? window = QuickAnnotateLauncher.Open(
                imagePath, metadata, ServicesFor(shell), screenWidth, screenHeight);

            if (window is null)
            {
                CrashLog.Write($"Quick annotate could not open {CrashLog.RedactPath(imagePath)}: the capture is not on disk.");
            }
        });
    }

    public static void OpenTextSelection(SnapShell shell, SKBitmap image)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(image);

        // Both the recogniser and the clipboard must be present; otherwise this returns without
        // opening anything and without telling the user, unlike OpenGetText.
        if (shell.Recognise is not { } recognise || shell.Clipboard is not { } clipboard)
        {
            return;
        }

        (double screenWidth, double screenHeight) = WorkArea(shell);

        // The window takes its own copy, so a caller holding a snapshot it keeps working on is
        // not disposed out from under it when the selection closes.
        SKBitmap own = image.Copy();
        TextSelectionWindow window = new(own, recognise, clipboard.SetText, screenWidth, screenHeight);
        // Only the copy is disposed here; the bitmap passed in stays the caller's to dispose.
        window.Closed += (_, _) => own.Dispose();

        // The exclusion callback runs before Show, so it is given the window before the window
        // first appears.
        shell.ExcludeFromCapture?.Invoke(window);
        window.Show();
        window.Activate();
    }

    /// <summary>A capture that is already on disk.</summary>
    public static void OpenTextSelection(SnapShell shell, string imagePath)
    {
        ArgumentNullException.ThrowIfNull(shell);

        // A missing file and a file SKBitmap.Decode cannot turn into a bitmap both leave this
        // null, and the method then returns silently. Exceptions other than IO and access errors
        // still propagate.
        SKBitmap? decoded = null;
        try
        {
            if (File.Exists(imagePath))
            {
                decoded = SKBitmap.Decode(imagePath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            decoded = null;
        }

        if (decoded is null)
        {
            return;
        }

        // Disposing the decoded bitmap here does not affect the window, because the overload above
        // copies it first.
        using (decoded)
        {
            OpenTextSelection(shell, decoded);
        }
    }

    /// <summary>Every refusal is announced: the user asked for recognised text and would otherwise
    /// see nothing happen at all.</summary>
    public static void OpenGetText(SnapShell shell, SKBitmap image, Action<string>? announce = null)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(image);

        // Unlike the path overload, this runs on the calling thread and does not post to the
        // dispatcher.
        OpenGetTextCore(shell, image, announce);
    }

    /// <inheritdoc cref="OpenGetText(SnapShell, SKBitmap, Action{string})"/>
    public static void OpenGetText(SnapShell shell, string imagePath, Action<string>? announce = null)
    {
        ArgumentNullException.ThrowIfNull(shell);

        // The existence check and the decode both happen inside the posted callback, on the UI
        // thread. A failure is logged with the path redacted and also announced, so the user hears
        // why no window appeared.
        Dispatcher.UIThread.Post(() =>
        {
            SKBitmap? decoded = null;
            try
            {
                if (File.Exists(imagePath))
                {
                    decoded = SKBitmap.Decode(imagePath);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                decoded = null;
            }

            if (decoded is null)
            {
                CrashLog.Write($"Get Text could not open {CrashLog.RedactPath(imagePath)}: the capture is not on disk or could not be decoded.");
                announce?.Invoke("Get Text could not open this capture: the image could not be read.");
                return;
            }

            using (decoded)
            {
                OpenGetTextCore(shell, decoded, announce);
            }
        });
    }

    internal static GetTextWindow? LastOpenedGetTextWindowForTest { get; private set; }

    private static void OpenGetTextCore(SnapShell shell, SKBitmap image, Action<string>? announce)
    {
        // Cleared first so that a refused call leaves null rather than the window from an earlier
        // call.
        LastOpenedGetTextWindowForTest = null;

        // The recogniser is checked before the clipboard, so a build that lacks both announces
        // only the recogniser message.
        if (shell.Recognise is not { } recognise)
        {
            announce?.Invoke("Get Text is not available: this build has no text-recognition engine installed.");
            return;
        }

        if (shell.Clipboard is not { } clipboard)
        {
            announce?.Invoke("Get Text is not available: the clipboard is not available in this build.");
            return;
        }

        (double screenWidth, double screenHeight) = WorkArea(shell);

        SKBitmap own = image.Copy();
        GetTextWindow window = new(own, recognise, clipboard.SetText, screenWidth, screenHeight);
        window.Closed += (_, _) => own.Dispose();

        shell.ExcludeFromCapture?.Invoke(window);
        window.Show();
        window.Activate();
        // Set only after Show and Activate, so a test sees a window only when one was actually
        // opened.
        LastOpenedGetTextWindowForTest = window;
    }

    /// <summary>
    /// CopyImage reads shell.Clipboard each time it is invoked. RecogniseText is decided once, from
    /// whether shell.Recognise is set when these services are built.
    /// </summary>
    public static QuickAnnotateServices ServicesFor(SnapShell shell)
    {
        return new QuickAnnotateServices
        {
            CopyImage = async (bitmap, path, owner) =>
            {
                IClipboardService? clipboard = shell.Clipboard;
                if (clipboard is null)
                {
                    return QuickAnnotateOutcome.Fail("The clipboard is not available in this build.");
                }

                // The copy goes ahead only if the gate allows it. The gate may hand back a
                // different bitmap, and its message is passed on even when the copy succeeds.
                ShareGateBitmapResult gate = await SharePiiGate.CheckAsync(
                    owner, bitmap, path, "copy this to the clipboard", CancellationToken.None,
                    ShareDestinationKind.Transient);

                if (!gate.Proceed)
                {
                    return QuickAnnotateOutcome.Fail(gate.Message ?? "Nothing was copied.");
                }

                // Only a bitmap the gate reports as redacted is disposed after the copy. A
                // non-redacted gate.Bitmap is used but not disposed here.
                SKBitmap? redacted = gate.Redacted ? gate.Bitmap : null;

                try
                {
                    SKBitmap source = gate.Bitmap ?? bitmap;
                    ClipboardResult result = clipboard.SetImage(source);
                    return result.Success
                        ? QuickAnnotateOutcome.Ok(gate.Message)
                        : QuickAnnotateOutcome.Fail(result.Message ?? "The clipboard refused the image.");
                }
                finally
                {
                    redacted?.Dispose();
                }
            },

            Save = (bitmap, document) => Save(shell, bitmap, document),

            OpenInEditor = document => EditorLauncher.Show(document),

            // Reading the text out of the capture at hand. Absent when the build has no recogniser.
            RecogniseText = shell.Recognise is null
                ? null
                : document => OpenTextSelection(shell, document.BaseImage),

            ExcludeFromCapture = shell.ExcludeFromCapture
        };
    }

    private static QuickAnnotateOutcome Save(SnapShell shell, SKBitmap bitmap, CaptureDocument document)
    {
        // Saves go next to the source file when the document has one, otherwise to the shell's
        // effective storage folder.
        string? folder = document.SourcePath is { } source
            ? Path.GetDirectoryName(Path.GetFullPath(source))
            : shell.EffectiveStorageFolder;

        if (string.IsNullOrEmpty(folder))
        {
            return QuickAnnotateOutcome.Fail("There is nowhere to save this to.");
        }

        string name = document.SourcePath is { } file
            ? Path.GetFileNameWithoutExtension(file)
            : "capture";

        // For example, with a source of shot.png the first try is shot-annotated.png, then
        // shot-annotated-2.png, shot-annotated-3.png and so on, until a name is not already taken.
        string path = Path.Combine(folder, name + "-annotated.png");
        int suffix = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{name}-annotated-{suffix++}.png");
        }

        // The output is always PNG, whatever the format of the source.
        ExportResult exported = shell.Exporter.ExportToFile(bitmap, path, new ExportOptions { Format = ImageFormat.Png });

        return exported.Success
            ? QuickAnnotateOutcome.Ok($"Saved as {Path.GetFileName(path)}.")
            : QuickAnnotateOutcome.Fail(exported.Message ?? "It could not be saved.");
    }

    private static (double Width, double Height) WorkArea(SnapShell shell)
    {
        MonitorInfo? primary = shell.Session.Topology.Primary;
        if (primary is null)
        {
            // A fixed fallback size when the topology reports no primary monitor.
            return (1280, 800);
        }

        // A scale factor of zero or below is treated as 1. For example, a 2880×1800 work area at
        // scale 2 gives 1440×900.
        double scale = primary.ScaleFactor <= 0 ? 1 : primary.ScaleFactor;
        return (primary.WorkArea.Width / scale, primary.WorkArea.Height / scale);
    }
}
