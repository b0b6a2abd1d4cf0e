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
