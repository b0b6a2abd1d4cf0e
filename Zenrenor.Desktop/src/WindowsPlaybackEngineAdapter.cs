/*
 * Adapts the Windows capture library's playback engine to IRecordingPlaybackEngine by forwarding
 * every property, control call and Dispose straight to the wrapped engine. The constructor
 * subscribes once to the engine's three events and re-raises each through this adapter's own
 * events, so callers subscribe here, and handlers added after construction still receive them.
 */
using SkiaSharp;
using Zenrenor.App.Recording;

namespace Zenrenor.Desktop;

internal sealed class WindowsPlaybackEngineAdapter : IRecordingPlaybackEngine
{
    /// <summary>
    /// Disposed by this adapter's Dispose, so the adapter owns the engine's lifetime.
    /// </summary>
    private readonly Zenrenor.Capture.Windows.Recording.RecordingPlaybackEngine _engine;

    public WindowsPlaybackEngineAdapter(Zenrenor.Capture.Windows.Recording.RecordingPlaybackEngine engine)
    {
        _engine = engine;
        // The null check runs at raise time, so no events are lost while nobody listens.
        _engine.FrameReady += bitmap => FrameReady?.Invoke(bitmap);
        _engine.PositionChanged += position => PositionChanged?.Invoke(position);
        _engine.Ended += () => Ended?.Invoke();
    }

    public TimeSpan Duration => _engine.Duration;
    public TimeSpan Position => _engine.Position;
    public bool IsPlaying => _engine.IsPlaying;
    public bool HasAudio => _engine.HasAudio;

    public bool Muted
    {
        get => _engine.Muted;
        set => _engine.Muted = value;
    }

    public double Volume
    {
        get => _engine.Volume;
        set => _engine.Volume = value;
    }

    public void Play() => _engine.Play();
    public void Pause() => _engine.Pause();
    public void Seek(TimeSpan position) => _engine.Seek(position);

    public event Action<SKBitmap>? FrameReady;
    public event Action<TimeSpan>? PositionChanged;
    public event Action? Ended;

    public void Dispose() => _engine.Dispose();
}
