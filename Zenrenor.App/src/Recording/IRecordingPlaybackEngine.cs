using SkiaSharp;

namespace Zenrenor.App.Recording;

/// <summary>
/// Plays a finished recording for the review window. Each platform hands in its own engine
/// through <see cref="RecordingEditing.OpenPlayback"/>.
/// </summary>
public interface IRecordingPlaybackEngine : IDisposable
{
    TimeSpan Duration { get; }

    TimeSpan Position { get; }

    bool IsPlaying { get; }

    bool HasAudio { get; }

    bool Muted { get; set; }

    double Volume { get; set; }

    void Play();

    void Pause();

    void Seek(TimeSpan position);

    /// <summary>A decoded frame; the subscriber owns the bitmap.</summary>
    event Action<SKBitmap>? FrameReady;

    event Action<TimeSpan>? PositionChanged;

    event Action? Ended;
}
