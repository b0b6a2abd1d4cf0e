using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using SkiaSharp;
using Zenrenor.App.Editor;
using Zenrenor.Core.Destinations;

namespace Zenrenor.App.Sharing;

/// <summary>
/// The pre-send gate of a host's <see cref="DestinationRegistry"/>, as the Windows program's own: the
/// bitmap overload of <see cref="SharePiiGate.CheckAsync(Avalonia.Controls.Window?, SKBitmap, string?, string, CancellationToken, ShareDestinationKind)"/>
/// with the destination kind. A redacted result is written to the clipboard scratch file so the
/// destination receives the exact PNG bytes that were decided on; null stops the send.
/// </summary>
public static class DestinationSendGate
{
    public static async Task<DestinationPayload?> CheckAsync(DestinationPayload payload, CancellationToken cancellationToken)
    {
        using var decoded = payload.Bitmap is null && File.Exists(payload.FilePath) ? SKBitmap.Decode(payload.FilePath) : null;
        if ((payload.Bitmap ?? decoded) is not { } bitmap)
        {
            return null;
        }
        var gate = await SharePiiGate.CheckAsync(Owner(), bitmap, payload.FilePath, actionVerb: "send this",
            cancellationToken: cancellationToken, ShareDestinationKind.Destination).ConfigureAwait(false);
        if (!gate.Proceed)
        {
            return null;
        }
        if (!gate.Redacted)
        {
            return payload;
        }
        using var image = SKImage.FromBitmap(gate.Bitmap!);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return payload with { FilePath = ClipboardScratch.Shared.Write(data.ToArray()), Bitmap = gate.Bitmap };
    }

    /// <summary>The window that owns the review: the active one, else the first visible one, since a hidden
    /// window cannot own a dialog.</summary>
    internal static Window? Owner()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        return lifetime?.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime?.Windows.FirstOrDefault(w => w.IsVisible);
    }
}
