namespace Zenrenor.Core.Storage;

using Zenrenor.Core.Captures;
using SkiaSharp;

/// <summary>
/// Files every capture into year/month folders under the library root, with a name built from
/// a filename template, so the library stays sorted and searchable in Explorer.
/// </summary>
public sealed class CaptureStore
{
    public CaptureStore(string rootFolder) => RootFolder = rootFolder;

    /// <summary>The library folder.</summary>
    public string RootFolder { get; }

    /// <summary>Replaces the default writer. Unit tests need this to force a write failure.</summary>
    internal Action<Stream, SKData>? WriteOverride { get; set; }

    /// <summary>Opens the staging file. Unit tests use this to make an open fail.</summary>
    internal Func<string, Stream>? OpenWriteOverride { get; set; }

    /// <summary>The folder a capture taken at <paramref name="when"/> belongs in.</summary>
    public string FolderFor(DateTimeOffset when)
    {
        // Filed by local time, so a capture at 23:30 UTC on 31 December may land in January of the
        // next year in a zone east of UTC.
        var local = when.ToLocalTime();
        return Path.Combine(RootFolder, local.ToString("yyyy"), local.ToString("MM"));
    }

    private int _counter;
    private readonly object _counterGate = new();

    /// <summary>
    /// Writes atomically (temp file + move) so a crash mid-write can never leave a half-written,
    /// corrupt PNG in the library.
    /// </summary>
    public StoredCapture Save(SKBitmap bitmap, CaptureMetadata metadata, string? template = null)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(metadata);

        var folder = FolderFor(metadata.CreatedUtc);
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // RootFolder is the user's own save location, so a network share that has dropped
            // or a removable drive unplugged surfaces here as an unfriendly Win32 message. Say what is
            // actually wrong and what to do, and tell them the capture itself is unharmed.
            throw new IOException(
                $"The capture could not be saved because the save location \"{RootFolder}\" cannot be reached. " +
                "The usual cause is a network drive that has disconnected or a removable drive that has been unplugged. " +
                "The capture is still in memory, so choose somewhere else to save it or reconnect the drive.", e);
        }

        int sequence;
        lock (_counterGate)
        {
            // The counter is per instance and only goes up. Two stores on one folder can hand out
            // the same sequence, and MakeUnique handles that clash.
            sequence = ++_counter;
        }

        // Without a template, names follow "{date}_{time}_{app}".
        var baseName = FilenameTemplate.Expand(
            template ?? "{date}_{time}_{app}", metadata, sequence);

        // Always PNG, so the saved capture is lossless.
        using var image = SKImage.FromBitmap(bitmap)
            ?? throw new IOException(
                $"The capture could not be prepared for saving ({bitmap.Width}x{bitmap.Height}).");
        // PNG is lossless, so quality 100 has no effect on the result.
        using var encoded = image.Encode(SKEncodedImageFormat.Png, quality: 100)
            ?? throw new IOException("The capture could not be encoded as a PNG.");
        // 96 DPI is the unmarked default; only a higher capture DPI is stamped into the PNG.
        using var density = metadata.Dpi > 96
            ? SKData.CreateCopy(PngDensity.Stamp(encoded.ToArray(), metadata.Dpi))
            : null;
        var data = density ?? encoded;

        var location = WriteToUniquePath(folder, baseName, data);
        // Checks the final file as well as the staged one, so a move across volumes that was cut
        // short is also caught.
        var saved = new FileInfo(location).Length;
        if (saved != data.Size)
        {
            TryDelete(location);
            throw new IOException(
                $"The capture was written to \"{location}\" as {saved:N0} bytes and should be {data.Size:N0}. " +
                "It is truncated, so it has not been saved. " +
                "The usual cause is a full disk.");
        }

        // Only once the capture is known to be whole is the debris of earlier failed writes cleared out.
        SweepStalePartials(folder);

        if (saved == 0)
        {
            TryDelete(location);
            throw new IOException(
                $"The capture was written to \"{location}\" and the file is empty, so it has not been saved.");
        }

        return new StoredCapture { Path = location, Metadata = metadata, Bytes = saved };
    }

    /// <summary>
    /// Writes the capture to a staging file, checks its length, then moves it onto a name nothing
    /// else holds.
    ///
    /// <para>The file never exists part-finished under its own name, so a crash mid-write leaves a
    /// <see cref="SweepStalePartials"/> straggler rather than a corrupt capture sitting in the
    /// library. The staging file is opened with <see cref="FileShare.None"/> so nothing reads it
    /// while it is being written.</para>
    /// </summary>
    private string WriteToUniquePath(string folder, string baseName, SKData data)
    {
        // The staging name folds in a GUID, so several captures with the same name cannot collide.
        var staged = Path.Combine(folder, $"{baseName}.{Guid.NewGuid():N}.partial");
        var destination = Path.Combine(folder, baseName + ".png");

        try
        {
            // CreateNew fails if the staged name exists, rather than overwriting it.
            using (var output = OpenWriteOverride?.Invoke(staged)
                ?? new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    81920, useAsync: false))
            {
                if (WriteOverride is not null)
                {
                    WriteOverride(output, data);
                }
                else
                {
                    data.SaveTo(output);
                }

                if (output is FileStream handle)
                {
                    // The flush reaches the disk before the move, so the name never points at
                    // unwritten data after a power loss. A test stream that is not a FileStream
                    // skips this.
                    handle.Flush(flushToDisk: true);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TryDelete(staged);

            // Name the destination, and say that nothing is left behind.
            throw new IOException(
                $"The capture could not be saved to \"{destination}\": {e.Message} " +
                "The partial file has been removed, so nothing half-written is left in the library.", e);
        }

        var written = new FileInfo(staged).Length;
        // An empty write is reported separately, because zero of zero bytes would pass the size
        // check.
        if (written != data.Size || written == 0)
        {
            TryDelete(staged);
            throw new IOException(written == 0
                ? $"The capture was written to \"{destination}\" and the file is empty, so it has not been saved."
                : $"The capture was written to \"{destination}\" as {written:N0} bytes and should be {data.Size:N0}. " +
                  "It is truncated, so it has not been saved. " +
                  "The usual cause is a full disk.");
        }

        // Move onto a name nobody took. Another writer can take the name between MakeUnique and the
        // move, so a move that meets an existing file falls back to the next free name rather than
        // overwriting it.
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                // Runs afresh on each attempt, since the name chosen last time may now be taken.
                var target = FilenameTemplate.MakeUnique(folder, baseName, ".png");
                try
                {
                    File.Move(staged, target);
                    return target;
                }
                catch (IOException) when (attempt < 3 && File.Exists(target))
                {
                    // Somebody took this name between MakeUnique and the move. Pick another.
                    continue;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw new IOException(
                        $"The capture was written but could not be put in place at \"{target}\": {e.Message} " +
                        "Nothing half-written has been left in the library.", e);
                }
            }
        }
        catch
        {
            TryDelete(staged);
            throw;
        }
    }

    /// <summary>
    /// Removes our own write-staging files, older than an hour, that a failed write left behind,
    /// so they cannot accumulate.
    ///
    /// Restricted to OUR pattern — names ending in .partial — because the
    /// library also holds files dropped in by other programs, and deleting one of those is
    /// unrecoverable. It is only called once the current capture has been written and verified.
    /// </summary>
    private static void SweepStalePartials(string folder)
    {
        try
        {
            // The one-hour margin leaves alone a .partial that another save is still writing right
            // now.
            var cutoff = DateTime.UtcNow.AddHours(-1);
            foreach (var file in Directory.EnumerateFiles(folder, "*.partial"))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A listing failure must never fail the save that has otherwise succeeded.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // The existence check keeps a missing file, the usual case, from reaching Delete.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Best effort. This is mostly invoked while another failure is propagating, and a
            // cleanup fault thrown from inside a catch block would replace the original exception.
            // A leftover .partial is harmless — SweepStalePartials removes it after the hour.
        }
    }

    /// <summary>
    /// Where captures go by default: the Documents library when migration has not completed and it
    /// still holds files, otherwise the captures folder.
    /// </summary>
    public static string DefaultRootFolder()
    {
        if (AppPaths.MigrationComplete)
        {
            return AppPaths.Captures();
        }

        var documents = AppPaths.Documents();
        // Both the Documents library and the captures folder are roots that MigrationComplete can
        // send elsewhere. An empty or missing Documents root is abandoned for the captures folder.
        if (!HasAnyFiles(documents))
        {
            return AppPaths.Captures();
        }

        return documents;
    }

    /// <summary>Whether there is anything to keep, without waiting for a whole-tree count.</summary>
    private static bool HasAnyFiles(string folder)
    {
        try
        {
            // Any stops at the first file found, so a large tree is not counted in full.
            return Directory.Exists(folder)
                && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If we cannot look we cannot move: keep the recorded Documents root rather than abandon
            // a library we could not see.
            return true;
        }
    }

    /// <summary>
    /// The local folder used when the configured save root cannot be used at all.
    /// </summary>
    public static string LocalFallbackRootFolder() => AppPaths.Local("Rescued captures");
}
