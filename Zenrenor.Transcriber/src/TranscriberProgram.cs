namespace Zenrenor.Transcriber;

/// <summary>
/// What the transcriber maps each of its failures onto, and the exit code it returns.
///
/// 0 means a transcript was written, a non-zero code means it was not. The recogniser is passed in,
/// so the mapping from failure to code can be exercised without a speech model.
/// </summary>
internal static class TranscriberProgram
{
    /// <summary>
    /// Parses the command line, transcribes, and writes the result file.
    ///
    /// <paramref name="diagnostics"/> only ever receives one plain-language line per failure; exception
    /// texts and stack traces are not forwarded to it.
    ///
    /// Exit code 8 means the recogniser finished without raising any failure, yet the result file is
    /// still missing.
    /// </summary>
    public static int Run(
        IReadOnlyList<string> args,
        TextWriter diagnostics,
        Func<string, ISpeechRecogniser> openRecogniser)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(openRecogniser);

        if (!TranscriberArguments.TryParse(args, out var arguments, out var problem))
        {
            diagnostics.WriteLine(problem);
            return ExitCodes.BadArguments;
        }

        // This runs before the opener is called, so a missing recording never causes a model to be
        // loaded.
        if (!File.Exists(arguments.AudioPath))
        {
            diagnostics.WriteLine("The audio file to transcribe is not there any more.");
            return ExitCodes.AudioMissing;
        }

        try
        {
            // The using disposes the recogniser before any catch below runs, including when it
            // fails partway through.
            using var recogniser = openRecogniser(arguments.ModelPath);
            // Transcribe is lazy, so recognition and audio-reading failures surface from inside
            // Write, not from the Transcribe call.
            TranscriptResultWriter.Write(arguments.ResultPath, recogniser.Transcribe(arguments.AudioPath));
        }
        catch (SpeechModelMissingException)
        {
            diagnostics.WriteLine("There is no speech model installed, so this recording cannot be transcribed yet.");
            return ExitCodes.ModelMissing;
        }
        catch (SpeechEngineUnavailableException)
        {
            diagnostics.WriteLine("This version of ScreenSnip cannot run a speech model yet.");
            return ExitCodes.EngineUnavailable;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            diagnostics.WriteLine("The transcript could not be saved.");
            return ExitCodes.WriteFailed;
        }
        catch (Exception)
        {
            // A Whisper failure can surface as any exception type, and whatever text is attached to
            // it is not something to show a person.
            diagnostics.WriteLine("The recording could not be transcribed.");
            // A malformed WAV raises InvalidDataException, which is not an IOException, so it is
            // reported here.
            return ExitCodes.RecognitionFailed;
        }

        // A recogniser that returns without raising anything must still be caught here: the result
        // file is what counts, not the absence of a failure.
        if (!File.Exists(arguments.ResultPath))
        {
            diagnostics.WriteLine("The transcript was not saved.");
            return ExitCodes.NothingWritten;
        }

        return ExitCodes.Success;
    }
}
