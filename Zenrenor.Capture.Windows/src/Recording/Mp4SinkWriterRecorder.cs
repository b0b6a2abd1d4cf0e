/*
 * Records video frames and optional PCM audio into an MP4 file through a Media Foundation sink
 * writer, encoding H.264 video and AAC audio. Start fixes the format, starts a dedicated writer
 * thread and has it build the writer and its streams. WriteFrame and WriteAudioChunk then queue
 * per-sample work onto that thread and block until it finishes, so any failure surfaces in the
 * caller. Finish finalises the file on the writer thread, closes the queue and joins the thread,
 * whose exit shuts the platform and apartment down. EnableAudio only has an effect before Start,
 * and _writerGate guards the writer reference and the cached finish result across threads.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Zenrenor.Capture.Windows.Recording.Interop;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Windows.Recording;

public sealed class Mp4SinkWriterRecorder : IVideoSink, IAudioSink
{
    /// <summary>
    /// 128,000 bits per second, which becomes 16,000 bytes per second once divided by 8 in
    /// BuildAudioOutputType.
    /// </summary>
    private const int AudioBitsPerSecond = 128_000;

    // All media work - the COM/MF apartment, the sink writer, sample and
    // buffer allocation, and their disposal - runs on one dedicated
    // thread, so every operation and every release happens in the same
    // apartment. Each work item runs under its own try/catch, and its
    // failure is handed back to the caller rather than ending the thread.
    private readonly BlockingCollection<Action> _writerWork = new();
    /// <summary>
    /// Guards _writer and _finishResult, which caller threads check while the writer thread writes
    /// to and releases the writer.
    /// </summary>
    private readonly object _writerGate = new();
    private ComApartment? _apartment;
    /// <summary>
    /// Lets ShutDownPlatform pair MFShutdown with a successful MFStartup, and do it only once.
    /// </summary>
    private bool _mfStarted;
    private IMFSinkWriter? _writer;
    private Thread? _writerThread;
    /// <summary>
    /// Stream index returned by AddStream; WriteSample needs it to route each sample to the video
    /// or the audio stream.
    /// </summary>
    private int _streamIndex;
    private VideoSinkFormat? _format;
    /// <summary>
    /// Counted on the writer thread; a successful finish reports it as the frame total.
    /// </summary>
    private int _framesWritten;
    private bool _disposed;
    /// <summary>
    /// Set in Start before any media work, so a second Start throws even when the first one failed,
    /// and EnableAudio is refused from then on.
    /// </summary>
    private bool _everStarted;
    /// <summary>
    /// Cached so a repeated Finish or Dispose returns the first outcome instead of finalising
    /// again.
    /// </summary>
    private VideoSinkResult? _finishResult;
    private AudioFormat? _audioFormat;
    private int _audioStreamIndex;
    /// <summary>
    /// Becomes true only after both audio media types were accepted; until then WriteAudioChunk
    /// drops every chunk.
    /// </summary>
    private bool _audioEnabled;

    public void EnableAudio(AudioFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        // The audio stream is added inside StartCore, so a format set later would never reach the
        // writer.
        if (_everStarted)
            throw new InvalidOperationException("EnableAudio must be called before Start.");
        _audioFormat = format;
    }

    public VideoSinkFormat? ActualFormat => _format;

    public void Start(VideoSinkFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        if (_everStarted)
            throw new InvalidOperationException("Already started.");
        if (format.Width <= 0 || format.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(format), "Width and height must be positive.");

        _everStarted = true;

        // H.264 needs even dimensions.
        int width = format.Width + format.Width % 2;
        int height = format.Height + format.Height % 2;
        _format = format with { Width = width, Height = height };

        // The thread must exist before RunOnWriterThread, otherwise StartCore would run directly
        // on the caller's thread.
        EnsureWriterThread();
        RunOnWriterThread(() => StartCore(_format));
    }

    private void StartCore(VideoSinkFormat format)
    {
        try
        {
            // MF_VERSION, full startup.
            MF.Check(MF.MFStartup(), nameof(MF.MFStartup));
            // Recorded straight away so that the catch's CleanUp knows MFShutdown is owed, even if
            // a later step fails.
            _mfStarted = true;

            // GetFullPath makes a relative path absolute, so the directory part is found for bare
            // file names too.
            string? directory = Path.GetDirectoryName(Path.GetFullPath(format.OutputPath));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            MF.Check(MF.MFCreateSinkWriterFromURL(format.OutputPath, IntPtr.Zero, null, out IMFSinkWriter writer),
                nameof(MF.MFCreateSinkWriterFromURL));
            _writer = writer;

            IMFMediaType outputType = BuildOutputType(format);
            MF.Check(_writer.AddStream(outputType, out _streamIndex), nameof(IMFSinkWriter.AddStream));
            // Under COM rules the writer holds its own reference to the type it accepted, so this
            // one is released at once.
            Marshal.ReleaseComObject(outputType);

            // Frames are fed as plain, uncompressed 32-bit RGB.
            IMFMediaType inputType = BuildInputType(format);
            MF.Check(_writer.SetInputMediaType(_streamIndex, inputType, null), nameof(IMFSinkWriter.SetInputMediaType));
            Marshal.ReleaseComObject(inputType);

            // Optional audio stream.
            if (_audioFormat is not null)
            {
                IMFMediaType audioOutputType = BuildAudioOutputType(_audioFormat);
                MF.Check(_writer.AddStream(audioOutputType, out _audioStreamIndex), nameof(IMFSinkWriter.AddStream) + "(audio)");
                Marshal.ReleaseComObject(audioOutputType);

                IMFMediaType audioInputType = BuildAudioInputType(_audioFormat);
                MF.Check(_writer.SetInputMediaType(_audioStreamIndex, audioInputType, null), nameof(IMFSinkWriter.SetInputMediaType) + "(audio)");
                Marshal.ReleaseComObject(audioInputType);
                _audioEnabled = true;
            }

            MF.Check(_writer.BeginWriting(), nameof(IMFSinkWriter.BeginWriting));
        }
        catch
        {
            // On any failure the half-built writer is released and the platform and apartment are
            // shut down. The exception then travels back to Start's caller through
            // RunOnWriterThread.
            CleanUp();
            throw;
        }
    }

    public void WriteFrame(SKBitmap frame, TimeSpan timestamp)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (!_everStarted) throw new InvalidOperationException("Start must be called before WriteFrame.");

        VideoSinkFormat? format;
        lock (_writerGate)
        {
            // After Finish or a failed Start the writer is gone, and frames are dropped silently
            // instead of throwing.
            if (_writer is null || _format is null) return;
            format = _format;
        }

        // Four bytes per pixel with no row padding: at 1922x1080 the stride is 7688 and the buffer
        // holds 8,303,040 bytes.
        int stride = format.Width * 4;
        int bufferSize = stride * format.Height;

        // Every COM object below is used and released on the writer
        // thread, under the same try/catch as everything else there.
        using SKBitmap normalised = Normalise(frame, format.Width, format.Height);
        // The bitmap is disposed only after this call returns, and the call blocks until
        // WriteFrameCore has finished with it.
        RunOnWriterThread(() => WriteFrameCore(normalised, bufferSize, timestamp, format));
    }

    private void WriteFrameCore(SKBitmap normalised, int bufferSize, TimeSpan timestamp, VideoSinkFormat format)
    {
        // Each frame gets a fresh buffer and sample, and both are released in finally blocks even
        // when a step throws.
        MF.Check(MF.MFCreateMemoryBuffer(bufferSize, out IMFMediaBuffer buffer), nameof(MF.MFCreateMemoryBuffer));
        try
        {
            MF.Check(buffer.Lock(out IntPtr dataPtr, out _, out _), "MFMediaBuffer.Lock");
            try
            {
                byte[] pixelBytes = normalised.Bytes;
                Marshal.Copy(pixelBytes, 0, dataPtr, pixelBytes.Length);
            }
            finally
            {
                // Runs even when the copy fails, so the buffer is never released while still
                // locked.
                MF.Check(buffer.Unlock(), "MFMediaBuffer.Unlock");
            }

            // Marks how many bytes of the buffer are valid; the writer reads only that much.
            MF.Check(buffer.SetCurrentLength(bufferSize), nameof(IMFMediaBuffer.SetCurrentLength));

            MF.Check(MF.MFCreateSample(out IMFSample sample), nameof(MF.MFCreateSample));
            try
            {
                MF.Check(sample.AddBuffer(buffer), nameof(IMFSample.AddBuffer));
                // TimeSpan ticks are 100-nanosecond units, the unit Media Foundation uses for
                // sample times, so no conversion is needed. At 30 fps the duration is 1/30 s,
                // which is 333,333 ticks.
                MF.Check(sample.SetSampleTime(timestamp.Ticks), nameof(IMFSample.SetSampleTime));
                MF.Check(sample.SetSampleDuration(TimeSpan.FromSeconds(1.0 / format.FramesPerSecond).Ticks),
                    nameof(IMFSample.SetSampleDuration));

                // Rechecked under the gate because Finish may have released the writer since
                // WriteFrame checked it.
                lock (_writerGate)
                {
                    if (_writer is not null)
                        MF.Check(_writer.WriteSample(_streamIndex, sample), nameof(IMFSinkWriter.WriteSample));
                }
            }
            finally
            {
                Marshal.ReleaseComObject(sample);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(buffer);
        }

        _framesWritten++;
    }

    /// <summary>
    /// Before EnableAudio this reports the default format, although no audio stream exists then.
    /// </summary>
    public AudioFormat AudioFormat => _audioFormat ?? AudioFormat.Default;

    public void WriteAudioChunk(byte[] pcm, TimeSpan timestamp)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        // Chunks are dropped when audio was never enabled or its stream failed to set up, and
        // empty chunks are skipped before any work is queued.
        if (!_audioEnabled || _audioFormat is null || pcm.Length == 0) return;
        lock (_writerGate)
        {
            if (_writer is null) return;
        }
        RunOnWriterThread(() => WriteAudioChunkCore(pcm, timestamp, _audioFormat));
    }

    private void WriteAudioChunkCore(byte[] pcm, TimeSpan timestamp, AudioFormat audioFormat)
    {
        MF.Check(MF.MFCreateMemoryBuffer(pcm.Length, out IMFMediaBuffer buffer), "MFCreateMemoryBuffer(audio)");
        try
        {
            MF.Check(buffer.Lock(out IntPtr dataPtr, out _, out _), "audio buffer Lock");
            try
            {
                Marshal.Copy(pcm, 0, dataPtr, pcm.Length);
            }
            finally
            {
                MF.Check(buffer.Unlock(), "audio buffer Unlock");
            }

            MF.Check(buffer.SetCurrentLength(pcm.Length), "audio SetCurrentLength");

            MF.Check(MF.MFCreateSample(out IMFSample sample), "MFCreateSample(audio)");
            try
            {
                MF.Check(sample.AddBuffer(buffer), "audio AddBuffer");
                MF.Check(sample.SetSampleTime(timestamp.Ticks), "audio SetSampleTime");
                // Duration of this chunk in 100-ns units.
                long durationTicks = (long)((double)pcm.Length / audioFormat.BytesPerSecond * 10_000_000);
                MF.Check(sample.SetSampleDuration(durationTicks), "audio SetSampleDuration");
                lock (_writerGate)
                {
                    if (_writer is not null)
                        MF.Check(_writer.WriteSample(_audioStreamIndex, sample), "audio WriteSample");
                }
            }
            finally
            {
                Marshal.ReleaseComObject(sample);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(buffer);
        }
    }

    public VideoSinkResult Finish()
    {
        // Finalise and release on the writer thread, then let that thread
        // drain its queue and exit; the apartment is closed there once
        // nothing of it remains.
        VideoSinkResult result = RunOnWriterThread(FinishCore);

        // Runs once the result is in hand; CompleteAdding plus Join means the thread has shut
        // Media Foundation down and left its apartment before Finish returns.
        StopWriterThread();
        return result;
    }

    // Finalise and release - on the writer thread.
    private VideoSinkResult FinishCore()
    {
        lock (_writerGate)
        {
            // Repeated calls, such as Finish followed by Dispose, return the first result.
            if (_finishResult is { } result)
                return result;

            // A Start that failed has already released the writer, so it is also reported as never
            // started.
            if (!_everStarted || _writer is null)
            {
                _finishResult = VideoSinkResult.Fail("The recording was never started.");
                return _finishResult;
            }

            try
            {
                MF.Check(_writer.FinalizeWriter(), "Finalize");
                _finishResult = VideoSinkResult.Ok(_framesWritten);
            }
            catch (COMException ex)
            {
                // Only COM failures become a failed result; other exceptions propagate, though
                // ReleaseWriter still runs in the finally block.
                _finishResult = VideoSinkResult.Fail($"Finalising the recording failed: {ex.Message}");
            }
            finally
            {
                ReleaseWriter();
            }

            return _finishResult;
        }
    }

    public void Dispose()
    {
        // Dispose calls Finish at most once and discards its result.
        if (_disposed) return;
        _disposed = true;
        Finish();
    }

    // --- cleanup helpers ---------------------------------------------

    // Runs on the writer thread.
    private void ReleaseWriter()
    {
        if (_writer is null) return;
        Marshal.ReleaseComObject(_writer);
        _writer = null;
    }

    private void ShutDownPlatform()
    {
        // Can run twice, after a failed Start and again at thread exit; the flag and the null
        // apartment make the second pass do nothing. MFShutdown comes before the apartment is
        // left.
        if (_mfStarted)
        {
            MF.MFShutdown();
            _mfStarted = false;
        }
        _apartment?.Dispose();
        _apartment = null;
    }

    private void CleanUp()
    {
        lock (_writerGate) ReleaseWriter();
        ShutDownPlatform();
    }

    // --- the media thread --------------------------------------------

    private void EnsureWriterThread()
    {
        if (_writerThread is not null) return;
        // A background thread lets the process exit even if Finish is never called.
        _writerThread = new Thread(WriterThreadMain)
        {
            IsBackground = true,
            Name = "ScreenSnip sink writer",
        };
        _writerThread.Start();
    }

    private void WriterThreadMain()
    {
        // Entered on this thread first, so every Media Foundation call queued here later runs
        // inside that apartment.
        _apartment = ComApartment.Enter();
        try
        {
            // Blocks while waiting for work and ends only after CompleteAdding and an empty queue,
            // so work already queued still runs before the exit.
            foreach (Action work in _writerWork.GetConsumingEnumerable())
                work();
        }
        finally
        {
            ShutDownPlatform();
        }
    }

    // Runs the body on the writer thread and waits for its result; any
    // exception it throws is rethrown on the caller's thread.
    private T RunOnWriterThread<T>(Func<T> body)
    {
        // Before the thread exists, or after StopWriterThread, the body runs directly on the
        // caller's thread; this is how a second Finish still returns the cached result.
        if (_writerThread is null || _writerWork.IsAddingCompleted)
            return body();

        // RunContinuationsAsynchronously keeps code awaiting the task from running on the writer
        // thread inside SetResult.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _writerWork.Add(() =>
            {
                try
                {
                    completion.SetResult(body());
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            });
        }
        catch (InvalidOperationException)
        {
            // Finish() closed the queue between the check above and here;
            // run the body right away on the caller's thread.
            return body();
        }

        // Blocks the caller and rethrows the body's own exception rather than an
        // AggregateException. A call made from the writer thread itself would wait on itself
        // forever, so queued work must not call this method.
        return completion.Task.GetAwaiter().GetResult();
    }

    private void RunOnWriterThread(Action body)
        => RunOnWriterThread<object?>(() => { body(); return null; });

    // Lets the writer thread drain its queue - the final Finalise - and
    // exit. Only ever called on the caller's thread, from Finish.
    private void StopWriterThread()
    {
        // The atomic exchange clears the field so that only one caller closes the queue and joins
        // the thread.
        Thread? writerThread = Interlocked.Exchange(ref _writerThread, null);
        if (writerThread is null) return;
        _writerWork.CompleteAdding();
        writerThread.Join();
    }

    private static IMFMediaType BuildOutputType(VideoSinkFormat format)
    {
        MF.Check(MF.MFCreateMediaType(out IMFMediaType type), nameof(MF.MFCreateMediaType) + "(output)");

        MF.Check(type.SetGUID(MF.MF_MT_MAJOR_TYPE, MF.MFMediaType_Video), "output MF_MT_MAJOR_TYPE");
        MF.Check(type.SetGUID(MF.MF_MT_SUBTYPE, MF.MFVideoFormat_H264), "output MF_MT_SUBTYPE");
        MF.Check(type.SetUINT32(MF.MF_MT_AVG_BITRATE, (uint)format.BitsPerSecond), "output MF_MT_AVG_BITRATE");
        MF.Check(type.SetUINT32(MF.MF_MT_INTERLACE_MODE, MF.MFVideoInterlace_Progressive), "output MF_MT_INTERLACE_MODE");
        // Pack puts the width in the upper 32 bits and the height in the lower 32, as the
        // frame-size attribute expects.
        MF.Check(type.SetUINT64(MF.MF_MT_FRAME_SIZE, Pack((uint)format.Width, (uint)format.Height)), "output MF_MT_FRAME_SIZE");
        // The frame rate is stored as a numerator over a denominator of 1, so only whole frame
        // rates can be expressed.
        MF.Check(type.SetUINT64(MF.MF_MT_FRAME_RATE, Pack((uint)format.FramesPerSecond, 1)), "output MF_MT_FRAME_RATE");
        MF.Check(type.SetUINT64(MF.MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1)), "output MF_MT_PIXEL_ASPECT_RATIO");

        return type;
    }

    private static IMFMediaType BuildInputType(VideoSinkFormat format)
    {
        MF.Check(MF.MFCreateMediaType(out IMFMediaType type), nameof(MF.MFCreateMediaType) + "(input)");

        MF.Check(type.SetGUID(MF.MF_MT_MAJOR_TYPE, MF.MFMediaType_Video), "input MF_MT_MAJOR_TYPE");
        MF.Check(type.SetGUID(MF.MF_MT_SUBTYPE, MF.MFVideoFormat_RGB32), "input MF_MT_SUBTYPE");
        // Set to 1 to mark every uncompressed frame as decodable on its own.
        MF.Check(type.SetUINT32(MF.MF_MT_ALL_SAMPLES_INDEPENDENT, 1), "input MF_MT_ALL_SAMPLES_INDEPENDENT");
        MF.Check(type.SetUINT32(MF.MF_MT_INTERLACE_MODE, MF.MFVideoInterlace_Progressive), "input MF_MT_INTERLACE_MODE");
        MF.Check(type.SetUINT64(MF.MF_MT_FRAME_SIZE, Pack((uint)format.Width, (uint)format.Height)), "input MF_MT_FRAME_SIZE");
        MF.Check(type.SetUINT64(MF.MF_MT_FRAME_RATE, Pack((uint)format.FramesPerSecond, 1)), "input MF_MT_FRAME_RATE");
        MF.Check(type.SetUINT64(MF.MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1)), "input MF_MT_PIXEL_ASPECT_RATIO");
        // A positive stride of width times 4 marks top-down rows with no padding, which is the
        // layout Normalise produces.
        MF.Check(type.SetUINT32(MF.MF_MT_DEFAULT_STRIDE, (uint)(format.Width * 4)), "input MF_MT_DEFAULT_STRIDE");

        return type;
    }

    private static IMFMediaType BuildAudioOutputType(AudioFormat format)
    {
        MF.Check(MF.MFCreateMediaType(out IMFMediaType type), "MFCreateMediaType(audio output)");

        MF.Check(type.SetGUID(MF.MF_MT_MAJOR_TYPE, MF.MFMediaType_Audio), "audio output MF_MT_MAJOR_TYPE");
        MF.Check(type.SetGUID(MF.MF_MT_SUBTYPE, MF.MFAudioFormat_AAC), "audio output MF_MT_SUBTYPE");
        MF.Check(type.SetUINT32(MF.MF_MT_AUDIO_NUM_CHANNELS, (uint)format.Channels), "audio output MF_MT_AUDIO_NUM_CHANNELS");
        MF.Check(type.SetUINT32(MF.MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)format.SampleRate), "audio output MF_MT_AUDIO_SAMPLES_PER_SECOND");
        // The sink needs an average byte rate to compress towards - this is
        // only a target, the encoder adapts. 128 kbps.
        MF.Check(type.SetUINT32(MF.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, AudioBitsPerSecond / 8), "audio output MF_MT_AUDIO_AVG_BYTES_PER_SECOND");
        MF.Check(type.SetUINT32(MF.MF_MT_AAC_PAYLOAD_TYPE, 0), "audio output MF_MT_AAC_PAYLOAD_TYPE"); // raw AAC frames

        return type;
    }

    private static IMFMediaType BuildAudioInputType(AudioFormat format)
    {
        MF.Check(MF.MFCreateMediaType(out IMFMediaType type), "MFCreateMediaType(audio input)");

        MF.Check(type.SetGUID(MF.MF_MT_MAJOR_TYPE, MF.MFMediaType_Audio), "audio input MF_MT_MAJOR_TYPE");
        MF.Check(type.SetGUID(MF.MF_MT_SUBTYPE, MF.MFAudioFormat_PCM), "audio input MF_MT_SUBTYPE");
        MF.Check(type.SetUINT32(MF.MF_MT_AUDIO_NUM_CHANNELS, (uint)format.Channels), "audio input MF_MT_AUDIO_NUM_CHANNELS");
        MF.Check(type.SetUINT32(MF.MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)format.SampleRate), "audio input MF_MT_AUDIO_SAMPLES_PER_SECOND");
        MF.Check(type.SetUINT32(MF.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, (uint)format.BytesPerSecond), "audio input MF_MT_AUDIO_AVG_BYTES_PER_SECOND");
        MF.Check(type.SetUINT32(MF.MF_MT_AUDIO_BLOCK_ALIGNMENT, (uint)format.BlockAlign), "audio input MF_MT_AUDIO_BLOCK_ALIGNMENT");
        MF.Check(type.SetUINT32(MF.MF_MT_AUDIO_BITS_PER_SAMPLE, (uint)format.BitsPerSample), "audio input MF_MT_AUDIO_BITS_PER_SAMPLE");

        return type;
    }

    /// <summary>
    /// Example: Pack(30, 1) gives 0x0000001E00000001, which is 30 frames per 1 second.
    /// </summary>
    private static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;

    // Returns a width x height BGRA bitmap containing the source, scaled to fit
    // and centred. Copies straight across when the size already matches.
    private static SKBitmap Normalise(SKBitmap source, int width, int height)
    {
        // BGRA order with 4 bytes per pixel matches the RGB32 input type, which stores each pixel
        // as blue, green, red, then one unused byte.
        var output = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));

        // When the sizes match, ScalePixels copies the pixels and converts them into the output's
        // colour type; if it returns false, the canvas path below draws the source instead.
        if (source.Width == width && source.Height == height && source.ScalePixels(output, SKFilterQuality.None))
            return output;

        using var canvas = new SKCanvas(output);
        // Black fills the letterbox or pillarbox bars around a source whose aspect ratio differs
        // from the output.
        canvas.Clear(SKColors.Black);

        // A zero-sized source leaves an all-black frame.
        if (source.Width > 0 && source.Height > 0)
        {
            // The smaller ratio makes both dimensions fit: 1280x720 into 1922x1080 gives
            // min(1.5016, 1.5) = 1.5, drawn as 1920x1080 at left 1, top 0.
            double scale = Math.Min((double)width / source.Width, (double)height / source.Height);
            int drawWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            int drawHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            float left = (width - drawWidth) / 2f;
            float top = (height - drawHeight) / 2f;
            canvas.DrawBitmap(source, new SKRect(left, top, left + drawWidth, top + drawHeight));
        }

        return output;
    }
}
