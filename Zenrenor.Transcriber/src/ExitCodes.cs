namespace Zenrenor.Transcriber;

/// <summary>
/// What exit codes the transcriber sets.
///
/// <see cref="Success"/> exactly when a result file was written in full. Every other value means the
/// process finished without writing one: the result is staged to a temporary sibling of the
/// destination and only moved over the destination name once it has been written completely, and
/// the command line is parsed and the source audio checked before any speech engine is asked to load.
///
/// The non-zero meanings below exist only to say why nothing was written.
/// </summary>
internal static class ExitCodes
{
    /// <summary>A result file was written in full.</summary>
    public const int Success = 0;

    /// <summary>The command line is missing, repeated, or names an option this transcriber does not know.</summary>
    public const int BadArguments = 2;

    /// <summary>The recording to transcribe is no longer there.</summary>
    public const int AudioMissing = 3;

    /// <summary>There is no speech model installed.</summary>
    public const int ModelMissing = 4;

    /// <summary>The speech model is installed but cannot be loaded on this machine.</summary>
    public const int EngineUnavailable = 5;

    /// <summary>The speech model ran but could not transcribe the recording. Its cause is not reported.</summary>
    public const int RecognitionFailed = 6;

    /// <summary>The transcript could not be written.</summary>
    public const int WriteFailed = 7;

    /// <summary>
    /// The transcriber returned normally but the result file was not left behind.
    /// </summary>
    public const int NothingWritten = 8;
}
