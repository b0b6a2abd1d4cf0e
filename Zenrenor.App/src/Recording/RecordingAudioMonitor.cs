using Zenrenor.Core.Recording;

namespace Zenrenor.App.Recording;

/// <summary>
/// The UI's read-only view of the recording's audio capture — which sources exist and their live
/// signal levels for a meter.
/// </summary>
public sealed class RecordingAudioMonitor
{
    /// <summary>
    /// The list is held as given rather than copied, so every property reads the sources as they
    /// are at that moment.
    /// </summary>
    public RecordingAudioMonitor(IReadOnlyList<IAudioSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        _sources = sources;
    }

    private readonly IReadOnlyList<IAudioSource> _sources;

    /// <summary>True when a system-audio stream is part of this recording.</summary>
    public bool HasSystemAudio => _sources.Any(s => s.Kind == AudioSourceKind.SystemAudio);

    /// <summary>True when a microphone stream is part of this recording.</summary>
    public bool HasMicrophone => _sources.Any(s => s.Kind == AudioSourceKind.Microphone);

    /// <summary>The live system-audio level, or 0 when there is no such source.</summary>
    public float SystemAudioLevel => Find(AudioSourceKind.SystemAudio)?.Level ?? 0f;

    /// <summary>The live microphone level, or 0 when there is no such source.</summary>
    public float MicrophoneLevel => Find(AudioSourceKind.Microphone)?.Level ?? 0f;

    /// <summary>True while any running source has produced no progress for longer than its stall
    /// window.</summary>
    public bool HasStalledSource =>
        _sources.Any(source => source.IsRunning && source.SinceProgress > StallWindow);

    /// <summary>How long a source may go without progress before the view calls it stalled.</summary>
    private static readonly TimeSpan StallWindow = TimeSpan.FromSeconds(20);

    /// <summary>Fired when a capture device goes away mid-recording.
    /// Forwarded from every source, whichever kind.</summary>
    public event EventHandler<string> DeviceLost
    {
        add
        {
            // Handlers go straight onto each source, so a subscriber gets the event once per lost
            // device, whatever its kind, and with no sources it is never raised.
            foreach (var source in _sources) source.DeviceLost += value;
        }
        remove
        {
            // Removal has to pass the same delegate that was added, or it stays attached to every
            // source.
            foreach (var source in _sources) source.DeviceLost -= value;
        }
    }

    /// <summary>
    /// If there are several sources of one kind, only the first in list order supplies the level.
    /// </summary>
    private IAudioSource? Find(AudioSourceKind kind) =>
        _sources.FirstOrDefault(s => s.Kind == kind);
}
