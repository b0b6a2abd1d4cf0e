// Zenrenor - waveOut playback wrapper.
using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Recording.Interop;

namespace Zenrenor.Capture.Windows.Recording;

/// <summary>
/// Keeps at most MaxOutstanding buffers queued on a waveOut device. Each Enqueue copies the PCM
/// into unmanaged memory and hands the driver a prepared header. Finished headers are found by
/// polling their flags, because the device is opened with no callback, and ReapCompleted frees
/// them.
/// </summary>
internal sealed class WaveOutPlayer : IDisposable
{
    private static readonly int HeaderSize = Marshal.SizeOf<WaveHdr>();
    /// <summary>
    /// Enqueue blocks once this many buffers are still held by the driver.
    /// </summary>
    private const int MaxOutstanding = 8;
    /// <summary>
    /// WAVE_MAPPER device id, so the system picks the output device for the requested format.
    /// </summary>
    private const uint WaveMapper = uint.MaxValue;
    private const uint WhdrDone = 1;
    private const uint WhdrPrepared = 2;

    private readonly IntPtr _handle;
    /// <summary>
    /// Each entry owns two HGlobal blocks that the driver reads asynchronously, so they stay
    /// allocated until ReapCompleted frees them.
    /// </summary>
    private readonly List<(IntPtr DataPtr, IntPtr HdrPtr)> _outstanding = new();
    private readonly object _gate = new();
    private bool _disposed;

    private WaveOutPlayer(IntPtr handle) => _handle = handle;

    /// <summary>
    /// Null when no output device is available.
    /// </summary>
    public static WaveOutPlayer? TryOpen(int sampleRate, int channels, int bitsPerSample)
    {
        try
        {
            var fmt = WaveFormatEx.Pcm(sampleRate, channels, bitsPerSample);
            // Any nonzero MMRESULT means the format or device was rejected, so the method returns
            // null.
            return WinMm.waveOutOpen(out var h, WaveMapper, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0
                ? null
                : new WaveOutPlayer(h);
        }
        catch (DllNotFoundException)
        {
            // No winmm.dll (e.g. not running on Windows) is treated as "no audio output
            // available" rather than a crash.
            return null;
        }
    }

    public void Enqueue(byte[] pcm)
    {
        if (pcm.Length == 0) return;
        lock (_gate)
        {
            // Monitor.Wait releases _gate for up to 5 ms, so Reset or Dispose can run meanwhile.
            // This is why _disposed is checked again after every reap and wait.
            while (!_disposed && _outstanding.Count >= MaxOutstanding)
            {
                ReapCompleted();
                if (_disposed) return;
                if (_outstanding.Count >= MaxOutstanding) Monitor.Wait(_gate, 5);
            }
            if (_disposed) return;
            var dataPtr = Marshal.AllocHGlobal(pcm.Length);
            Marshal.Copy(pcm, 0, dataPtr, pcm.Length);
            var hdrPtr = Marshal.AllocHGlobal(HeaderSize);
            var hdr = new WaveHdr { Data = dataPtr, BufferLength = (uint)pcm.Length };
            Marshal.StructureToPtr(hdr, hdrPtr, false);
            WinMm.waveOutPrepareHeader(_handle, hdrPtr, HeaderSize);
            WinMm.waveOutWrite(_handle, hdrPtr, HeaderSize);
            _outstanding.Add((dataPtr, hdrPtr));
        }
    }

    public void SetVolume(double volume01)
    {
        // Example: 0.5 gives 32767 (0x7FFF), which is written to both the low (left) and high
        // (right) words.
        var v = (uint)(Math.Clamp(volume01, 0.0, 1.0) * 0xFFFF);
        WinMm.waveOutSetVolume(_handle, v | (v << 16));
    }

    public void Pause() => WinMm.waveOutPause(_handle);
    public void Resume() => WinMm.waveOutRestart(_handle);
    public void Reset()
    {
        lock (_gate)
        {
            // Done under _gate so no Enqueue can add a header between the reset and the forced
            // reap.
            WinMm.waveOutReset(_handle);
            ReapCompleted(force: true); // waveOutReset abandons any in-flight headers
        }
    }

    /// <param name="force">
    /// True after <c>waveOutReset</c>: headers currently held by the driver are no longer
    /// completing, and the Enqueue drain loop must not wait for them.
    /// </param>
    private void ReapCompleted(bool force = false)
    {
        // Iterates backwards so RemoveAt never shifts an entry that has not been visited yet.
        for (var i = _outstanding.Count - 1; i >= 0; i--)
        {
            var (dataPtr, hdrPtr) = _outstanding[i];
            var hdr = Marshal.PtrToStructure<WaveHdr>(hdrPtr);
            if (!force && (hdr.Flags & WhdrDone) == 0) continue;
            // Only headers still marked prepared are unprepared before their memory is freed.
            if ((hdr.Flags & WhdrPrepared) != 0) WinMm.waveOutUnprepareHeader(_handle, hdrPtr, HeaderSize);
            Marshal.FreeHGlobal(hdrPtr);
            Marshal.FreeHGlobal(dataPtr);
            _outstanding.RemoveAt(i);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Set first so an Enqueue waiting on _gate returns instead of writing to a closed
            // handle.
            _disposed = true;
            WinMm.waveOutReset(_handle);
            ReapCompleted(force: true);
            // Closed only after every header has been returned and freed.
            WinMm.waveOutClose(_handle);
        }
    }
}
