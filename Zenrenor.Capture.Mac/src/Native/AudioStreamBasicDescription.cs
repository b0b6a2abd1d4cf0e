/*
 * Describes a linear PCM audio format as a struct whose fields follow the native descriptor's
 * order, with a factory for signed 16-bit interleaved audio.
 */
using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

// Linear PCM format descriptor in its native layout.
[SupportedOSPlatform("macos")]
internal struct AudioStreamBasicDescription
{
    public double SampleRate;
    public uint FormatId;
    public uint FormatFlags;
    /// <summary>
    /// For PCM each packet holds one frame, so packet and frame sizes match. Pcm16 sets both to 2
    /// bytes per sample times the channel count, which is 4 for stereo.
    /// </summary>
    public uint BytesPerPacket;
    public uint FramesPerPacket;
    public uint BytesPerFrame;
    public uint ChannelsPerFrame;
    public uint BitsPerChannel;
    /// <summary>
    /// Pcm16 leaves this at zero.
    /// </summary>
    public uint Reserved;

    internal const uint LinearPcm = 0x6C70636D; // 'lpcm'
    internal const uint SignedPacked = 12;       // kAudioFormatFlagIsSignedInteger | kAudioFormatFlagIsPacked

    // Signed 16-bit interleaved PCM.
    internal static AudioStreamBasicDescription Pcm16(int sampleRate, int channels) => new AudioStreamBasicDescription
    {
        SampleRate = sampleRate,
        FormatId = LinearPcm,
        FormatFlags = SignedPacked,
        BytesPerPacket = (uint)(2 * channels),
        FramesPerPacket = 1,
        BytesPerFrame = (uint)(2 * channels),
        ChannelsPerFrame = (uint)channels,
        BitsPerChannel = 16
    };
}
