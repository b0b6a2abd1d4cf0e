using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Mac.Recording;

/// <summary>
/// Reads the linear PCM in an audio CMSampleBuffer, whatever its layout (16- or 32-bit integer or
/// 32-bit float, interleaved or one buffer per channel), and writes it as interleaved signed 16-bit
/// PCM in the target format: channels are duplicated or dropped and the rate linearly resampled.
/// </summary>
[SupportedOSPlatform("macos")]
internal static unsafe class SampleBufferAudio
{
    /// <summary>
    /// CoreAudio's kAudioFormatFlagIsFloat and kAudioFormatFlagIsNonInterleaved bits in
    /// FormatFlags.
    /// </summary>
    private const uint FlagIsFloat = 1;
    private const uint FlagIsNonInterleaved = 1 << 5;

    [StructLayout(LayoutKind.Sequential)]
    private struct AudioBuffer
    {
        public uint NumberChannels;
        public uint DataByteSize;
        public IntPtr Data;
    }

    /// <summary>The chunk in <paramref name="target"/>'s format and its peak level (0 to 1); null when it holds no PCM.</summary>
    internal static (byte[] Pcm, float Peak)? Read(IntPtr sampleBuffer, AudioFormat target)
    {
        var description = CoreMedia.CMAudioFormatDescriptionGetStreamBasicDescription(CoreMedia.CMSampleBufferGetFormatDescription(sampleBuffer));
        var frames = (int)CoreMedia.CMSampleBufferGetNumSamples(sampleBuffer);
        if (description is null || frames <= 0 || description->FormatId != AudioStreamBasicDescription.LinearPcm) return null;
        var source = *description;

        // The first call passes no list and only learns the byte size needed. Any block buffer it
        // retains is released at once.
        CoreMedia.CMSampleBufferGetAudioBufferListWithRetainedBlockBuffer(sampleBuffer, out var needed, IntPtr.Zero, 0,
            IntPtr.Zero, IntPtr.Zero, CoreMedia.AudioBufferListAssure16ByteAlignment, out var unused);
        if (unused != IntPtr.Zero) CoreFoundation.CFRelease(unused);
        if (needed == 0) return null;

        // Owned here and freed in the outer finally, after the block buffer has been released.
        var list = Marshal.AllocHGlobal((int)needed);
        try
        {
            // A nonzero OSStatus means the list was not filled, so nothing is read from it.
            if (CoreMedia.CMSampleBufferGetAudioBufferListWithRetainedBlockBuffer(sampleBuffer, out _, list, needed,
                    IntPtr.Zero, IntPtr.Zero, CoreMedia.AudioBufferListAssure16ByteAlignment, out var block) != 0)
                return null;
            try
            {
                var samples = Decode(source, (uint*)list, frames, out var channels);
                return samples is null ? null : Encode(samples, channels, source.SampleRate, target);
            }
            finally
            {
                // The block buffer keeps the sample memory alive, so it is released only after
                // Decode has read it.
                if (block != IntPtr.Zero) CoreFoundation.CFRelease(block);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(list);
        }
    }

    /// <summary>Every sample as a float in -1..1, interleaved.</summary>
    private static float[]? Decode(AudioStreamBasicDescription source, uint* list, int frames, out int channels)
    {
        channels = (int)source.ChannelsPerFrame;
        var bits = (int)source.BitsPerChannel;
        var isFloat = (source.FormatFlags & FlagIsFloat) != 0;
        // Only float32, int16 and int32 are read; any other layout, 24-bit integer for one, gives
        // null.
        if (channels <= 0 || !(isFloat ? bits == 32 : bits is 16 or 32)) return null;

        var bufferCount = (int)list[0];
        // AudioBufferList: a 32-bit count, then the buffers at pointer alignment.
        var buffers = (AudioBuffer*)((byte*)list + IntPtr.Size);
        var planar = (source.FormatFlags & FlagIsNonInterleaved) != 0;
        // Planar audio needs one buffer per channel; interleaved audio is read from the first
        // buffer only.
        if (planar ? bufferCount < channels : bufferCount < 1) return null;

        var bytesPerSample = bits / 8;
        var samples = new float[frames * channels];
        for (int frame = 0; frame < frames; frame++)
        {
            for (int channel = 0; channel < channels; channel++)
            {
                var buffer = planar ? buffers[channel] : buffers[0];
                var index = planar ? frame : frame * channels + channel;
                // A buffer shorter than its frame count ends the read early; the samples not yet
                // written stay 0, which is silence.
                if ((index + 1) * bytesPerSample > buffer.DataByteSize) return samples;
                var at = (byte*)buffer.Data + index * bytesPerSample;
                // Integers are scaled by their negative full scale: 16-bit -32768 gives -1 and
                // 32767 gives about 0.99997.
                samples[frame * channels + channel] = isFloat ? *(float*)at
                    : bits == 16 ? *(short*)at / 32768f
                    : *(int*)at / 2147483648f;
            }
        }
        return samples;
    }

    private static (byte[] Pcm, float Peak) Encode(float[] samples, int channels, double sourceRate, AudioFormat target)
    {
        var sourceFrames = samples.Length / channels;
        // From 48000 to 44100 the ratio is about 1.088, so 1024 source frames give floor(940.8) =
        // 940. An unknown source rate of 0 leaves the rate as it is.
        var ratio = sourceRate > 0 ? sourceRate / target.SampleRate : 1;
        var frames = (int)Math.Floor(sourceFrames / ratio);
        var pcm = new byte[frames * target.Channels * 2];
        float peak = 0;
        var output = MemoryMarshal.Cast<byte, short>(pcm.AsSpan());
        for (int frame = 0; frame < frames; frame++)
        {
            var position = frame * ratio;
            // Both indices are clamped, so the last output frame blends the final source frame
            // with itself.
            var first = Math.Min((int)position, sourceFrames - 1);
            var next = Math.Min(first + 1, sourceFrames - 1);
            var weight = (float)(position - first);
            for (int channel = 0; channel < target.Channels; channel++)
            {
                // A mono source fills every output channel; extra source channels are dropped.
                var from = Math.Min(channel, channels - 1);
                var value = samples[first * channels + from] * (1 - weight) + samples[next * channels + from] * weight;
                // Clamping first keeps float input above 1 from overflowing the short cast.
                value = Math.Clamp(value, -1f, 1f);
                peak = Math.Max(peak, Math.Abs(value));
                output[frame * target.Channels + channel] = (short)Math.Round(value * 32767f);
            }
        }
        return (pcm, peak);
    }
}
