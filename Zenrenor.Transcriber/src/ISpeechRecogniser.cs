using Zenrenor.Core.Recording;

namespace Zenrenor.Transcriber;

/// <summary>
/// Turns a recording's audio into transcript cues.
///
/// The production implementation is the Whisper-backed <see cref="LocalSpeechRecogniser"/>; other
/// implementations can be supplied so the transcriber's command line, its exit codes and the
/// transcript it writes can be exercised without a speech model.
/// </summary>
internal interface ISpeechRecogniser : IDisposable
{
    /// <summary>
    /// Transcribes a 16-bit PCM WAV file, yielding each of its cues as it is produced.
    /// </summary>
    IEnumerable<TranscriptCue> Transcribe(string audioPath);
}
