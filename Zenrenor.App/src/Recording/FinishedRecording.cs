using Zenrenor.Core.Recording;

namespace Zenrenor.App.Recording;

/// <summary>
/// A completed screen recording's saved file plus the facts downstream steps need: the frame
/// dimensions and rate the sink wrote, and the recording's duration.
/// </summary>
public sealed record FinishedRecording
{
    /// <summary>The saved file's path.</summary>
    public required string Path { get; init; }

    /// <summary>The video's frame width in pixels.</summary>
    public required int Width { get; init; }

    /// <summary>The video's frame height in pixels.</summary>
    public required int Height { get; init; }

    /// <summary>The frame rate the file was written at.</summary>
    public required int FramesPerSecond { get; init; }

    /// <summary>The recording's duration.</summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>The saved file's name.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// Builds a <see cref="FinishedRecording"/> from the sink's own result, null when the sink
    /// did not finish successfully, or the result lacks a path, positive dimensions and rate,
    /// a positive duration, or a file on disk.
    /// </summary>
    public static FinishedRecording? FromResult(VideoSinkResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A failed sink gives null rather than a partial record, so callers only ever get a
        // complete, usable recording.
        if (!result.Success)
        {
            return null;
        }

        var path = result.OutputPath;
        // A null path and an empty path are rejected alike.
        if (path is not { Length: > 0 })
        {
            return null;
        }

        // The frame size and the rate must all be positive, because later steps use them as sizes
        // and as a divisor.
        if (result.Width <= 0 || result.Height <= 0 || result.FramesPerSecond <= 0)
        {
            return null;
        }

        // A zero-length recording has no frames to trim or export.
        if (result.Duration <= TimeSpan.Zero)
        {
            return null;
        }

        // This runs last, after the cheap checks, because it touches the disk; the file may still
        // vanish after this point.
        if (!File.Exists(path))
        {
            return null;
        }

        return new()
        {
            Path = path,
            Width = result.Width,
            Height = result.Height,
            FramesPerSecond = result.FramesPerSecond,
            Duration = result.Duration,
        };
    }
}
