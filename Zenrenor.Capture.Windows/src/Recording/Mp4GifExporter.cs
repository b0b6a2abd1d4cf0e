using Zenrenor.Capture.Recording;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Windows.Recording;

public static class Mp4GifExporter
{
    /// <summary>
    /// Passes neither a trim nor options, so the whole recording is converted at the given frame
    /// rate.
    /// </summary>
    public static GifEncodeResult Export(string sourcePath, string destinationPath, int width, int height, int targetFramesPerSecond = 12)
        => Export(sourcePath, destinationPath, width, height, targetFramesPerSecond, (TrimPlan?)null, null);

    /// <summary>Converts a recording to GIF with the full pipeline: timeline trim, palette strategy,
    /// quality/size options and output scaling. Omitted arguments keep the time-only behaviour.</summary>
    public static GifEncodeResult Export(string sourcePath, string destinationPath, int width, int height,
        int targetFramesPerSecond, TrimPlan? trim, GifEncodeOptions? options = null, int outputWidth = 0, int outputHeight = 0)
    {
        // The decoder is disposed once the export returns, whether it succeeds or throws, so the
        // source file is not kept open.
        using var source = Mp4SourceReaderDecoder.Open(sourcePath, width, height);
        // An output width and height of 0 pass straight through to VideoGifExporter, which decides
        // what that size means.
        return VideoGifExporter.Export(source, destinationPath, width, height, targetFramesPerSecond, trim, options,
            outputWidth, outputHeight);
    }

    /// <summary>Converts a recording to GIF through the full correction pipeline: segment removal,
    /// speed ramps, presentation timestamps and output scaling.</summary>
    public static GifEncodeResult Export(string sourcePath, string destinationPath, int width, int height,
        int targetFramesPerSecond, VideoEditPlan editPlan, GifEncodeOptions? options = null, int outputWidth = 0, int outputHeight = 0)
    {
        // This overload accepts a VideoEditPlan in place of a TrimPlan, and the choice between the
        // two happens at compile time.
        using var source = Mp4SourceReaderDecoder.Open(sourcePath, width, height);
        return VideoGifExporter.Export(source, destinationPath, width, height, targetFramesPerSecond, editPlan, options,
            outputWidth, outputHeight);
    }
}
