namespace Zenrenor.Transcriber;

/// <summary>
/// The transcriber's entrypoint. Everything it does lives in <see cref="TranscriberProgram.Run"/>, so
/// this file only wires the real console and the real Whisper-backed recogniser into it.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Passing Open as a delegate lets Run be given a different recogniser opener.
        return TranscriberProgram.Run(args, Console.Error, LocalSpeechRecogniser.Open);
    }
}
