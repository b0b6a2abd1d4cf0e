using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Windows.Recording.Interop;

/// <summary>WAVEFORMATEX (mmreg.h), packed to its 18 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct WaveFormatEx
{
    private const ushort WaveFormatPcm = 1;

    public ushort FormatTag;
    public ushort Channels;
    public uint SamplesPerSec;
    public uint AvgBytesPerSec;
    public ushort BlockAlign;
    public ushort BitsPerSample;
    public ushort Size;

    /// <summary>Integer PCM; for example 48000 Hz, 2 channels, 16 bits gives a block of 4 bytes and 192000 bytes a second.</summary>
    public static WaveFormatEx Pcm(int sampleRate, int channels, int bitsPerSample)
    {
        var blockAlign = (ushort)(channels * bitsPerSample / 8);
        return new WaveFormatEx
        {
            FormatTag = WaveFormatPcm,
            Channels = (ushort)channels,
            SamplesPerSec = (uint)sampleRate,
            AvgBytesPerSec = (uint)(sampleRate * blockAlign),
            BlockAlign = blockAlign,
            BitsPerSample = (ushort)bitsPerSample,
            Size = 0,
        };
    }
}

/// <summary>WAVEHDR (mmsystem.h).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WaveHdr
{
    public nint Data;
    public uint BufferLength;
    public uint BytesRecorded;
    public nuint User;
    public uint Flags;
    public uint Loops;
    public nint Next;
    public nuint Reserved;
}

/// <summary>
/// PROPVARIANT (propidl.h): the type tag, then the value union at offset 8. Sized for the 64-bit
/// layout, so a callee writing a whole PROPVARIANT stays inside it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct PropVariant
{
    internal const ushort VtI8 = 20;
    internal const ushort VtLpwstr = 31;

    [FieldOffset(0)] public ushort ValueType;
    [FieldOffset(8)] public long Int64Value;
    [FieldOffset(8)] public nint PointerValue;

    /// <summary>A VT_I8 holding a time in 100-nanosecond units, as IMFSourceReader::SetCurrentPosition takes it.</summary>
    public static PropVariant FromHundredNanoseconds(long value) => new() { ValueType = VtI8, Int64Value = value };

    /// <summary>Releases what the value owns (PropVariantClear) and resets it to VT_EMPTY.</summary>
    [DllImport("ole32.dll", ExactSpelling = true)]
    internal static extern int PropVariantClear(ref PropVariant value);
}

/// <summary>PROPERTYKEY (wtypes.h).</summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly struct PropertyKey
{
    public readonly Guid FormatId;
    public readonly uint PropertyId;

    public PropertyKey(Guid formatId, uint propertyId)
    {
        FormatId = formatId;
        PropertyId = propertyId;
    }
}
