namespace Zenrenor.Core.Recording;

/// <summary>A live PCM capture source: a microphone or the system's own output.</summary>
public interface IAudioSource : IDisposable
{
    AudioSourceKind Kind { get; }

    /// <summary>The format of the chunks <see cref="ChunkCaptured"/> delivers.</summary>
    AudioFormat Format { get; }

    bool IsRunning { get; }

    /// <summary>Recent peak level, 0 to 1, for a meter.</summary>
    float Level { get; }

    /// <summary>Time since the source last delivered anything; zero for a source that cannot tell.</summary>
    TimeSpan SinceProgress => TimeSpan.Zero;

    /// <summary>Raised on the capture thread with each chunk of interleaved PCM.</summary>
    event EventHandler<byte[]>? ChunkCaptured;

    /// <summary>Raised once when the device goes away, with a reason a person can read.</summary>
    event EventHandler<string>? DeviceLost;

    void Start();
    void Stop();
}

/// <summary>A video sink that also writes an audio track.</summary>
public interface IAudioSink
{
    /// <summary>The audio format written; valid once audio is enabled.</summary>
    AudioFormat AudioFormat { get; }

    /// <summary>Adds an audio track in this format. Must be called before the sink starts.</summary>
    void EnableAudio(AudioFormat format);

    /// <summary>Writes one chunk of PCM at its place on the output's timeline.</summary>
    void WriteAudioChunk(byte[] pcm, TimeSpan timestamp);
}

public enum AudioSourceKind
{
    Microphone,
    SystemAudio,
    SystemLoopback = SystemAudio,
    Loopback = SystemAudio,
}

/// <summary>Which end of a trim range is being dragged.</summary>
public enum TrimHandle
{
    None,
    Start,
    End,
}
