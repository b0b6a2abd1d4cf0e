using System;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Recording;

/// <summary>
/// Carries a source's audio from the source's own clock onto the sink's output time.
/// </summary>
internal sealed class AudioRelay
{
    private readonly IAudioFrameSource _source;
    private readonly IAudioSink _sink;
    private byte[]? _pending;
    private TimeSpan _pendingAt;
    private bool _atEnd;

    private AudioRelay(IAudioFrameSource source, IAudioSink sink)
    {
        _source = source;
        _sink = sink;
    }

    /// <summary>
    /// A relay, or <c>null</c> when there is nothing to do: the source has no audio, the format cannot
    /// be read, or the sink cannot take it.
    /// </summary>
    public static AudioRelay? Open(IVideoFrameSource source, IVideoSink sink)
    {
        if (source is not IAudioFrameSource audioSource || !audioSource.HasAudio)
        {
            return null;
        }

        if (sink is not IAudioSink audioSink)
        {
            return null;
        }

        if (!audioSource.TryGetAudioFormat(out var channels, out var sampleRate, out var bitsPerSample))
        {
            return null;
        }

        audioSink.EnableAudio(new AudioFormat { SampleRate = sampleRate, Channels = channels, BitsPerSample = bitsPerSample });
        return new AudioRelay(audioSource, audioSink);
    }

    /// <summary>
    /// Writes everything up to <paramref name="upTo"/>, mapping each sample's time onto the output's.
    /// </summary>
    public void DrainUpTo(TimeSpan upTo, Func<TimeSpan, TimeSpan?> toOutput)
    {
        // The read happens before the time check, so a sample past upTo stays pending and is the
        // first one written on a later call instead of being lost.
        while (TryFill() && _pendingAt <= upTo)
        {
            if (toOutput(_pendingAt) is { } output)
            {
                _sink.WriteAudioChunk(_pending!, output);
            }

            // Cleared even when toOutput gives no time, so a sample with no place on the output is
            // dropped rather than retried on every call.
            _pending = null;
        }
    }

    private bool TryFill()
    {
        if (_pending is not null)
        {
            return true;
        }

        if (_atEnd)
        {
            return false;
        }

        if (_source.TryReadNextAudioSample(out var data, out var at) && data is not null)
        {
            _pending = data;
            _pendingAt = at;
            return true;
        }

        // A failed read or a null buffer ends the relay for good, and later calls never read from
        // the source again.
        _atEnd = true;
        return false;
    }
}
