using SkiaSharp;
using Zenrenor.Core.Captures;

namespace Zenrenor.App.Sharing;

/// <summary>
/// The share gate before a capture reaches the clipboard, for a host's <see cref="CaptureRouter.ClipboardGate"/>,
/// as the Windows program's own GateClipboardAsync: the bitmap overload of the share gate with the clipboard kind.
/// </summary>
public static class ClipboardShareGate
{
    public static async Task<ClipboardGateDecision> CheckAsync(SKBitmap bitmap, string? sourcePath, CancellationToken cancellationToken)
    {
        var result = await SharePiiGate.CheckAsync(DestinationSendGate.Owner(), bitmap, sourcePath, actionVerb: "copy this to the clipboard",
            cancellationToken: cancellationToken, ShareDestinationKind.Clipboard).ConfigureAwait(false);
        return result.Proceed
            ? ClipboardGateDecision.Allow(result.Bitmap, result.Message)
            : ClipboardGateDecision.Block(result.Message ?? "Nothing was copied.");
    }
}
