// Stand-in host's playback adapter, as each platform host has one (the macOS program's MacPlaybackEngineAdapter).
using SkiaSharp;
using Zenrenor.App.Recording;
using Zenrenor.Capture.Recording;

namespace Zenrenor.StandInHost;

/// <summary>
/// Capture's <see cref="FrameSourcePlaybackEngine"/> seen as an <see cref="IRecordingPlaybackEngine"/>,
/// for hosts that decode through an <see cref="IVideoFrameSource"/>. Owns the engine it wraps.
/// </summary>
internal sealed class FrameSourcePlayback : IRecordingPlaybackEngine
{
    private readonly FrameSourcePlaybackEngine _engine;

    public FrameSourcePlayback(FrameSourcePlaybackEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _engine.FrameReady += bitmap =>
        {
            // Nobody listening means nobody disposes the frame, so it is released here.
            if (FrameReady is { } subscribed) subscribed(bitmap);
            else bitmap.Dispose();
        };
        _engine.PositionChanged += position => PositionChanged?.Invoke(position);
        _engine.Ended += () => Ended?.Invoke();
    }

    public event Action<SKBitmap>? FrameReady;
    public event Action<TimeSpan>? PositionChanged;
    public event Action? Ended;

    public TimeSpan Duration => _engine.Duration;
    public TimeSpan Position => _engine.Position;
    public bool IsPlaying => _engine.IsPlaying;
    public bool HasAudio => _engine.HasAudio;

    public bool Muted { get => _engine.Muted; set => _engine.Muted = value; }
    public double Volume { get => _engine.Volume; set => _engine.Volume = value; }

    public void Play() => _engine.Play();
    public void Pause() => _engine.Pause();
    public void Seek(TimeSpan position) => _engine.Seek(position);

    public void Dispose() => _engine.Dispose();
}
