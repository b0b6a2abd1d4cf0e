using System.Threading;
using SkiaSharp;

namespace Zenrenor.Core.Recording;

public partial class RecordingSession
{
    /// <summary>Where the next audio chunk lands on the output timeline; set by the first chunk.</summary>
    private TimeSpan? _audioAt;

    /// <summary>
    /// Called from the capture thread with each grabbed frame. The pacer places it (and any repeats
    /// of the last frame) on the output clock; a failed write is counted, not thrown.
    /// </summary>
    public void OfferFrame(SKBitmap frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Paused time is left out of the video, so frames offered then are dropped.
        if (State != RecordingState.Recording)
        {
            return;
        }

        try
        {
            _pacer.Advance(frame, Elapsed, WriteFrame);
        }
        catch (Exception exception)
        {
            RecordWriteFailure(exception);
        }
    }

    /// <summary>
    /// Called from the mixer thread with each mixed PCM chunk. Chunks follow one another on the
    /// output timeline from where the first one arrived; paused chunks are dropped.
    /// </summary>
    public void OfferAudioChunk(byte[] chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        if (_audioSink is null || State != RecordingState.Recording)
        {
            return;
        }

        var at = _audioAt ??= Elapsed;
        try
        {
            _audioSink.WriteAudioChunk(chunk, at);
        }
        catch (Exception)
        {
            Interlocked.Increment(ref _audioWriteFailures);
        }
        _audioAt = at + TimeSpan.FromSeconds((double)chunk.Length / _audioSink.AudioFormat.BytesPerSecond);
    }
}
