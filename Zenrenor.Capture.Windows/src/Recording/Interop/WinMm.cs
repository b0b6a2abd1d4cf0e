using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Windows.Recording.Interop;

/// <summary>The waveOut entry points of winmm.dll (mmeapi.h). Each returns an MMRESULT, 0 on success.</summary>
internal static class WinMm
{
    [DllImport("winmm.dll", ExactSpelling = true)]
    internal static extern uint waveOutOpen(out nint waveOut, uint deviceId, ref WaveFormatEx format, nint callback, nint instance, uint flags);

    [DllImport("winmm.dll", ExactSpelling = true)]
    internal static extern uint waveOutPrepareHeader(nint waveOut, nint header, int headerSize);

    [DllImport("winmm.dll", ExactSpelling = true)]
    internal static extern uint waveOutUnprepareHeader(nint waveOut, nint header, int headerSize);

    [DllImport("winmm.dll", ExactSpelling = true)]
    internal static extern uint waveOutWrite(nint waveOut, nint header, int headerSize);

    [DllImport("winmm.dll", ExactSpelling = true)]
    internal static extern uint waveOutSetVolume(nint waveOut, uint volume);

    [DllImport("winmm.dll", ExactSpelling = true)]
    internal static extern uint waveOutPause(nint waveOut);

    [DllImport("winmm.dll", ExactSpelling = true)]
    internal static extern uint waveOutRestart(nint waveOut);

    [DllImport("winmm.dll", ExactSpelling = true)]
    internal static extern uint waveOutReset(nint waveOut);

    [DllImport("winmm.dll", ExactSpelling = true)]
    internal static extern uint waveOutClose(nint waveOut);
}
