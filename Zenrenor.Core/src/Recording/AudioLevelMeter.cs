namespace Zenrenor.Core.Recording;

/// <summary>
/// Work out how loud a chunk of PCM is, for the level meters.
/// </summary>
/// <remarks>
/// A pure pass over a span: no allocation, nothing that blocks, and nothing
/// that can fail at the OS.
/// </remarks>
public static class AudioLevelMeter
{
    /// <summary>The level, in dB, that reads as an empty meter.</summary>
    private const double SilenceFloorDb = -60.0;

    /// <summary>
    /// RMS of a buffer of 16 bit little-endian PCM, in dB and mapped onto the
    /// 0 to 1 scale the meters use, with <see cref="SilenceFloorDb"/> at 0.
    /// </summary>
    public static float ComputeLevel16(ReadOnlySpan<byte> pcm)
    {
        // An odd trailing byte is ignored, because only whole 16-bit samples are counted.
        var sampleCount = pcm.Length / 2;
        if (sampleCount == 0)
        {
            return 0f;
        }

        // RMS over the sample value itself.
        double sumSquares = 0;
        for (var i = 0; i < sampleCount; i++)
        {
            // Dividing by 32768 scales each sample into the range -1 to 1, so full scale comes out
            // at 0 dB.
            double sample = BitConverter.ToInt16(pcm.Slice(i * 2, 2)) / 32768.0;
            sumSquares += sample * sample;
        }

        return ToMeterValue(Math.Sqrt(sumSquares / sampleCount));
    }

    /// <summary>
    /// True when every byte of the buffer is zero, which is what a Windows
    /// loopback capture delivers while nothing is playing through the device.
    /// </summary>
    public static bool IsAllZero(ReadOnlySpan<byte> pcm)
    {
        foreach (var b in pcm)
        {
            if (b != 0)
            {
                return false;
            }
        }

        return true;
    }

    private static float ToMeterValue(double rms)
    {
        if (rms <= 0)
        {
            return 0f;
        }

        // The dB value is mapped linearly from -60..0 onto 0..1. For example, an RMS of 0.1 is -20
        // dB, which gives 0.667.
        var db = 20.0 * Math.Log10(rms);
        return (float)Math.Clamp((db - SilenceFloorDb) / -SilenceFloorDb, 0.0, 1.0);
    }
}
