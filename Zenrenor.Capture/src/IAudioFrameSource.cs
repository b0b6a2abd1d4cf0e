/*
 * Exposes a recording's audio: whether it exists, its PCM format, and timestamped samples read in
 * turn.
 */
namespace Zenrenor.Capture;

public interface IAudioFrameSource
{
    bool HasAudio { get; }

    bool TryGetAudioFormat(out int channels, out int sampleRate, out int bitsPerSample);

    bool TryReadNextAudioSample(out byte[] pcm, out TimeSpan timestamp);
}
