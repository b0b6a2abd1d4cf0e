// Zenrenor - Media Foundation camera live-preview capture - IWebcamSource's real
// implementation: a COM worker thread pulling frames with the synchronous
// IMFSourceReader API (ReadSample), which needs no window message pump.
namespace Zenrenor.Capture.Windows.Recording;

using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Recording.Interop;
using Zenrenor.Core.Recording;

/// <summary>
/// Start spawns a worker thread that opens the camera, reads RGB32 frames until Stop or end of
/// stream, then releases everything on that same thread. Failures surface through DeviceLost
/// instead of exceptions.
/// </summary>
public sealed class WebcamCaptureSource : IWebcamSource
{
    private readonly object _gate = new();
    private Thread? _thread;
    private volatile bool _stopRequested;
    private volatile bool _isRunning;
    private bool _disposed;
    /// <summary>
    /// Entered and disposed on the capture thread, in RunCaptureLoop and CleanUp.
    /// </summary>
    private ComApartment? _apartment;

    // Open-session-only state, owned by the capture thread.
    private bool _mfStarted;
    private IMFMediaSource? _mediaSource;
    private IMFSourceReader? _reader;

    public WebcamCaptureSource(WebcamDevice device)
    {
        Device = device;
    }

    public WebcamDevice Device { get; }
    public bool IsRunning => _isRunning;

    public event EventHandler<WebcamFrame>? FrameCaptured;
    public event EventHandler<string>? DeviceLost;

    public void Start()
    {
        Thread? previous;
        lock (_gate)
        {
            if (_isRunning) return;
            previous = _thread;
        }
        // A thread left behind by a Stop whose bounded join ran out must finish before a new one
        // reuses the reader, source and apartment fields; joined outside _gate for the same reason
        // as in Stop.
        if (previous is not null && previous != Thread.CurrentThread)
        {
            previous.Join();
        }
        lock (_gate)
        {
            // Checked again because another Start may have run while this call was joining the old
            // thread.
            if (_isRunning) return;
            _stopRequested = false;
            _isRunning = true;
            _thread = new Thread(RunCaptureLoop) { IsBackground = true, Name = "Webcam" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            // After DeviceLost has cleared _isRunning, Stop does nothing, because that thread has
            // already cleaned up.
            if (!_isRunning) return;
            _stopRequested = true;
            thread = _thread;
        }
        // join outside _gate - the capture thread itself takes _gate (in RaiseDeviceLost),
        // so joining while holding it could deadlock
        thread?.Join(TimeSpan.FromSeconds(2));
        // _isRunning is cleared even when the 2-second join times out. The still-running thread is
        // then joined by the next Start.
        lock (_gate)
        {
            _isRunning = false;
        }
    }

    private void RunCaptureLoop()
    {
        _apartment = ComApartment.Enter();
        string? lostReason = null;
        try
        {
            OpenDevice();
            // A normal return, from a stop request or end of stream, leaves lostReason null, so no
            // DeviceLost is raised.
            PollLoop();
        }
        catch (COMException)
        {
            lostReason = "The webcam was disconnected or could not be opened.";
        }
        catch (Exception)
        {
            lostReason = "The webcam could not be opened.";
        }
        finally
        {
            // Resources are released before DeviceLost fires, so handlers run after the camera and
            // Media Foundation have been shut down.
            CleanUp();
            if (lostReason is not null)
            {
                RaiseDeviceLost(lostReason);
            }
        }
    }

    private void OpenDevice()
    {
        MF.Check(MF.MFStartup(), "MFStartup");
        // Set straight away so CleanUp still calls MFShutdown if any later step throws.
        _mfStarted = true;

        MF.Check(MF.MFCreateAttributes(out var deviceAttrs, 2), "MFCreateAttributes(device)");
        try
        {
            MF.Check(deviceAttrs.SetGUID(MFDevice.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE, MFDevice.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID), "MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE");
            // Device.Id is the symbolic link that WebcamDeviceEnumerator stores as the device Id.
            MF.Check(deviceAttrs.SetString(MFDevice.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK, Device.Id), "MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK");
            MFDevice.Check(MFDevice.MFCreateDeviceSource(deviceAttrs, out var mediaSource), "MFCreateDeviceSource");
            _mediaSource = mediaSource;
        }
        finally
        {
            // Only the attribute store is released here; the media source it produced is kept in
            // _mediaSource.
            Marshal.ReleaseComObject(deviceAttrs);
        }

        MF.Check(MF.MFCreateAttributes(out var readerAttrs, 1), "MFCreateAttributes(reader)");
        try
        {
            // Video processing on - lets MF insert an automatic colorspace converter
            // between whatever native format the camera produces and the RGB32 request
            // SetCurrentMediaType() makes below.
            MF.Check(readerAttrs.SetUINT32(MF.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1), "MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING");
            // The reader wraps _mediaSource, which is why CleanUp releases the reader before
            // shutting the source down.
            MFDevice.Check(MFDevice.MFCreateSourceReaderFromMediaSource(_mediaSource, readerAttrs, out var reader), "MFCreateSourceReaderFromMediaSource");
            _reader = reader;
        }
        finally
        {
            Marshal.ReleaseComObject(readerAttrs);
        }

        // Only the video stream - any other stream would be wasted decode/copy work.
        MF.Check(_reader.SetStreamSelection(MF.MF_SOURCE_READER_ALL_STREAMS, false), "SetStreamSelection(all, off)");
        MF.Check(_reader.SetStreamSelection(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, true), "SetStreamSelection(video, on)");

        MF.Check(MF.MFCreateMediaType(out var mediaType), "MFCreateMediaType(rgb32)");
        try
        {
            MF.Check(mediaType.SetGUID(MF.MF_MT_MAJOR_TYPE, MF.MFMediaType_Video), "MF_MT_MAJOR_TYPE");
            MF.Check(mediaType.SetGUID(MF.MF_MT_SUBTYPE, MF.MFVideoFormat_RGB32), "MF_MT_SUBTYPE");
            // IntPtr.Zero fills the reserved parameter.
            MF.Check(_reader.SetCurrentMediaType(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, IntPtr.Zero, mediaType), "SetCurrentMediaType");
        }
        finally
        {
            Marshal.ReleaseComObject(mediaType);
        }
    }

    private void PollLoop()
    {
        var reader = _reader!;
        while (!_stopRequested)
        {
            // In synchronous mode ReadSample blocks until a sample or event arrives.
            // _stopRequested is only seen between reads, so a stalled read holds up Stop until its
            // bounded join gives up.
            MF.Check(reader.ReadSample(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0, out _, out var flags, out _, out var sample), "ReadSample");
            if ((flags & MF.MF_SOURCE_READERF_ENDOFSTREAM) != 0)
            {
                // End of stream ends capture quietly; it is not treated as a lost device.
                return;
            }
            if (sample is null)
            {
                // e.g. a stream-tick/format-change-only flags response with no sample
                // attached - keep polling
                continue;
            }

            try
            {
                // A null frame has an unusable size or buffer and is dropped.
                var frame = ToFrame(reader, sample);
                if (frame is not null)
                {
                    FrameCaptured?.Invoke(this, frame);
                }
            }
            finally
            {
                // Released after the handlers return; they only receive the managed copy held in
                // the frame.
                Marshal.ReleaseComObject(sample);
            }
        }
    }

    private static WebcamFrame? ToFrame(IMFSourceReader reader, IMFSample sample)
    {
        // Read for every sample, so the frame size follows any format change made during capture.
        MF.Check(reader.GetCurrentMediaType(MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM, out var mediaType), "GetCurrentMediaType");
        int width, height;
        try
        {
            MF.Check(mediaType.GetUINT64(MF.MF_MT_FRAME_SIZE, out var packed), "GetUINT64(MF_MT_FRAME_SIZE)");
            // MF_MT_FRAME_SIZE packs width in the high 32 bits and height in the low 32. For
            // example, 1280x720 is stored as (1280 << 32) | 720.
            width = (int)(packed >> 32);
            height = (int)(packed & 0xFFFFFFFF);
        }
        finally
        {
            Marshal.ReleaseComObject(mediaType);
        }

        if (width <= 0 || height <= 0)
        {
            return null;
        }

        MF.Check(sample.ConvertToContiguousBuffer(out var buffer), "ConvertToContiguousBuffer");
        try
        {
            MF.Check(buffer.Lock(out var dataPtr, out _, out var currentLength), "Lock");
            try
            {
                // At 4 bytes per pixel, a 640x480 frame needs at least 1,228,800 bytes.
                if (height == 0 || currentLength < width * height * 4)
                {
                    return null;
                }
                // Row stride is derived from the total length, assuming every row is padded
                // equally. For example, 1,290,240 bytes over 480 rows gives 2688, which is at
                // least the 2560 needed.
                var stride = currentLength / height;
                if (stride < width * 4)
                {
                    return null;
                }

                // Tight-pack the BGRA rows (drop any container-added row padding)
                var tight = new byte[width * height * 4];
                var rowBytes = width * 4;
                for (var row = 0; row < height; row++)
                {
                    // Only rowBytes are copied from each row, so trailing padding is dropped.
                    Marshal.Copy(dataPtr + row * stride, tight, row * rowBytes, rowBytes);
                }
                // Force every alpha byte to opaque - RGB32's fourth byte is padding whose
                // content the driver does not define.
                for (var i = 3; i < tight.Length; i += 4)
                {
                    tight[i] = 255;
                }
                return new WebcamFrame { Width = width, Height = height, Pixels = tight };
            }
            finally
            {
                // Runs in finally, so the buffer is unlocked on every early return as well.
                MF.Check(buffer.Unlock(), "Unlock");
            }
        }
        finally
        {
            Marshal.ReleaseComObject(buffer);
        }
    }

    private void RaiseDeviceLost(string reason)
    {
        lock (_gate)
        {
            // Cleared before the event fires, so handlers see IsRunning as false and a Stop call
            // does nothing.
            _isRunning = false;
        }
        DeviceLost?.Invoke(this, reason);
    }

    private void CleanUp()
    {
        if (_reader is not null)
        {
            Marshal.ReleaseComObject(_reader);
            _reader = null;
        }
        if (_mediaSource is not null)
        {
            // A COMException from Shutdown is ignored so that release, MFShutdown and the
            // apartment disposal still run.
            try { _mediaSource.Shutdown(); } catch (COMException) { }
            Marshal.ReleaseComObject(_mediaSource);
            _mediaSource = null;
        }
        if (_mfStarted)
        {
            // Called only after every Media Foundation object has been released.
            MF.MFShutdown();
            _mfStarted = false;
        }
        // Disposed last, on the same thread that entered it in RunCaptureLoop.
        _apartment?.Dispose();
        _apartment = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop returns immediately if capture already ended through DeviceLost.
        Stop();
    }
}
