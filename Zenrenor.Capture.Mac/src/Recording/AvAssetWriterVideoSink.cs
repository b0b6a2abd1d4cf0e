using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SkiaSharp;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Mac.Recording;

/// <summary>
/// Writes an MPEG-4 file through AVAssetWriter: H.264 video fed as BGRA pixel buffers through a
/// pixel-buffer adaptor, and, when enabled before start, an AAC track fed from 16-bit PCM.
/// Frames and chunks are placed on the timeline by the timestamps they arrive with.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed unsafe class AvAssetWriterVideoSink : IVideoSink, IAudioSink
{
    /// <summary>
    /// 128 kbit/s for the AAC track.
    /// </summary>
    private const int AudioBitsPerSecond = 128_000;
    private const uint AacFormat = 0x61616320; // kAudioFormatMPEG4AAC, 'aac '
    /// <summary>
    /// How long a single frame or chunk waits for its input before it is dropped.
    /// </summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan FinishTimeout = TimeSpan.FromSeconds(30);

    // AVAssetWriterStatus.
    private const nint StatusCompleted = 2;

    /// <summary>
    /// Serialises Start, the write methods and Finish, so none of them sees a half-built or
    /// half-released writer.
    /// </summary>
    private readonly object _gate = new();
    private AudioFormat? _audioFormat;
    private VideoSinkFormat? _format;
    private nint _writer;
    private nint _videoInput;
    private nint _adaptor;
    private nint _audioInput;
    private nint _audioDescription;
    /// <summary>
    /// MinValue lets the first timestamp through, even zero.
    /// </summary>
    private TimeSpan _lastVideo = TimeSpan.MinValue;
    private TimeSpan _lastAudio = TimeSpan.MinValue;
    private int _framesWritten;
    private bool _everStarted;
    private VideoSinkResult? _finishResult;
    private bool _disposed;

    public AudioFormat AudioFormat => _audioFormat ?? AudioFormat.Default;

    public VideoSinkFormat? ActualFormat => _format;

    public void EnableAudio(AudioFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        // The audio input has to be added before startWriting, so audio cannot be enabled later.
        if (_everStarted) throw new InvalidOperationException("EnableAudio must be called before Start.");
        // The PCM description built in StartWriter is always 16-bit.
        if (format.BitsPerSample != 16) throw new ArgumentException("Only 16-bit PCM can be written.", nameof(format));
        _audioFormat = format;
    }

    public void Start(VideoSinkFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        if (_everStarted) throw new InvalidOperationException("Already started.");
        if (format.Width <= 0 || format.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(format), "Width and height must be positive.");
        if (!AVFoundation.Available) throw new PlatformNotSupportedException("AVFoundation is not available.");
        // Set before anything can fail, so a failed Start cannot be retried on the same sink.
        _everStarted = true;

        // H.264 needs even dimensions.
        var even = format with { Width = format.Width + format.Width % 2, Height = format.Height + format.Height % 2 };
        // ActualFormat reports the rounded size. For example, a requested 1365×767 becomes
        // 1366×768, and Normalise letterboxes every frame into it.
        _format = even;
        var directory = Path.GetDirectoryName(Path.GetFullPath(format.OutputPath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // AVAssetWriter will not write over an existing file.
        File.Delete(format.OutputPath);

        lock (_gate)
        {
            try
            {
                ObjC.InPool(() => StartWriter(even));
            }
            catch
            {
                // Releases whatever StartWriter had created. Fields left at zero make later writes
                // drop and Finish report that recording never started.
                ReleaseAll();
                throw;
            }
        }
    }

    private void StartWriter(VideoSinkFormat format)
    {
        nint error = 0;
        // alloc/init returns +1. On failure the error pointer is filled in for the message.
        _writer = ObjC.Send(ObjC.Send(ObjC.Class("AVAssetWriter"), ObjC.Sel("alloc")), ObjC.Sel("initWithURL:fileType:error:"),
            Foundation.FileUrl(format.OutputPath), AVFoundation.Constant("AVFileTypeMPEG4"), (nint)(&error));
        if (_writer == 0) throw new IOException(Foundation.Describe(error) ?? "The movie file could not be created.");

        var videoSettings = Foundation.Dictionary(
            (AVFoundation.Constant("AVVideoCodecKey"), AVFoundation.Constant("AVVideoCodecTypeH264")),
            (AVFoundation.Constant("AVVideoWidthKey"), Foundation.Number((long)format.Width)),
            (AVFoundation.Constant("AVVideoHeightKey"), Foundation.Number((long)format.Height)),
            (AVFoundation.Constant("AVVideoCompressionPropertiesKey"), Foundation.Dictionary(
                (AVFoundation.Constant("AVVideoAverageBitRateKey"), Foundation.Number((long)format.BitsPerSecond)))));
        // The factory result is autoreleased, so it is retained to outlive the pool around
        // StartWriter.
        _videoInput = Foundation.Retain(ObjC.Send(ObjC.Class("AVAssetWriterInput"),
            ObjC.Sel("assetWriterInputWithMediaType:outputSettings:"), AVFoundation.MediaTypeVideo, videoSettings));
        ObjC.SendSetBool(_videoInput, ObjC.Sel("setExpectsMediaDataInRealTime:"), format.RealTime);
        // The adaptor's pool hands out BGRA buffers at the output size, which matches what
        // Normalise produces.
        _adaptor = Foundation.Retain(ObjC.Send(ObjC.Class("AVAssetWriterInputPixelBufferAdaptor"),
            ObjC.Sel("assetWriterInputPixelBufferAdaptorWithAssetWriterInput:sourcePixelBufferAttributes:"), _videoInput,
            Foundation.Dictionary(
                (CoreVideo.PixelFormatTypeKey, Foundation.Number((long)CoreVideo.PixelFormat32Bgra)),
                (CoreFoundation.Exported(CoreVideo.Library, "kCVPixelBufferWidthKey"), Foundation.Number((long)format.Width)),
                (CoreFoundation.Exported(CoreVideo.Library, "kCVPixelBufferHeightKey"), Foundation.Number((long)format.Height)))));
        // Inputs can only be added before startWriting.
        AddInput(_videoInput, "video");

        if (_audioFormat is { } audio)
        {
            var audioSettings = Foundation.Dictionary(
                (AVFoundation.Constant("AVFormatIDKey"), Foundation.Number((long)AacFormat)),
                (AVFoundation.Constant("AVSampleRateKey"), Foundation.Number((double)audio.SampleRate)),
                (AVFoundation.Constant("AVNumberOfChannelsKey"), Foundation.Number((long)audio.Channels)),
                (AVFoundation.Constant("AVEncoderBitRateKey"), Foundation.Number((long)AudioBitsPerSecond)));
            _audioInput = Foundation.Retain(ObjC.Send(ObjC.Class("AVAssetWriterInput"),
                ObjC.Sel("assetWriterInputWithMediaType:outputSettings:"), AVFoundation.MediaTypeAudio, audioSettings));
            ObjC.SendSetBool(_audioInput, ObjC.Sel("setExpectsMediaDataInRealTime:"), format.RealTime);
            AddInput(_audioInput, "audio");

            // This describes the incoming PCM chunks, while the settings above describe the AAC
            // output. It is created once, used for every chunk and released in ReleaseAll.
            var pcm = AudioStreamBasicDescription.Pcm16(audio.SampleRate, audio.Channels);
            if (CoreMedia.CMAudioFormatDescriptionCreate(IntPtr.Zero, in pcm, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, out _audioDescription) != 0)
                throw new InvalidOperationException("The audio format could not be described.");
        }

        if (!ObjC.SendBool(_writer, ObjC.Sel("startWriting")))
            throw new IOException("The movie could not be started: " + WriterError());
        // The session starts at zero, so incoming timestamps are taken as offsets from the start
        // of the recording.
        ObjC.SendSetTime(_writer, ObjC.Sel("startSessionAtSourceTime:"), CMTime.Zero);
    }

    private void AddInput(nint input, string what)
    {
        if (input == 0 || !ObjC.SendBool1(_writer, ObjC.Sel("canAddInput:"), input))
            throw new InvalidOperationException($"The movie cannot take a {what} track in this format.");
        ObjC.Send(_writer, ObjC.Sel("addInput:"), input);
    }

    public void WriteFrame(SKBitmap frame, TimeSpan timestamp)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (!_everStarted) throw new InvalidOperationException("Start must be called before WriteFrame.");

        lock (_gate)
        {
            // After a failed start or after Finish, frames are dropped.
            if (_writer == 0 || _format is not { } format || _finishResult is not null) return;
            // Presentation times must rise strictly.
            if (timestamp <= _lastVideo || !WaitUntilReady(_videoInput)) return;

            // Done outside the pool. The managed bitmap is disposed when the lock is left.
            using var normalised = Normalise(frame, format.Width, format.Height);
            ObjC.InPool(() =>
            {
                var pool = ObjC.Send(_adaptor, ObjC.Sel("pixelBufferPool"));
                // The pixel buffer is +1 and is released in the finally whether or not the append
                // works.
                if (pool == 0 || CoreVideo.CVPixelBufferPoolCreatePixelBuffer(IntPtr.Zero, pool, out var buffer) != 0)
                    throw new IOException("The movie writer ran out of frame buffers: " + WriterError());
                try
                {
                    Fill(buffer, normalised);
                    if (!ObjC.SendBoolPointerTime(_adaptor, ObjC.Sel("appendPixelBuffer:withPresentationTime:"), buffer, CMTime.FromTimeSpan(timestamp)))
                        throw new IOException("A frame could not be written: " + WriterError());
                }
                finally
                {
                    CoreVideo.CVPixelBufferRelease(buffer);
                }
            });
            // Only advanced after a successful append, so a frame that failed to append never
            // holds back later ones.
            _lastVideo = timestamp;
            _framesWritten++;
        }
    }

    public void WriteAudioChunk(byte[] pcm, TimeSpan timestamp)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        lock (_gate)
        {
            // Audio that was never enabled, and empty chunks, are ignored.
            if (_audioInput == 0 || _audioFormat is not { } audio || pcm.Length < audio.BlockAlign || _finishResult is not null) return;
            if (timestamp <= _lastAudio || !WaitUntilReady(_audioInput)) return;

            // A partial trailing frame is dropped. With BlockAlign 4 (stereo, 16-bit), 1026 bytes
            // give 256 frames, and 1024 bytes are written.
            var frames = pcm.Length / audio.BlockAlign;
            var length = (nuint)(frames * audio.BlockAlign);
            // A null memory block lets CoreMedia allocate the bytes itself. The managed array is
            // then copied in, so it is not referenced afterwards.
            if (CoreMedia.CMBlockBufferCreateWithMemoryBlock(IntPtr.Zero, IntPtr.Zero, length, IntPtr.Zero, IntPtr.Zero, 0, length, 0, out var block) != 0)
                return;
            try
            {
                fixed (byte* source = pcm)
                    if (CoreMedia.CMBlockBufferReplaceDataBytes(source, block, 0, length) != 0) return;
                // Expressed in sample units: 1.5 s at 48000 Hz becomes value 72000 with timescale
                // 48000.
                var at = CMTime.Make((long)Math.Round(timestamp.TotalSeconds * audio.SampleRate), audio.SampleRate);
                // The sample buffer keeps its own reference to the block, so releasing the block
                // afterwards is fine.
                if (CoreMedia.CMAudioSampleBufferCreateReadyWithPacketDescriptions(IntPtr.Zero, block, _audioDescription, frames, at, IntPtr.Zero, out var sample) != 0)
                    return;
                try
                {
                    if (!ObjC.SendBool1(_audioInput, ObjC.Sel("appendSampleBuffer:"), sample))
                        throw new IOException("Sound could not be written: " + WriterError());
                }
                finally
                {
                    CoreFoundation.CFRelease(sample);
                }
                _lastAudio = timestamp;
            }
            finally
            {
                CoreFoundation.CFRelease(block);
            }
        }
    }

    public VideoSinkResult Finish()
    {
        lock (_gate)
        {
            // Repeated calls return the cached result.
            if (_finishResult is { } done) return done;
            if (!_everStarted || _writer == 0)
                return _finishResult = VideoSinkResult.Fail("The recording was never started.");

            try
            {
                var result = ObjC.InPool(() =>
                {
                    // Inputs are marked finished before the writer is asked to finish.
                    ObjC.Send(_videoInput, ObjC.Sel("markAsFinished"));
                    if (_audioInput != 0) ObjC.Send(_audioInput, ObjC.Sel("markAsFinished"));
                    // Waits at most FinishTimeout for the completion handler.
                    var finished = ObjCCompletion.CallForSignal(
                        block => ObjC.Send(_writer, ObjC.Sel("finishWritingWithCompletionHandler:"), block), FinishTimeout);
                    if (finished.TimedOut) return VideoSinkResult.Fail("Finishing the recording took too long.");
                    return ObjC.Send(_writer, ObjC.Sel("status")) == StatusCompleted
                        ? VideoSinkResult.Ok(_framesWritten)
                        : VideoSinkResult.Fail("Finishing the recording failed: " + WriterError());
                });
                return _finishResult = result;
            }
            finally
            {
                // Native objects are released whether finishing succeeded or failed. With the
                // writer at zero, later writes are dropped.
                ReleaseAll();
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposing a started sink finishes the file, so the movie is closed out and not left
        // unfinished.
        if (_everStarted) Finish();
    }

    private string WriterError()
        => Foundation.Describe(_writer == 0 ? 0 : ObjC.Send(_writer, ObjC.Sel("error"))) ?? "macOS gave no reason.";

    /// <summary>An input not yet ready for more is given a short while; a real-time input that stays busy drops the sample.</summary>
    private static bool WaitUntilReady(nint input)
    {
        // TickCount64 is monotonic, so clock changes do not affect the deadline.
        var deadline = Environment.TickCount64 + (long)ReadyTimeout.TotalMilliseconds;
        while (!ObjC.SendBool(input, ObjC.Sel("isReadyForMoreMediaData")))
        {
            if (Environment.TickCount64 > deadline) return false;
            // Polls every 5 ms until the input is ready or ReadyTimeout passes.
            Thread.Sleep(5);
        }
        return true;
    }

    private static void Fill(IntPtr buffer, SKBitmap frame)
    {
        // Flags 0 lock the buffer for writing.
        if (CoreVideo.CVPixelBufferLockBaseAddress(buffer, 0) != 0) throw new IOException("A frame buffer could not be locked.");
        try
        {
            var target = CoreVideo.CVPixelBufferGetBaseAddress(buffer);
            var stride = (int)CoreVideo.CVPixelBufferGetBytesPerRow(buffer);
            var rows = Math.Min(frame.Height, (int)CoreVideo.CVPixelBufferGetHeight(buffer));
            // Rows and bytes per row are both capped, so the copy stays inside the pixel buffer
            // whatever the frame size.
            var rowBytes = Math.Min(frame.Width * 4, stride);
            var source = frame.GetPixels();
            for (int row = 0; row < rows; row++)
                Buffer.MemoryCopy((void*)(source + row * frame.RowBytes), (void*)(target + row * stride), stride, rowBytes);
        }
        finally
        {
            CoreVideo.CVPixelBufferUnlockBaseAddress(buffer, 0);
        }
    }

    /// <summary>The frame as BGRA at exactly the output size, letterboxed on black when its size differs.</summary>
    private static SKBitmap Normalise(SKBitmap source, int width, int height)
    {
        var output = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // When the size already matches, this is a straight copy that also converts to BGRA
        // premultiplied. Letterboxing is used only when the sizes differ or the copy fails.
        if (source.Width == width && source.Height == height && source.ScalePixels(output, SKFilterQuality.None))
            return output;

        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Black);
        // For example, 1280×720 into 1920×1080 scales by 1.5 and fills the frame. 1000×1000 scales
        // to 1080×1080 and is drawn at x = 420.
        var scale = Math.Min((float)width / source.Width, (float)height / source.Height);
        var drawn = SKRect.Create((width - source.Width * scale) / 2, (height - source.Height * scale) / 2, source.Width * scale, source.Height * scale);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(source, drawn, paint);
        return output;
    }

    private void ReleaseAll()
    {
        // The format description is a CoreFoundation object, so it takes CFRelease rather than an
        // Objective-C release.
        if (_audioDescription != IntPtr.Zero) CoreFoundation.CFRelease(_audioDescription);
        _audioDescription = IntPtr.Zero;
        Foundation.Release(_adaptor);
        Foundation.Release(_audioInput);
        Foundation.Release(_videoInput);
        Foundation.Release(_writer);
        // Zeroed so later writes are dropped and a second release does nothing.
        _adaptor = _audioInput = _videoInput = _writer = 0;
    }
}
