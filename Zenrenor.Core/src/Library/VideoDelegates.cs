using SkiaSharp;

namespace Zenrenor.Core.Library;

/// <summary>Decodes the first frame of a video file for its thumbnail; null when it cannot.</summary>
public delegate SKBitmap? VideoFrameDecoder(string path);

/// <summary>Reads a video file's frame size without decoding it; false when it cannot.</summary>
public delegate bool VideoDimensionProbe(string path, out int width, out int height);
