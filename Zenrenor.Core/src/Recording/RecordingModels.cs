using Zenrenor.Core.Geometry;

namespace Zenrenor.Core.Recording;

/// <summary>
/// What the "recording" actually is. SnagIt-style tools all record the same way:
/// repeatedly capture a frame and write it to a video encoder. The only thing that
/// changes between modes is *what gets captured*, and that decides how capture is
/// scheduled (continuous while recording vs. only when the source changes).
/// </summary>
public enum RecordingSourceKind
{
    /// <summary>A fixed rectangle on one monitor.</summary>
    Region,

    /// <summary>An application window, possibly moving/resizing during the recording.</summary>
    Window,

    /// <summary>A whole monitor.</summary>
    Display,
    Monitor = Display,
}

/// <summary>The lifecycle of a recording session.</summary>
public enum RecordingState
{
    Idle,
    Recording,
    Paused,
    Finalizing,
    Completed,
    Failed,
    Stopping = Finalizing,
}

/// <summary>
/// Ok and Fail fill in only the outcome. Output path, size and frame rate stay zero until a caller
/// adds them, and Duration stays zero while FramesPerSecond is zero.
/// </summary>
public sealed record VideoSinkResult
{
    public required bool Success { get; init; }
    public string? Message { get; init; }
    public int FramesWritten { get; init; }
    public string? OutputPath { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int FramesPerSecond { get; init; }

    /// <summary>
    /// The length of what was written, derived from the frames rather than measured with a stopwatch.
    /// </summary>
    public TimeSpan Duration => FramesPerSecond <= 0 || FramesWritten <= 0
        ? TimeSpan.Zero
        : TimeSpan.FromSeconds((double)FramesWritten / FramesPerSecond);

    public static VideoSinkResult Ok(int framesWritten) => new()
    {
        Success = true,
        FramesWritten = framesWritten,
    };

    public static VideoSinkResult Fail(string message) => new()
    {
        Success = false,
        Message = message,
    };
}

/// <summary>
/// A wall-clock limit on how long a recording may run, at most one day. Measured against
/// the given clock and started when the deadline is created.
/// </summary>
public sealed class RecordingDeadline
{
    private readonly TimeProvider _time;
    private readonly long _started;
    private readonly TimeSpan _duration;

    /// <summary>
    /// Accepts durations above zero up to exactly one day. Zero, negative or longer values throw.
    /// </summary>
    public RecordingDeadline(TimeSpan duration, TimeProvider? time = null)
    {
        if (duration <= TimeSpan.Zero || duration > TimeSpan.FromDays(1))
        {
            throw new ArgumentOutOfRangeException(nameof(duration));
        }

        _time = time ?? TimeProvider.System;
        _duration = duration;
        // The limit starts counting here, at construction, not when recording begins. Pauses do
        // not stop it.
        _started = _time.GetTimestamp();
    }

    /// <summary>
    /// This goes negative once the limit has passed. It is not clamped at zero.
    /// </summary>
    public TimeSpan Remaining => _duration - _time.GetElapsedTime(_started);

    public bool Expired => Remaining <= TimeSpan.Zero;

    /// <summary>
    /// True once there are five minutes or fewer left. This never fires once the limit has expired.
    /// </summary>
    public bool WarnBeforeStopping => !Expired && Remaining <= TimeSpan.FromMinutes(5);
}

/// <summary>
/// What to record. The source is a discriminated union mirroring how a capture
/// source is described, with the recorder-specific scheduling derived from it.
/// </summary>
public sealed record RecordingTarget
{
    public required RecordingSourceKind Kind { get; init; }

    /// <summary>Physical pixels. Set when <see cref="Kind"/> is <see cref="RecordingSourceKind.Region"/>.</summary>
    public PhysicalRect? Region { get; init; }

    /// <summary>HWND as an integer handle. Set when <see cref="Kind"/> is <see cref="RecordingSourceKind.Window"/>.</summary>
    public nint WindowHandle { get; init; }

    /// <summary>Monitor identifier from <c>MonitorInfo.DeviceName</c>. Set when <see cref="Kind"/> is <see cref="RecordingSourceKind.Display"/>.</summary>
    public string? MonitorId { get; init; }

    public static RecordingTarget ForRegion(PhysicalRect region, string? monitorId = null) => new()
    {
        Kind = RecordingSourceKind.Region,
        Region = region,
        MonitorId = monitorId,
    };

    public static RecordingTarget ForWindow(nint handle) => new()
    {
        Kind = RecordingSourceKind.Window,
        WindowHandle = handle,
    };

    public static RecordingTarget ForDisplay(string monitorId) => new()
    {
        Kind = RecordingSourceKind.Display,
        MonitorId = monitorId,
    };
}

public sealed record RecordingOptions
{
    public required RecordingTarget Target { get; init; }

    /// <summary>Target frame rate. 15 is a deliberate recorder default (smaller files, still smooth).</summary>
    public int FramesPerSecond { get; init; } = 15;

    /// <summary>Video bitrate. 8 Mbit/s is comfortable for UI content at 1080p.</summary>
    public int BitsPerSecond { get; init; } = 8_000_000;

    /// <summary>Seconds shown before recording begins, so the user can put their hands in the right place.</summary>
    public int CountdownSeconds { get; init; } = 3;

    /// <summary>Draw the pointer into the recording.</summary>
    public bool IncludeCursor { get; init; } = true;

    /// <summary>Record system/applications (loopback). Off by default.</summary>
    public bool CaptureSystemAudio { get; init; }

    /// <summary>Record the default microphone. Off by default — an explicit, consent-driven choice.</summary>
    public bool CaptureMicrophone { get; init; }
}

/// <summary>
/// Removes the recovery folder that sits beside a recording, after checking that it is where
/// it is expected to be and holds nothing but regular files.
/// </summary>
public static class RecordingRecoveryFiles
{
    public static void Delete(string recordingPath)
    {
        // Both checks run on the path exactly as given, before any normalisation.
        if (!Path.IsPathFullyQualified(recordingPath) || !recordingPath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Recording recovery requires an absolute MP4 path.");
        }

        var file = Path.GetFullPath(recordingPath);
        // For example, C:\v\a.mp4 gives C:\v\a.mp4.recovery. After normalisation the folder must
        // still sit in the same directory as the recording.
        var directory = Path.GetFullPath(file + ".recovery");
        if (!string.Equals(Path.GetDirectoryName(directory), Path.GetDirectoryName(file), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Recording recovery folder is outside its recording directory.");
        }

        // A missing recovery folder counts as nothing to clean up, not as an error.
        if (!Directory.Exists(directory))
        {
            return;
        }

        // Zenrenor creates only regular frame files. Refuse links and unexpected subdirectories so a
        // stale breadcrumb can never recurse into a user folder targeted by another reparse point.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0
            || Directory.EnumerateFileSystemEntries(directory).Any(entry => Directory.Exists(entry)
                || (File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0))
        {
            throw new IOException("Recording recovery folder contains an unexpected directory or link.");
        }

        // The recursive delete runs only after the folder and each of its entries have passed the
        // checks above.
        Directory.Delete(directory, recursive: true);
    }
}
