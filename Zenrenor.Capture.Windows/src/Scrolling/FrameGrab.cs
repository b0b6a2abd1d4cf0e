using SkiaSharp;

namespace Zenrenor.Capture.Windows.Scrolling;

/// <summary>
/// Captures the region a scroll session measures, or returns null when no frame could be taken.
/// The caller owns and disposes the bitmap.
/// </summary>
public delegate SKBitmap? FrameGrab();
