namespace Zenrenor.Core.Recording;

/// <summary>
/// A recording that must not be transcribed (FEATURE-P4-009).
///
/// The opt-out lives in a <b>sibling file next to the recording</b>, not in a database:
/// a file on disk survives being moved, backed up and restored with the footage it
/// refers to.
///
/// Presence is the whole signal; the contents are only a note for a person who finds it.
/// </summary>
public static class TranscriptionOptOut
{
    /// <summary>The suffix appended to a recording's path to name its marker.</summary>
    public const string MarkerExtension = ".no-transcript";

    // WHY a plain sentence and nothing else: a person who finds this beside a file they were
    // sent has to recognise it without reading a manual, and nothing here is a credential.
    internal const string MarkerText =
        "This recording is opted out of transcription. Delete this file to allow it again.";

    /// <summary>Where a recording's opt-out marker is — pure path join, touches nothing.</summary>
    public static string PathFor(string recordingPath)
    {
        // Null, empty or whitespace paths throw here, so every public member rejects them before
        // touching the disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingPath);
        // The marker name is the whole recording path plus the suffix; for example, clip.mp4
        // becomes clip.mp4.no-transcript.
        return recordingPath + MarkerExtension;
    }

    /// <summary>Whether a recording has opted out: whether its marker file exists.</summary>
    public static bool IsOptedOut(string recordingPath) =>
        File.Exists(PathFor(recordingPath));

    /// <summary>
    /// Set or clear a recording's opt-out. Returns the state that is <i>actually on disk
    /// afterwards</i> — which may differ from what was asked (say, the directory is not
    /// writable), and a caller has to believe the second one.
    /// </summary>
    public static bool Set(string recordingPath, bool optedOut)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingPath);
        var marker = PathFor(recordingPath);
        try
        {
            if (optedOut)
            {
                // Writing overwrites an existing marker, so opting out twice leaves one file.
                File.WriteAllText(marker, MarkerText);
            }
            else if (File.Exists(marker))
            {
                File.Delete(marker);
            }
        }
        catch (IOException)
        {
            // The directory went away, or the volume is read-only, or something holds
            // the name. Not an error to throw at a setting toggle: the honest answer is
            // just what is on disk now, which the readback below gives.
        }
        catch (UnauthorizedAccessException)
        {
            // A place we may not write into: the readback below reports what is on disk.
        }
        // The result is read back from disk rather than taken from optedOut, so a failed write or
        // delete reports the real state.
        return IsOptedOut(recordingPath);
    }
}
