using System.Text.Json;
using Zenrenor.Core.Recording;

namespace Zenrenor.Transcriber;

/// <summary>
/// Writes the result document: a JSON array of cue objects with the fields <c>Start</c>,
/// <c>End</c> (in ticks) and <c>Text</c>.
///
/// The whole result is staged to a temporary sibling file and only moved over the destination name
/// once it has been written completely, so a half-written transcript never carries the result's name.
/// </summary>
internal static class TranscriptResultWriter
{
    /// <summary>
    /// Writes every cue the sequence produces and reports how many that was. Cues are written as
    /// the sequence produces them rather than being held whole first.
    /// </summary>
    public static int Write(string resultPath, IEnumerable<TranscriptCue> cues)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resultPath);
        ArgumentNullException.ThrowIfNull(cues);

        // The full path gives even a bare file name a folder. GetDirectoryName returns null only
        // for a root.
        var destination = Path.GetFullPath(resultPath);
        var folder = Path.GetDirectoryName(destination);
        if (folder is null)
        {
            throw new IOException($"The result path has no folder to write into: {resultPath}");
        }
        // This creates any missing folders and does nothing if they already exist.
        Directory.CreateDirectory(folder);

        // The temporary name is in the destination's own folder, so the move below is a rename rather
        // than a copy across volumes.
        var staging = Path.Combine(folder, Path.GetFileName(destination) + ".tmp-" + Guid.NewGuid().ToString("N"));

        var written = 0;

        try
        {
            // With CreateNew, opening fails instead of overwriting if the staging name happens to
            // exist.
            using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var cue in cues)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("Start", cue.Start.Ticks);
                    writer.WriteNumber("End", cue.End.Ticks);
                    writer.WriteString("Text", cue.Text ?? string.Empty);
                    writer.WriteEndObject();
                    // A cue is counted only after its object has been written in full.
                    written++;
                }
                // An empty cue sequence still produces "[]", and that file is moved into place as
                // a result.
                writer.WriteEndArray();
                // The flush has to happen before the stream closes, so the move sees the whole
                // array.
                writer.Flush();
            }

            // Overwrite: a transcriber that is run with the same --out twice replaces the result
            // rather than refusing.
            File.Move(staging, destination, overwrite: true);
            return written;
        }
        catch (Exception)
        {
            // This also covers failures thrown while enumerating the cues. The rethrow keeps the
            // original exception type so that Run can map it.
            Discard(staging);
            throw;
        }
    }

    private static void Discard(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // The original failure is what gets reported; a leftover temporary file does not change it.
        }
    }
}
