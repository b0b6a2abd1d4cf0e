namespace Zenrenor.Core.Recording.Transcription;

/// <summary>
/// Named scratch space for one transcription, and the path of the WAV it decodes.
///
/// A scratch directory, never a path named after the recording: a guessable
/// transient file is exactly what a planted file or a symlink race is made of.
/// </summary>
/// <remarks>
/// The WAV is deleted once the sidecar has finished with it, success or not.
/// It is a decoded copy of the user's own recording, and has no business lingering
/// after it has served its purpose.
/// </remarks>
public sealed class TranscriptionScratch
{
    /// <summary>
    /// The process-wide scratch space used when nothing overrides it.
    ///
    /// Static-initialized, so the sweep below runs exactly once per process.
    /// </summary>
    public static TranscriptionScratch Shared { get; } = Create();

    private readonly string _folder;

    /// <summary>The extension the transcription model reads.</summary>
    public const string Extension = ".wav";

    /// <summary>
    /// Scratch space rooted at <paramref name="folder"/>, or at
    /// <see cref="AppPaths.Scratch"/> when none is given.
    /// </summary>
    public TranscriptionScratch(string? folder = null)
    {
        // An explicit folder wins even when empty; only null falls back to the app scratch
        // location.
        _folder = folder ?? AppPaths.Scratch("transcription");
    }

    /// <summary>
    /// Scratch space rooted at <paramref name="folder"/>, swept of whatever a crashed
    /// run left behind at construction and again on process exit.
    /// </summary>
    public static TranscriptionScratch Create(string? folder = null)
    {
        var scratch = new TranscriptionScratch(folder);
        // Sweeping at construction clears WAVs a crashed earlier run left behind before any new
        // path is handed out.
        scratch.Sweep();
        // The handler captures this instance, so every Create call adds one more exit sweep that
        // lasts for the life of the process.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => scratch.Sweep();
        return scratch;
    }

    /// <summary>The scratch directory in use.</summary>
    public string Folder => _folder;

    /// <summary>
    /// The next WAV path, unique and not yet existing.
    ///
    /// Invariant: the path is fresh on every call. Reusing one would let a
    /// transcription deleted late destroy the next one's input mid-read.
    /// </summary>
    public string NextPath()
    {
        // Created on every call because a sweep or the user may have removed the directory since
        // the last path was issued.
        Directory.CreateDirectory(_folder);
        // A new GUID in "N" form, 32 hex digits with no dashes, so the name cannot be predicted
        // from the recording or reused between calls.
        return Path.Combine(_folder, $"transcribe-{Guid.NewGuid():N}{Extension}");
    }

    /// <summary>Whatever is currently in the scratch directory. Empty when there is none — never an exception.</summary>
    public IReadOnlyList<string> Existing()
    {
        // Only checks that the directory exists; a directory removed between the check and the
        // listing can still throw.
        return !Directory.Exists(_folder) ? [] : Directory.GetFiles(_folder);
    }

    /// <summary>
    /// Deletes every file in the scratch directory.
    ///
    /// Invariant: best-effort. A file that cannot be removed now is simply tried
    /// again on the next sweep.
    /// </summary>
    public void Sweep()
    {
        if (!Directory.Exists(_folder))
        {
            return;
        }

        // Lists files only; subdirectories and their contents are left alone.
        foreach (var path in Directory.GetFiles(_folder))
        {
            TryDelete(path);
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed; any other exception from File.Delete still
    /// propagates to the sweep's caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Held open by the sidecar, or otherwise not ours to remove right now —
            // the next Sweep will get it.
        }
    }
}
