using SkiaSharp;

namespace Zenrenor.Core.Captures;

/// <summary>
/// What a clipboard gate decided about one copy the router was about to make.
/// </summary>
/// <remarks>
/// <para>
/// <b>A value, not a prompt.</b> The gate is asked from inside <c>RouteAsync</c>; deciding here
/// and acting outside the call keeps the router free of anything that can block or touch the
/// dispatcher.
/// </para>
/// <para>
/// Nothing here is applied until the gate proceeds, and the saved copy is still available from
/// <see cref="Storage.StoredCapture"/> - so declining is never the same as deleting.
/// </para>
/// </remarks>
public sealed record ClipboardGateDecision
{
    /// <summary>Whether the copy should be made at all.</summary>
    public required bool Proceed { get; init; }

    /// <summary>
    /// The bitmap to copy, substituting the redacted derivative for the original one.
    /// </summary>
    /// <remarks>
    /// Honoured only when <see cref="Proceed"/> is set. The router disposes the substitute once
    /// the copy has been made.
    /// </remarks>
    public SKBitmap? Bitmap { get; init; }

    /// <summary>
    /// A human-readable explanation. Set whenever the copy is withheld, so it can be shown.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>A decision to copy, optionally using a substitute bitmap.</summary>
    public static ClipboardGateDecision Allow(SKBitmap? bitmap, string? message = null)
        => new() { Proceed = true, Bitmap = bitmap, Message = message };

    /// <summary>A decision to keep the image out of the clipboard.</summary>
    public static ClipboardGateDecision Block(string message)
        => new() { Proceed = false, Message = message };
}
