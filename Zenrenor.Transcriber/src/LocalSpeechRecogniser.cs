using Zenrenor.Core.Recording;
using Whisper.net;

namespace Zenrenor.Transcriber;

/// <summary>
/// Only Open raises this, and only when the model file is absent. Run reports it as ModelMissing.
/// </summary>
internal sealed class SpeechModelMissingException : Exception
{
    public SpeechModelMissingException(string message) : base(message)
    {
    }
}

/// <summary>
/// Open raises this when the model file exists but cannot be loaded or the processor cannot be
/// built. Run reports it as EngineUnavailable.
/// </summary>
internal sealed class SpeechEngineUnavailableException : Exception
{
    public SpeechEngineUnavailableException(string message) : base(message)
    {
    }
}

internal sealed class LocalSpeechRecogniser : ISpeechRecogniser
{
    private readonly WhisperFactory _factory;
    private readonly WhisperProcessor _processor;

    private LocalSpeechRecogniser(WhisperFactory factory, WhisperProcessor processor)
    {
        _factory = factory;
        _processor = processor;
    }

    /// <summary>
    /// Loads the model and builds the processor. Throws <see cref="SpeechModelMissingException"/>
    /// when the model file is not there, and <see cref="SpeechEngineUnavailableException"/> when the
    /// model is there but cannot be loaded or the processor cannot be built.
    /// </summary>
    public static ISpeechRecogniser Open(string modelPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        if (!File.Exists(modelPath))
        {
            throw new SpeechModelMissingException("There is no speech model installed, so this recording cannot be transcribed yet.");
        }

        WhisperFactory factory;
        try
        {
            // Every loading failure becomes one exception type, so the caller never sees the
            // engine's own exception text.
            factory = WhisperFactory.FromPath(modelPath);
        }
        catch (Exception)
        {
            throw new SpeechEngineUnavailableException("The speech model on this machine could not be loaded, so this recording was not transcribed.");
        }

        try
        {
            // Language detection lets the processor identify the language of each recording
            // before transcribing it, rather than assuming one fixed language.
            var processor = factory.CreateBuilder().WithLanguageDetection().Build();
            return new LocalSpeechRecogniser(factory, processor);
        }
        catch (Exception)
        {
            // No recogniser owns the factory yet on this path, so it has to be disposed here or it
            // stays open.
            factory.Dispose();
            throw new SpeechEngineUnavailableException("The speech model on this machine could not be started, so this recording was not transcribed.");
        }
    }

    /// <summary>
    /// Transcribes one recording, yielding its cues as they are produced.
    ///
    /// The caller can write each cue as it arrives rather than collecting the whole transcript
    /// first. The enumeration blocks while the audio is recognised.
    /// </summary>
    public IEnumerable<TranscriptCue> Transcribe(string audioPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioPath);
        // This is an iterator, so nothing here runs until the caller starts enumerating. The audio
        // stream lives until the enumeration ends or is disposed.
        using var audio = WaveAudio.ReadAsSixteenKilohertzMono(audioPath);
        foreach (var segment in _processor.ProcessAsync(audio).ToBlockingEnumerable())
        {
            var text = segment.Text?.Trim();
            // Segments that are empty after trimming are dropped, so no cue is ever written with
            // blank text.
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            yield return new TranscriptCue(segment.Start, segment.End, text);
        }
    }

    public void Dispose()
    {
        // The processor is disposed first because it was built from the factory.
        _processor.Dispose();
        _factory.Dispose();
    }
}
