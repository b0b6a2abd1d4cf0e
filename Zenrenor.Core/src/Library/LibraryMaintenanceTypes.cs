using Zenrenor.Core.Captures;

namespace Zenrenor.Core.Library;

/// <summary>Outcome of rebuilding the index from its folder.</summary>
public sealed class ReindexReport
{
    public required string RootFolder { get; init; }
    /// <summary>
    /// This counts every file with an indexed extension, including files that turned out
    /// unreadable.
    /// </summary>
    public long Scanned { get; init; }

    /// <summary>Files that were not in the index and have been added.</summary>
    public int Added { get; init; }

    /// <summary>Files already indexed whose content stamp had changed.</summary>
    public int Updated { get; init; }

    /// <summary>
    /// Files indexed <i>without</i> dimensions because they could not be read — almost always
    /// a cloud-only placeholder. They are not omitted: omitting them would have the next
    /// reconcile add them properly, and report the same capture as both removed and added.
    /// </summary>
    public int SkippedCloudOnly { get; init; }

    /// <summary>
    /// Holds both unreadable files and directories whose listing failed.
    /// </summary>
    public IReadOnlyList<string> Unreadable { get; init; } = [];

    public bool Aborted { get; init; }

    /// <summary>
    /// Why an <see cref="Aborted"/> rebuild stopped without looking at any files. Null when it
    /// scanned; when set, <see cref="Scanned"/> and <see cref="Added"/> are both zero and
    /// meaningless.
    ///
    /// Distinguished from a zero-file scan deliberately: "your capture folder is not there" and
    /// "your capture folder is empty" are different problems with different remedies.
    /// Reported as a field rather than thrown so a caller cannot forget to catch it.
    /// </summary>
    public string? AbortReason { get; init; }

    /// <summary>One plain sentence for the status line.</summary>
    public string Summary => AbortReason
        ?? $"Scanned {Scanned} files: {Added} added, {Updated} updated"
        + (SkippedCloudOnly > 0 ? $", {SkippedCloudOnly} still in the cloud" : "")
        + (Unreadable.Count > 0 ? $", {Unreadable.Count} unreadable" : "") + ".";
}

/// <summary>
/// Reports only the running scanned and added counts. Updated and unreadable counts appear only in
/// the final report.
/// </summary>
public readonly record struct ReindexProgress(long Scanned, int Added);

/// <summary>
/// Outcome of pruning index rows whose files are gone.
///
/// This is a safety report as much as a maintenance one: <see cref="ProtectedByUnreachableVolume"/>
/// is how a library on a drive that has not mounted yet shows that its rows were deliberately
/// kept rather than pruned.
/// </summary>
public sealed class OrphanReport
{
    /// <summary>Every missing row, whether or not it was pruned.</summary>
    public IReadOnlyList<CaptureRecord> Missing { get; init; } = [];

    /// <summary>
    /// The subset of <see cref="Missing"/> that was kept because it lives on a volume that is
    /// itself unreachable. A non-empty list here is not a problem — it is the guard working.
    /// </summary>
    public IReadOnlyList<CaptureRecord> ProtectedByUnreachableVolume { get; init; } = [];

    /// <summary>
    /// Zero on a dry run and on any abort.
    /// </summary>
    public int Removed { get; init; }
    public bool DryRun { get; init; }
    /// <summary>
    /// When the run aborts because every file is missing, Missing and ProtectedByUnreachableVolume
    /// are the same list.
    /// </summary>
    public bool Aborted { get; init; }

    public string? AbortReason { get; init; }
}

/// <summary>
/// What an automatic retention pass decided.
///
/// Captures that a person has flagged, favourited or collected are never candidates, nor are
/// imported ones: retention is about reclaiming space from screenshots nobody has looked at,
/// and an age threshold must not be able to take something that was deliberately kept.
/// </summary>
public sealed class RetentionReport
{
    /// <summary>The oldest a capture may be and survive this pass.</summary>
    public DateTimeOffset Cutoff { get; init; }

    /// <summary>Old enough to go, and neither collected nor imported.</summary>
    public IReadOnlyList<CaptureRecord> Candidates { get; init; } = [];

    /// <summary>Old enough to go, but imported rather than captured here, so kept.</summary>
    public int NotOurs { get; init; }

    /// <summary>
    /// On a completed real run, Deleted plus Failures.Count equals Candidates.Count. On a dry run
    /// it is 0.
    /// </summary>
    public int Deleted { get; init; }
    public bool DryRun { get; init; }

    /// <summary>Each failure says which file, because an undeleted screenshot nobody was told about is data loss by omission.</summary>
    public IReadOnlyList<string> Failures { get; init; } = [];
}

/// <summary>
/// What a thumbnail sweep found and removed.
///
/// A thumbnail pyramid is filed under a *content* stamp: after a move, or an edit, the
/// capture's current stamp names a different file, and the one on disk is garbage that
/// nothing else will ever look at.
/// </summary>
public sealed class ThumbnailSweepReport
{
    /// <summary>Index rows whose current thumbnail key was collected.</summary>
    public int RowsChecked { get; init; }

    /// <summary>Thumbnail pyramids that a current index row still refers to.</summary>
    public int CurrentThumbnails { get; init; }

    /// <summary>Pyramids no capture refers to any more, which were removed.</summary>
    public int Removed { get; init; }
}
