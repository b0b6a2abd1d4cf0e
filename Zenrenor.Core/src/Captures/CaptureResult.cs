using SkiaSharp;

namespace Zenrenor.Core.Captures;

/// <summary>
/// The outcome of a capture request.
/// </summary>
/// <remarks>
/// <para>
/// A capture either produces an image and its metadata, or fails with a reason. Throwing on
/// failure was the wrong shape: the usual ones – Snagit not installed, the far window closed
/// mid-capture, a protected surface – are expected, and they should read that way at the call
/// site rather than arriving as an exception from deep inside an input hook.
/// </para>
/// </remarks>
public sealed class CaptureResult : IDisposable
{
    /// <summary>
    /// Only Ok and Fail construct a result, so a success always carries both bitmap and metadata
    /// and a failure always carries a message with neither.
    /// </summary>
    private CaptureResult(SKBitmap? bitmap, CaptureMetadata? metadata, CaptureFailure failure, string? message)
    {
        Bitmap = bitmap;
        Metadata = metadata;
        Failure = failure;
        Message = message;
    }

    /// <summary>
    /// The captured image, or <c>null</c> when the capture failed.
    /// </summary>
    /// <remarks>
    /// Privately settable so that <see cref="DetachBitmap"/> can hand it over. Deliberately not
    /// <c>init</c>: for a type that owns an unmanaged pixel buffer a copy is a second owner of the
    /// same memory, whose disposal frees pixels the original still reads.
    /// </remarks>
    public SKBitmap? Bitmap { get; private set; }

    /// <summary>
    /// Transfers ownership of the captured image to the caller.
    /// </summary>
    /// <remarks>
    /// A caller that keeps the pixels beyond this result's dispose scope is taking ownership, and
    /// now owns <i>the</i> bitmap rather than a copy of it. That obligation is the whole point of
    /// routing it through a method.
    /// </remarks>
    public SKBitmap DetachBitmap()
    {
        // Throws rather than returning null so that a second call, or a call on a failed result,
        // cannot be mistaken for an owned bitmap; after a successful call the result no longer
        // owns the pixels.
        var bitmap = Bitmap ?? throw new InvalidOperationException("There is no bitmap to hand over.");
        // Clearing the property is what hands ownership over: Dispose then skips the bitmap and
        // Success turns false, so the caller's copy is never freed underneath it.
        Bitmap = null;
        return bitmap;
    }

    /// <summary>
    /// Provenance and geometry metadata, or <c>null</c> when the capture failed.
    /// </summary>
    public CaptureMetadata? Metadata { get; }

    /// <summary>
    /// Why a capture failed, or <see cref="CaptureFailure.None"/> on success.
    /// </summary>
    public CaptureFailure Failure { get; }

    /// <summary>
    /// A human-readable description of the failure, or <c>null</c> on success.
    /// </summary>
    /// <remarks>
    /// Kept in plain language because it tends to end up on screen; stack traces do not belong
    /// here.
    /// </remarks>
    public string? Message { get; }

    /// <summary><c>true</c> when an image was produced.</summary>
    public bool Success => Failure == CaptureFailure.None && Bitmap is not null;

    /// <summary>Builds a successful result.</summary>
    public static CaptureResult Ok(SKBitmap bitmap, CaptureMetadata metadata)
        => new(bitmap, metadata, CaptureFailure.None, null);

    /// <summary>Builds a failed result carrying a plain-language explanation.</summary>
    public static CaptureResult Fail(CaptureFailure failure, string message)
        => new(null, null, failure, message);

    /// <inheritdoc />
    public void Dispose()
    {
        // Frees only a bitmap still attached; a detached one belongs to whoever called
        // DetachBitmap, and a failed result has none, so disposing either is a no-op.
        Bitmap?.Dispose();
    }
}
