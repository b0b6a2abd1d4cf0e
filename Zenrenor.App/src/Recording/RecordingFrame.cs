using SkiaSharp;

namespace Zenrenor.App.Recording;

/// <summary>
/// A captured frame of a recording: its timeline timestamp and its image.
/// </summary>
public sealed record RecordingFrame(TimeSpan At, SKBitmap Image);
