namespace Zenrenor.Core.Library;

/// <summary>
/// The outcome of a <see cref="SidecarMigration.RunAsync"/> pass. We keep a list of successes as
/// well as failures because the operator deserves to see what happened to their folder, and we
/// keep a list of unreadable folders because a folder we could not even list is a folder we could
/// not vouch for being done.
/// </summary>
public sealed record SidecarMigrationReport
{
    /// <summary>The root folder this pass was aimed at.</summary>
    public required string RootFolder { get; init; }

    /// <summary>True when this report describes a dry run and nothing was written.</summary>
    public bool WhatIf { get; init; }

    /// <summary>Every folder we opened, whether or not it turned out to have anything in it.</summary>
    public int Scanned { get; init; }

    /// <summary>Folders that had a sidecar and now have none: the sidecar folded into the header.</summary>
    public int Migrated { get; init; }

    /// <summary>Folders we opened and found nothing in them, so there was nothing to do.</summary>
    public int AlreadyClean { get; init; }

    /// <summary>Folders skipped because their migration had already been done.</summary>
    public int SkippedAlreadyDone { get; init; }

    /// <summary>The folders migrated so far, in the order we wrote. In a dry run: the ones we would have.</summary>
    public IReadOnlyList<string> WouldMigrate { get; init; } = Array.Empty<string>();

    /// <summary>Per-folder failures. A failure marks that folder as not-migrated and does not hide in <see cref="AlreadyClean"/>.</summary>
    public IReadOnlyList<SidecarMigrationFailure> Failures { get; init; } = Array.Empty<SidecarMigrationFailure>();

    /// <summary>Folders whose contents could not be enumerated. Reported, never guessed at.</summary>
    public IReadOnlyList<string> UnreadableFolders { get; init; } = Array.Empty<string>();

    /// <summary>True when the pass stopped early because cancellation was requested.</summary>
    public bool Aborted { get; init; }

    /// <summary>Why a pass stopped early, when it did. <see langword="null"/> otherwise.</summary>
    public string? AbortReason { get; init; }
}

/// <summary>A single folder the migration could not safely convert.</summary>
public sealed record SidecarMigrationFailure
{
    /// <summary>The folder that was left unmigrated.</summary>
    public required string Path { get; init; }

    /// <summary>A short, human-readable reason.</summary>
    public required string Reason { get; init; }
}

/// <summary>A progress tick, raised as each folder is considered rather than after the whole pass.</summary>
public sealed record SidecarMigrationProgress
{
    /// <summary>
    /// Counts so far, at the moment the tick is raised; they only grow over a pass and end equal to
    /// the report's Scanned and Migrated.
    /// </summary>
    public required int Scanned { get; init; }
    /// <summary>
    /// A folder counts here once its sidecar is folded in, or in a dry run once it would have been,
    /// matching the report's list of folders migrated.
    /// </summary>
    public required int Migrated { get; init; }
}

/// <summary>
/// Folds the XMP sidecars beside captures (<c>capture.png.xmp</c> or <c>capture.xmp</c>) into the
/// captures' own XMP packets, so tags, flag, favourite and collections travel inside the file, then
/// removes each sidecar once its capture carries the same facts.
/// </summary>
public static class SidecarMigration
{
    public static SidecarMigrationReport Sweep(
        string rootFolder, string markerPath, bool whatIf, Action<string>? log, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);
        // The marker lists the folders already done, one per line, so a later pass skips them.
        var done = File.Exists(markerPath)
            ? new HashSet<string>(File.ReadAllLines(markerPath), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var migrated = new List<string>();
        var failures = new List<SidecarMigrationFailure>();
        var unreadable = new List<string>();
        int scanned = 0, clean = 0, skipped = 0;
        var pending = new Stack<string>([rootFolder]);

        while (pending.Count > 0)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Report(true, "The pass was cancelled.");
            }
            var folder = pending.Pop();
            string[] sidecars;
            try
            {
                foreach (var child in Directory.EnumerateDirectories(folder))
                {
                    pending.Push(child);
                }
                sidecars = Directory.GetFiles(folder, "*.xmp");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unreadable.Add(folder);
                continue;
            }

            scanned++;
            if (done.Contains(folder))
            {
                skipped++;
                continue;
            }
            if (sidecars.Length == 0)
            {
                clean++;
                continue;
            }

            string? failed = null;
            foreach (var sidecar in sidecars)
            {
                var capture = CaptureFor(sidecar);
                if (capture is null)
                {
                    failed ??= $"{Path.GetFileName(sidecar)} has no capture beside it.";
                    continue;
                }
                if (whatIf) continue;
                try
                {
                    var merged = Merge(CaptureFileTags.ReadAll(capture), CaptureFileTags.Parse(File.ReadAllText(sidecar)));
                    if (!CaptureFileTags.WriteAll(capture, merged))
                    {
                        failed ??= $"{Path.GetFileName(capture)} could not be written.";
                        continue;
                    }
                    File.Delete(sidecar);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
                {
                    failed ??= $"{Path.GetFileName(sidecar)}: {ex.Message}";
                }
            }

            if (failed is not null)
            {
                failures.Add(new SidecarMigrationFailure { Path = folder, Reason = failed });
                log?.Invoke($"Sidecars in {folder} were not all folded in: {failed}");
                continue;
            }
            migrated.Add(folder);
            if (!whatIf)
            {
                File.AppendAllLines(markerPath, [folder]);
            }
        }

        return Report(false, null);

        SidecarMigrationReport Report(bool aborted, string? reason) => new()
        {
            RootFolder = rootFolder,
            WhatIf = whatIf,
            Scanned = scanned,
            Migrated = migrated.Count,
            AlreadyClean = clean,
            SkippedAlreadyDone = skipped,
            WouldMigrate = migrated,
            Failures = failures,
            UnreadableFolders = unreadable,
            Aborted = aborted,
            AbortReason = reason,
        };
    }

    /// <summary><c>a.png.xmp</c> or <c>a.xmp</c> beside <c>a.png</c>; null when there is neither.</summary>
    private static string? CaptureFor(string sidecar)
    {
        var withoutXmp = Path.ChangeExtension(sidecar, null);
        if (CaptureFileTags.Supports(withoutXmp) && File.Exists(withoutXmp)) return withoutXmp;
        var png = withoutXmp + ".png";
        return File.Exists(png) ? png : null;
    }

    /// <summary>What either place says survives: tags and collections are joined, a set flag wins.</summary>
    private static CaptureFileMetadata Merge(CaptureFileMetadata inFile, CaptureFileMetadata sidecar) => new()
    {
        Tags = inFile.Tags.Union(sidecar.Tags, StringComparer.OrdinalIgnoreCase).ToList(),
        Flag = inFile.Flag != ColourFlag.None ? inFile.Flag : sidecar.Flag,
        Favourite = inFile.Favourite || sidecar.Favourite,
        Collections = inFile.Collections.Union(sidecar.Collections, StringComparer.OrdinalIgnoreCase).ToList(),
    };
}
