using System.Reflection;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Capture.Mac.Recording;
using Zenrenor.Core.Recording;

namespace Zenrenor.Capture.Mac.Tests;

public class ArithmeticTests
{
    [Fact]
    public void A_point_finds_the_display_whose_pixels_over_its_scale_hold_it()
    {
        // Scaled down by two, the right display's 2880 pixels start at point 1440 and span to
        // 2880, so x = 1500 lands on it. Read as pixels, 1500 would not.
        var right = Displays.Display("2", 2880, 0, 2880, 1800, dpi: 192);
        var monitors = new[] { Displays.Display("1", 0, 0, 1440, 900), right };

        Assert.Same(right, MacDisplayTopology.MonitorAtPoints(monitors, 1500, 10));
    }

    [Fact]
    public void A_time_becomes_microseconds()
    {
        // 1500.25 ms is 1,500,250 µs on a timescale of one million.
        var time = CMTime.FromTimeSpan(TimeSpan.FromMilliseconds(1500.25));

        Assert.Equal((1_500_250L, 1_000_000), (time.Value, time.Timescale));
    }

    [Fact]
    public void A_time_before_the_start_is_clamped_to_zero()
        => Assert.Equal(0, CMTime.FromTimeSpan(TimeSpan.FromSeconds(-2)).Value);

    [Fact]
    public void A_range_from_a_time_runs_to_the_end()
    {
        var range = CMTimeRange.From(TimeSpan.FromSeconds(3));

        Assert.Equal(3.0, range.Start.Seconds);
        // A null duration means the range runs open to the end.
        Assert.Null(range.Duration.Seconds);
    }

    private static byte[] Encode(float[] samples, int channels, double sourceRate, int targetRate, int targetChannels)
    {
        // Encode is private and static, so the name and parameter order here must match it
        // exactly.
        var encode = typeof(SampleBufferAudio).GetMethod("Encode", BindingFlags.NonPublic | BindingFlags.Static)!;
        var target = new AudioFormat { SampleRate = targetRate, Channels = targetChannels, BitsPerSample = 16 };
        return (((byte[] Pcm, float Peak))encode.Invoke(null, [samples, channels, sourceRate, target])!).Pcm;
    }

    [Fact]
    public void A_mono_source_fills_every_output_channel()
    {
        // 0.5 × 32768 = 16384 as a 16-bit sample, copied into both output channels.
        var pcm = Encode([0.5f], 1, 48000, 48000, 2);

        Assert.Equal(new short[] { 16384, 16384 }, System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(pcm).ToArray());
    }

    [Fact]
    public void A_source_at_twice_the_rate_gives_half_the_frames()
    {
        // 96 mono samples at 96 kHz give 48 frames at 48 kHz, which at 2 bytes each is 96 bytes.
        var pcm = Encode(new float[96], 1, 96000, 48000, 1);

        Assert.Equal(48 * 2, pcm.Length);
    }
}
