namespace Zenrenor.Transcriber;

/// <summary>
/// Reads a PCM WAV recording from disk and hands the recogniser a 16 kHz, 16-bit, mono WAVE stream,
/// converting the channel count and sample rate itself rather than relying on a media library.
/// </summary>
internal static class WaveAudio
{
    public const int RequiredSampleRate = 16000;

    /// <summary>
    /// Reads the recording into memory, in the format the recogniser reads from a stream: a RIFF/WAVE
    /// with a PCM format header and 16-bit samples. Interleaved channels are averaged into one, and
    /// the rate is brought to 16 kHz.
    /// </summary>
    public static MemoryStream ReadAsSixteenKilohertzMono(string path)
    {
        var (samples, samplesPerSecond, channels) = ReadPcm(path);

        // Input that is already mono passes through without being copied.
        var mono = channels > 1 ? ToMono(samples, channels) : samples;
        var resampled = samplesPerSecond == RequiredSampleRate
            ? mono
            : Resample(mono, samplesPerSecond, RequiredSampleRate);

        return WriteWav(resampled);
    }

    /// <summary>
    /// Reads a PCM WAV file's declared format and samples. Only 16-bit samples are understood; any
    /// other sample size is reported as a malformed file rather than read as noise.
    /// </summary>
    private static (short[] Samples, int SamplesPerSecond, int Channels) ReadPcm(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);

        if (new string(reader.ReadChars(4)) != "RIFF")
        {
            throw new InvalidDataException("Not a WAV file.");
        }

        // The RIFF size field is skipped. The end of the stream decides where the chunk walk
        // stops.
        reader.ReadInt32();

        if (new string(reader.ReadChars(4)) != "WAVE")
        {
            throw new InvalidDataException("Not a WAV file.");
        }

        var samplesPerSecond = 0;
        var channels = 0;
        var bitsPerSample = 0;

        // Walk the chunks rather than assuming the data chunk follows the format chunk: a WAV may
        // carry LIST or other chunks in between.
        while (stream.Position < stream.Length - 8)
        {
            var identifier = new string(reader.ReadChars(4));
            var length = reader.ReadInt32();
            if (length < 0)
            {
                throw new InvalidDataException("The WAV file has a malformed chunk.");
            }

            switch (identifier)
            {
                case "fmt ":
                    reader.ReadInt16();                    // audio format tag
                    channels = reader.ReadInt16();
                    samplesPerSecond = reader.ReadInt32();
                    reader.ReadInt32();                    // byte rate
                    reader.ReadInt16();                    // block align
                    bitsPerSample = reader.ReadInt16();
                    // A 16-byte fmt chunk has no extension. For larger ones, such as 18 or 40
                    // bytes, the rest is skipped.
                    if (length - 16 > 0)
                    {
                        reader.ReadBytes(length - 16);      // extension, if any
                    }
                    break;

                case "data":
                    // The format is only checked on reaching the data chunk. If no fmt chunk came
                    // before it, bitsPerSample is still 0 and the file is rejected.
                    if (bitsPerSample != 16)
                    {
                        throw new InvalidDataException(
                            $"Only 16-bit audio is supported, not {bitsPerSample}-bit.");
                    }

                    if (channels < 1)
                    {
                        throw new InvalidDataException("The WAV file declares no channels.");
                    }

                    // On a truncated file, ReadBytes returns fewer bytes, which gives fewer
                    // samples rather than an error. A trailing odd byte is dropped by the division
                    // by 2.
                    var raw = reader.ReadBytes(length);
                    var samples = new short[raw.Length / 2];
                    // BlockCopy uses the machine's byte order, while WAV samples are stored
                    // little-endian.
                    Buffer.BlockCopy(raw, 0, samples, 0, samples.Length * 2);
                    return (samples, samplesPerSecond, channels);

                default:
                    // Chunks are padded to an even length.
                    reader.ReadBytes(length + (length % 2));
                    break;
            }
        }

        throw new InvalidDataException("The WAV file has no audio in it.");
    }

    private static short[] ToMono(short[] samples, int channels)
    {
        // A trailing partial frame is dropped. For example, 5 samples in 2 channels give 2 frames.
        var frames = samples.Length / channels;
        var mono = new short[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            // Average rather than taking one channel, so that what any channel carried is kept.
            var sum = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                sum += samples[frame * channels + channel];
            }
            // Integer division truncates toward zero. For example, (-3 + 0) / 2 gives -1.
            mono[frame] = (short)(sum / channels);
        }
        return mono;
    }

    private static short[] Resample(short[] samples, int from, int to)
    {
        if (samples.Length == 0)
        {
            return samples;
        }

        // The long product avoids overflow. For example, 48000 samples at 48 kHz give 16000.
        var targetLength = (int)((long)samples.Length * to / from);
        // Very short input can round down to nothing. For example, 2 samples at 48 kHz give 0.
        if (targetLength <= 0)
        {
            return [];
        }

        var resampled = new short[targetLength];
        // This is the number of source samples per output sample, for example 0.5 from 8 kHz or 3
        // from 48 kHz.
        var ratio = (double)from / to;

        if (to > from)
        {
            // Lower rates up to 16 kHz: interpolate between the two source frames each output point
            // falls between, clamped to the last frame.
            for (var index = 0; index < targetLength; index++)
            {
                var position = index * ratio;
                var before = (int)position;
                var fraction = position - before;

                var first = samples[Math.Min(before, samples.Length - 1)];
                var second = samples[Math.Min(before + 1, samples.Length - 1)];
                // At a ratio of 0.5, output 5 falls at position 2.5, halfway between source
                // samples 2 and 3.
                resampled[index] = (short)(first + ((second - first) * fraction));
            }

            return resampled;
        }

        // Higher rates such as 44.1 kHz and 48 kHz down to 16 kHz: average every source frame that
        // falls inside each output point's span, rather than only picking or interpolating samples.
        for (var index = 0; index < targetLength; index++)
        {
            // At 48 kHz each output averages 3 source samples. At 44.1 kHz the ratio is 2.75625,
            // so the spans hold 2 or 3 samples.
            var start = (int)(index * ratio);
            var end = Math.Min((int)((index + 1) * ratio), samples.Length);
            if (end <= start)
            {
                // This makes every span hold at least one sample, so the division below never
                // divides by zero.
                end = Math.Min(start + 1, samples.Length);
            }

            long sum = 0;
            for (var frame = start; frame < end; frame++)
            {
                sum += samples[frame];
            }
            // An average of shorts always lies within the short range, so the cast cannot wrap.
            resampled[index] = (short)(sum / (end - start));
        }

        return resampled;
    }

    private static MemoryStream WriteWav(short[] samples)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);

        var dataLength = samples.Length * 2;

        writer.Write("RIFF"u8.ToArray());
        // The 36 is the 4-byte "WAVE" tag plus the 8-byte fmt chunk header, the 16-byte fmt body
        // and the 8-byte data chunk header.
        writer.Write(36 + dataLength);
        writer.Write("WAVE"u8.ToArray());

        writer.Write("fmt "u8.ToArray());
        writer.Write(16);                  // format chunk length
        writer.Write((short)1);            // PCM
        writer.Write((short)1);            // mono
        writer.Write(RequiredSampleRate);
        writer.Write(RequiredSampleRate * 2);  // sample rate * channels * bytes per sample
        writer.Write((short)2);            // channels * bytes per sample
        writer.Write((short)16);           // bits per sample

        writer.Write("data"u8.ToArray());
        writer.Write(dataLength);
        var bytes = new byte[dataLength];
        Buffer.BlockCopy(samples, 0, bytes, 0, dataLength);
        writer.Write(bytes);
        writer.Flush();

        // The stream is rewound so the reader starts at the header. The writer is left undisposed
        // so the stream stays open.
        stream.Position = 0;
        return stream;
    }
}
