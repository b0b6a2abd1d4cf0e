using SkiaSharp;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Tests;

/// <summary>A backend that answers every grab with what <see cref="Grab"/> gives.</summary>
internal sealed class FakeBackend : ICaptureBackend
{
    /// <summary>
    /// By default every grab is a solid blue 8x8 frame. Tests swap Grab for failures or colour
    /// sequences.
    /// </summary>
    public Func<CaptureResult> Grab { get; set; } = () => Frame(SKColors.Blue);

    public static CaptureResult Frame(SKColor colour)
    {
        var bitmap = new SKBitmap(8, 8);
        bitmap.Erase(colour);
        return CaptureResult.Ok(bitmap, new CaptureMetadata
        {
            CreatedUtc = DateTimeOffset.UtcNow, Mode = CaptureMode.Region, Width = 8, Height = 8,
        });
    }

    public string Name => "fake";
    public bool IsAvailable => true;
    public int Priority => 0;
    /// <summary>
    /// All three capture kinds ignore their arguments and answer alike.
    /// </summary>
    public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options) => Grab();
    public CaptureResult CaptureWindow(IntPtr windowHandle, CaptureOptions options) => Grab();
    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options) => Grab();
}

/// <summary>Keeps each written frame's centre colour and time; writes a small file on Finish.</summary>
internal sealed class FakeSink : IVideoSink
{
    private readonly object _gate = new();
    private readonly List<(SKColor Centre, TimeSpan At)> _frames = new();
    public VideoSinkFormat? Format { get; private set; }
    public bool FailWrites { get; set; }

    public IReadOnlyList<(SKColor Centre, TimeSpan At)> Frames { get { lock (_gate) return _frames.ToList(); } }

    public void Start(VideoSinkFormat format) => Format = format;

    public void WriteFrame(SKBitmap frame, TimeSpan timestamp)
    {
        if (FailWrites) throw new IOException("The disk is full.");
        // Only the centre pixel is kept, not the bitmap. The lock guards Frames, which tests read
        // while the loop writes.
        lock (_gate) _frames.Add((frame.GetPixel(frame.Width / 2, frame.Height / 2), timestamp));
    }

    public VideoSinkResult Finish()
    {
        // Writes the frame count so the output file exists, which the trim and edit tests check
        // for.
        File.WriteAllText(Format!.OutputPath, Frames.Count.ToString());
        return VideoSinkResult.Ok(Frames.Count);
    }

    public void Dispose() { }
}

/// <summary>Hands out solid frames of the given colours at the given times; <see cref="SKColor.Empty"/> is a read
/// that succeeds without a picture, as a decoder's can.</summary>
internal sealed class FakeSource(params (SKColor Colour, double Seconds)[] frames) : IVideoFrameSource
{
    private int _next;

    public static FakeSource Ticks(int count, double interval, SKColor colour) =>
        new(Enumerable.Range(0, count).Select(i => (colour, i * interval)).ToArray());

    public SKSizeI FrameSize => new(8, 8);

    public bool TryReadNextFrame(out SKBitmap frame, out TimeSpan timestamp)
    {
        // The out values are set before the early return, so a read past the end gives null and a
        // zero time.
        frame = null!;
        timestamp = default;
        if (_next >= frames.Length) return false;
        var (colour, seconds) = frames[_next++];
        timestamp = TimeSpan.FromSeconds(seconds);
        // The timestamp is already set, so this read succeeds with a time but no picture.
        if (colour == SKColor.Empty) return true;
        frame = new SKBitmap(8, 8);
        frame.Erase(colour);
        return true;
    }

    public void Dispose() { }
}

internal sealed class FakeTopology : IDisplayTopology
{
    public IReadOnlyList<MonitorInfo> Monitors => [];
    public PhysicalRect VirtualDesktop => default;
    public MonitorInfo? MonitorAt(int x, int y) => null;
    /// <summary>
    /// Any use of Primary fails loudly instead of yielding a made-up display.
    /// </summary>
    public MonitorInfo Primary => throw new InvalidOperationException("No primary display here.");
    public event EventHandler? Changed { add { } remove { } }
    public void Refresh() { }
}

internal sealed class FakeLifetime(bool exists, bool minimised) : IWindowLifetime
{
    /// <summary>
    /// These give fixed answers for any handle.
    /// </summary>
    public bool Exists(IntPtr windowHandle) => exists;
    public bool IsMinimised(IntPtr windowHandle) => minimised;
}
