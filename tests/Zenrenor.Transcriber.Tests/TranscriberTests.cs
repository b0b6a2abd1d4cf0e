using System.Text;
using System.Text.Json;
using Zenrenor.Core.Recording;

namespace Zenrenor.Transcriber.Tests;

public class TranscriberTests
{
    /// <summary>Reads the WAV the way the Whisper recogniser does and says how long it was.</summary>
    private sealed class StubRecogniser : ISpeechRecogniser
    {
        public IEnumerable<TranscriptCue> Transcribe(string audioPath)
        {
            using var audio = WaveAudio.ReadAsSixteenKilohertzMono(audioPath);
            // Skips the 44-byte header that the reader's output always starts with, then counts 2
            // bytes per 16-bit mono sample. For example, 16000 samples make 32000 bytes, which is
            // 1 second.
            var seconds = (audio.Length - 44) / 2.0 / WaveAudio.RequiredSampleRate;
            yield return new TranscriptCue(TimeSpan.Zero, TimeSpan.FromSeconds(seconds), "hello there");
        }

        public void Dispose() { }
    }

    private static string Folder() => Directory.CreateTempSubdirectory("tx-").FullName;

    private static byte[] Wav(int rate, short channels, short bits, short[] samples, bool listChunk = false)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // Data is always written as 16-bit values. The bits argument changes only the header
        // fields, which is all the 8-bit case needs.
        var data = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, data, 0, data.Length);
        // The RIFF size field is written as 0, so the reader must locate the chunks without
        // relying on it.
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
        // Byte rate and block align follow from the format. For 48 kHz stereo 16-bit, that is
        // 192000 bytes per second and 4 bytes per frame.
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        // A RIFF chunk of odd size is followed by one pad byte that its size does not count. The
        // reader has to skip that byte to find "data".
        if (listChunk) { w.Write("LIST"u8); w.Write(3); w.Write("abc"u8); w.Write((byte)0); }
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        return stream.ToArray();
    }

    private static short[] Samples(MemoryStream wav)
    {
        // Valid only because the reader writes a canonical 44-byte header, so the samples begin at
        // offset 44.
        var bytes = wav.ToArray()[44..];
        var samples = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
        return samples;
    }

    [Fact]
    public void TranscribesAWavIntoTheResultFile()
    {
        var folder = Folder();
        var audio = Path.Combine(folder, "talk.wav");
        var result = Path.Combine(folder, "out", "result.json");
        File.WriteAllBytes(audio, Wav(16000, 1, 16, new short[16000]));
        var diagnostics = new StringWriter();

        var code = TranscriberProgram.Run(["--audio", audio, "--model", "m.bin", "--out", result], diagnostics, _ => new StubRecogniser());

        Assert.Equal(ExitCodes.Success, code);
        Assert.Equal("", diagnostics.ToString());
        var cue = JsonDocument.Parse(File.ReadAllText(result)).RootElement.EnumerateArray().Single();
        Assert.Equal(TimeSpan.FromSeconds(1).Ticks, cue.GetProperty("End").GetInt64());
        Assert.Equal("hello there", cue.GetProperty("Text").GetString());
        // Only the result may remain, so any staging file must already be renamed or removed.
        Assert.Equal([result], Directory.GetFiles(Path.Combine(folder, "out"))); // no staging file left behind
    }

    [Theory]
    [InlineData("no arguments", ExitCodes.BadArguments, "--audio is required")]
    [InlineData("missing value", ExitCodes.BadArguments, "--out was given without a value")]
    [InlineData("repeated", ExitCodes.BadArguments, "--model was given more than once")]
    [InlineData("unknown", ExitCodes.BadArguments, "--Audio is not an option")]
    [InlineData("audio gone", ExitCodes.AudioMissing, "not there any more")]
    [InlineData("model missing", ExitCodes.ModelMissing, "no speech model installed")]
    [InlineData("model unloadable", ExitCodes.EngineUnavailable, "cannot run a speech model")]
    [InlineData("8-bit audio", ExitCodes.RecognitionFailed, "could not be transcribed")]
    [InlineData("unwritable", ExitCodes.WriteFailed, "could not be saved")]
    public void FailuresMapToTheirExitCodesAndWriteNothing(string scenario, int expected, string said)
    {
        var folder = Folder();
        var audio = Path.Combine(folder, "talk.wav");
        var model = Path.Combine(folder, "ggml-tiny.bin");
        var result = Path.Combine(folder, "result.json");
        // 1600 samples is 0.1 s at 16 kHz.
        File.WriteAllBytes(audio, Wav(16000, 1, 16, new short[1600]));
        Func<string, ISpeechRecogniser> open = _ => new StubRecogniser();
        string[] args = ["--audio", audio, "--model", model, "--out", result];

        switch (scenario)
        {
            case "no arguments": args = []; break;
            case "missing value": args = ["--audio", audio, "--model", model, "--out"]; break;
            case "repeated": args = [.. args, "--model", model]; break;
            case "unknown": args = ["--Audio", audio]; break;
            case "audio gone": File.Delete(audio); break;
            // Uses the real recogniser with a model path that does not exist.
            case "model missing": open = LocalSpeechRecogniser.Open; break;
            case "model unloadable": File.WriteAllText(model, "not a model"); open = LocalSpeechRecogniser.Open; break;
            case "8-bit audio": File.WriteAllBytes(audio, Wav(16000, 1, 8, new short[800])); break;
            case "unwritable":
                // A plain file takes the place of the output folder, so creating the result under
                // it fails.
                File.WriteAllText(Path.Combine(folder, "file"), "");
                result = Path.Combine(folder, "file", "result.json");
                // The --out value is the last argument.
                args[^1] = result;
                break;
        }

        var diagnostics = new StringWriter();
        var code = TranscriberProgram.Run(args, diagnostics, open);

        Assert.Equal(expected, code);
        Assert.Contains(said, diagnostics.ToString());
        Assert.False(File.Exists(result));
        // A failure must leave neither a result nor a staging file.
        Assert.DoesNotContain(Directory.GetFiles(folder), f => f.Contains(".tmp-"));
    }

    [Fact]
    public void WavReadingDownmixesAndResamplesToSixteenKilohertzMono()
    {
        var path = Path.Combine(Folder(), "stereo.wav");
        // 48 kHz stereo, left 1000 and right 3000, with a LIST chunk between fmt and data.
        File.WriteAllBytes(path, Wav(48000, 2, 16, Enumerable.Repeat(new short[] { 1000, 3000 }, 4800).SelectMany(s => s).ToArray(), listChunk: true));

        using var wav = WaveAudio.ReadAsSixteenKilohertzMono(path);
        var header = wav.ToArray();

        Assert.Equal("RIFFWAVEfmt ", Encoding.ASCII.GetString(header, 0, 4) + Encoding.ASCII.GetString(header, 8, 8));
        // Offset 22 holds the channel count and offset 24 the sample rate in a canonical header.
        Assert.Equal(1, BitConverter.ToInt16(header, 22));
        Assert.Equal(16000, BitConverter.ToInt32(header, 24));
        var samples = Samples(wav);
        Assert.Equal(1600, samples.Length);
        Assert.All(samples, s => Assert.Equal(2000, s));
    }

    [Fact]
    public void WavReadingInterpolatesLowerRatesUp()
    {
        var path = Path.Combine(Folder(), "low.wav");
        File.WriteAllBytes(path, Wav(8000, 1, 16, [0, 100, 200]));

        using var wav = WaveAudio.ReadAsSixteenKilohertzMono(path);

        // Doubling 8 kHz puts a midpoint between neighbours. The last sample has no successor, so
        // it is repeated.
        Assert.Equal([0, 50, 100, 150, 200, 200], Samples(wav));
    }
}
