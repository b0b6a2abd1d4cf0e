using Zenrenor.Capture.Recording;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Windows.Recording;

public static class RecordingTrimmer
{
    /// <summary>
    /// Re-encodes <paramref name="sourcePath"/> with only the kept ranges of <paramref name="plan"/>,
    /// decoding through Media Foundation and writing an MP4 with the recording's own size, frame rate
    /// and audio.
    /// </summary>
    public static VideoSinkResult ApplyEdit(string sourcePath, string destinationPath, VideoEditPlan plan,
        int width, int height, int framesPerSecond, int bitsPerSecond)
    {
        // Both are disposed once the edit returns, so neither file stays open.
        using var source = Mp4SourceReaderDecoder.Open(sourcePath, width, height, decodeAudio: true);
        using var sink = new Mp4SinkWriterRecorder();
        return VideoTrimmer.ApplyEdit(source, sink, destinationPath, plan, width, height, framesPerSecond, bitsPerSecond);
    }
}
