using Zenrenor.Capture.Recording;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Windows.Recording;

public static class VideoAnnotationBurner
{
    /// <summary>
    /// Writes <paramref name="sourcePath"/> again with the annotations of <paramref name="plan"/> drawn
    /// into its frames, keeping only the ranges of <paramref name="edit"/> when one is given.
    /// </summary>
    public static VideoSinkResult Burn(string sourcePath, string destinationPath, BurnInPlan plan,
        int width, int height, int framesPerSecond, int bitsPerSecond, VideoEditPlan? edit = null)
    {
        using var source = Mp4SourceReaderDecoder.Open(sourcePath, width, height, decodeAudio: true);
        using var sink = new Mp4SinkWriterRecorder();
        return VideoBurnIn.Burn(source, sink, destinationPath, plan, width, height, framesPerSecond, bitsPerSecond, edit);
    }
}
