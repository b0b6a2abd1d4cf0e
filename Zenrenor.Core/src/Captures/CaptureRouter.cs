using Zenrenor.Core.Presets;
using Zenrenor.Core.Storage;
using SkiaSharp;

namespace Zenrenor.Core.Captures;

/// <summary>
/// Decides a capture's destination from the preset and carries it out: save a PNG, copy to the
/// clipboard, or both.
/// </summary>
public sealed class CaptureRouter
{
    private readonly CaptureStore _store;
    private readonly IImageClipboard _clipboard;

    /// <summary>
    /// Initialises a new router.
    /// </summary>
    public CaptureRouter(CaptureStore store, IImageClipboard clipboard)
    {
        _store = store;
        _clipboard = clipboard;
    }

    /// <summary>
    /// Gates a clipboard copy on the pixels it would put up.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every capture producer routes through here, so a filter on what reaches the clipboard is
    /// one delegate held once rather than a call threaded through each producer.
    /// </para>
    /// <para>
    /// Only the clipboard is gated; the saved file is left as it is.
    /// </para>
    /// <para>
    /// Unset by default, which means an immediate copy.
    /// </para>
    /// </remarks>
    public Func<SKBitmap, string?, CancellationToken, Task<ClipboardGateDecision>>? ClipboardGate { get; set; }

    /// <summary>
    /// Where a capture whose real folder is unusable is written instead, or <c>null</c> when it
    /// should fail rather than fall back.
    /// </summary>
    /// <remarks>
    /// Used when saving to the preset's store throws a storage failure, so this covers the folder
    /// filling up or a permission that only the write exposes.
    /// </remarks>
    public CaptureStore? FallbackStore { get; set; }

    /// <summary>
    /// Saves and/or copies <paramref name="bitmap"/> according to the preset's destination.
    /// </summary>
    public async Task<RoutedCapture> RouteAsync(SKBitmap bitmap, CaptureMetadata metadata, CapturePreset preset, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(preset);

        // The one point every capture producer already converges on. A draw rather than an edit
        // of pixels: the produced bitmap is a copy the router owns and releases, while the
        // caller's goes nowhere. Before the save, so the file is branded too.
        var watermark = Watermark;
        // The using disposes only the watermarked copy; when no watermark is drawn it is null and
        // the caller's bitmap is left untouched.
        using var watermarked = watermark is { WouldDraw: true } ? Watermarking.Apply(bitmap, watermark) : null;
        var effective = watermarked ?? bitmap;

        // Awaited here rather than returned as a task so that the watermarked copy stays alive
        // until the save and clipboard copy have both finished with it.
        return await RouteCoreAsync(effective, metadata, preset, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// How screen-derived output is branded, or <c>null</c> for none.
    /// </summary>
    /// <remarks>
    /// Read once per route rather than at each consumer.
    /// </remarks>
    public WatermarkPreset? Watermark { get; set; }

    private async Task<RoutedCapture> RouteCoreAsync(SKBitmap bitmap, CaptureMetadata metadata, CapturePreset preset, CancellationToken cancellationToken)
    {
        // A failed save does not lose the capture. The clipboard copy below is independent of it,
        // and the fallback store keeps the image on disk in a place that accepts writes when the
        // preset's own folder cannot.
        StoredCapture? stored = null;
        string? storageError = null;
        var savedToFallback = false;

        try
        {
            // The primary store is tried first; only an expected storage failure reaches the
            // fallback, so any other exception still aborts the route.
            stored = _store.Save(bitmap, metadata, preset.FilenameTemplate);
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            // Recorded even when the fallback later succeeds, so the caller can tell the capture
            // did not land in the preset's own folder.
            storageError = ex.Message;

            if (FallbackStore is not null)
            {
                try
                {
                    stored = FallbackStore.Save(bitmap, metadata, preset.FilenameTemplate);
                    savedToFallback = true;
                }
                catch (Exception fallbackException) when (IsStorageFailure(fallbackException))
                {
                    // Both messages are kept because the primary failure is usually the one the
                    // user needs to fix.
                    storageError = ex.Message + " The local backup folder also failed: " + fallbackException.Message;
                }
            }
        }

        ClipboardOutcome? clipboard = null;

        // Runs whether or not either save worked; stored may be null here, in which case no file
        // path is offered alongside the image.
        if (preset.Destination.HasFlag(CaptureDestination.Clipboard))
        {
            clipboard = await CopyToClipboardAsync(bitmap, stored, metadata.Dpi, cancellationToken).ConfigureAwait(false);
        }

        // SavedToFolder requires the Folder flag as well as a stored file, since the save above is
        // attempted for every destination.
        return new RoutedCapture
        {
            Stored = stored,
            StorageError = storageError,
            SavedToFallback = savedToFallback,
            SavedToFolder = preset.Destination.HasFlag(CaptureDestination.Folder) && stored is not null,
            CopiedToClipboard = clipboard?.Succeeded ?? false,
            ClipboardFormats = clipboard?.Formats ?? Array.Empty<string>(),
            ClipboardError = clipboard is { Succeeded: false } ? clipboard.Message : null,
            OpensEditor = preset.Destination.HasFlag(CaptureDestination.Editor),
            OpensQuickAnnotate = preset.Destination.HasFlag(CaptureDestination.QuickAnnotate),
            OpensGetText = preset.Destination.HasFlag(CaptureDestination.GetText),
            Preset = preset,
        };
    }

    /// <summary>
    /// Failures a capture is expected to hit in ordinary use – a read-only or removed folder, a
    /// path that has become invalid, a permission denial – and the only thing the fallback should
    /// catch. Anything else is a programming error and propagating it is the better outcome.
    /// </summary>
    private static bool IsStorageFailure(Exception ex)
        => ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    /// <summary>
    /// The saved path goes to the gate and the clipboard so that the picture and its path text
    /// refer to the same file.
    /// </summary>
    private async Task<ClipboardOutcome> CopyToClipboardAsync(SKBitmap bitmap, StoredCapture? stored, int dpi, CancellationToken cancellationToken)
    {
        // With no gate the image is copied straight away.
        if (ClipboardGate is null)
        {
            return _clipboard.SetImage(bitmap, stored?.Path, dpi);
        }

        // An exception from the gate propagates out of the route; the file has already been saved
        // by this point.
        var decision = await ClipboardGate(bitmap, stored?.Path, cancellationToken).ConfigureAwait(false);

        if (!decision.Proceed)
        {
            // Withheld; the reason goes back to the caller as an unsuccessful copy.
            return ClipboardOutcome.Fail(decision.Message ?? "Nothing was copied.");
        }

        // null means "whatever was handed in".
        var replacement = decision.Bitmap;

        try
        {
            // The gate may hand back the same bitmap it was given, in which case it is copied as
            // is.
            return _clipboard.SetImage(replacement ?? bitmap, stored?.Path, dpi);
        }
        finally
        {
            // Only the substitute - never the caller's bitmap, which the router must not own.
            if (!ReferenceEquals(replacement, bitmap))
            {
                // Disposed even when SetImage throws, so a gate-made substitute never leaks.
                replacement?.Dispose();
            }
        }
    }
}
