using System;
using SkiaSharp;

namespace Zenrenor.Core.Recording;

/// <summary>
/// Receives the frames a recording session captures.
///
/// This is the seam that keeps the session's shape fixed while letting what happens to
/// the frames vary: encode them as they arrive, or hand them to a test double that
/// records what was given without ever touching an encoder.
///
/// Frames are borrowed. An implementation that retains a reference past
/// <see cref="WriteFrame"/> returning may see the next frame overwrite it. Copy if you keep.
/// </summary>
public interface IVideoSink : IDisposable
{
    /// <summary>Called once, before any frame. The format is frozen from here on.</summary>
    void Start(VideoSinkFormat format);

    /// <summary>One captured frame, at <see cref="VideoSinkFormat.Width"/> x <see cref="VideoSinkFormat.Height"/>.</summary>
    void WriteFrame(SKBitmap frame, TimeSpan timestamp);

    /// <summary>Flushes whatever buffered output exists and reports what was actually produced.</summary>
    VideoSinkResult Finish();

    /// <summary>
    /// What this sink actually wrote, resolved during <see cref="Finish"/>.
    ///
    /// Returns null for a sink that does not discover its own output dimensions.
    /// </summary>
    VideoSinkFormat? ActualFormat => null;
}

/// <summary>
/// The parameters fixed at start, before the first frame arrives.
/// </summary>
public sealed record VideoSinkFormat
{
    /// <summary>Where the finished file goes.</summary>
    public required string OutputPath { get; init; }
    /// <summary>Output width in pixels.</summary>
    public required int Width { get; init; }
    /// <summary>Output height in pixels.</summary>
    public required int Height { get; init; }
    /// <summary>Nominal frame rate; the frame duration is derived from it.</summary>
    public required int FramesPerSecond { get; init; }
    /// <summary>Target bitrate.</summary>
    public int BitsPerSecond { get; init; } = 8_000_000;
    /// <summary>Whether frames are delivered in real time as they are captured.</summary>
    public bool RealTime { get; init; } = true;
}
