using SkiaSharp;

namespace Zenrenor.Core.Recording;

/// <summary>One composited recording frame, ready to be written into a GIF.</summary>
/// <param name="Bitmap">The frame, drawn at the recording's chosen size.</param>
/// <param name="DelayCentiseconds">
/// How long the frame stays on screen, in centiseconds — the unit GIF frame delays use.
/// </param>
public readonly record struct GifSourceFrame(SKBitmap Bitmap, int DelayCentiseconds);

/// <summary>Tunables for <see cref="GifEncoder"/>.</summary>
public sealed record GifEncodeOptions
{
    /// <summary>How many times the animation loops.</summary>
    public int LoopCount { get; init; }

    /// <summary>Options with every value at its default.</summary>
    public static readonly GifEncodeOptions Default = new();
}

/// <summary>Outcome of writing a GIF to disk.</summary>
public sealed record GifEncodeResult
{
    /// <summary>
    /// Failures are reported through this flag and Message rather than by throwing.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>User-facing reason a failure occurred. Null on success.</summary>
    public string? Message { get; init; }

    /// <summary>
    /// FramesWritten is left at zero by Fail.
    /// </summary>
    public int FramesWritten { get; init; }

    /// <summary>Size of the finished file. Zero when <see cref="Success"/> is false.</summary>
    public long Bytes { get; init; }

    public static GifEncodeResult Ok(int framesWritten, long bytes) =>
        new() { Success = true, FramesWritten = framesWritten, Bytes = bytes };

    /// <summary>
    /// Fail leaves Bytes at zero, which matches the documented contract for failed results.
    /// </summary>
    public static GifEncodeResult Fail(string message) =>
        new() { Success = false, Message = message };
}
