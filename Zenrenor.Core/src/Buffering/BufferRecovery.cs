using Zenrenor.Core.Captures;
using Zenrenor.Core.Library;
using Zenrenor.Core.Storage;

namespace Zenrenor.Core.Buffering;

/// <summary>
/// What came out of a recovery — how many frames were asked for, how many
/// made it to disk, and why the rest did not.
/// </summary>
public sealed record BufferRecoveryReport
{
    public required int FramesOffered { get; init; }

    public required int Saved { get; init; }

    /// <summary>The captures that made it, in playback order.</summary>
    public IReadOnlyList<StoredCapture> Captures { get; init; } = Array.Empty<StoredCapture>();

    /// <summary>One line per frame that could not be saved. Empty on a clean run.</summary>
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True whenever at least one frame was saved, even if others failed.
    /// </summary>
    public bool AnythingRecovered => Saved > 0;

    /// <summary>
    /// Saved is counted only when there are failures. Two failures out of five gives "3 of 5 frames
    /// recovered. 2 could not be saved."
    /// </summary>
    public string Summary => FramesOffered == 0
        ? "There was nothing in the buffer to recover."
        : Failures.Count == 0
            ? $"{Saved} frame{(Saved == 1 ? "" : "s")} recovered and saved."
            : $"{Saved} of {FramesOffered} frames recovered. {Failures.Count} could not be saved.";
}

/// <summary>
/// Writes buffered frames out as ordinary captures.
///
/// Each frame becomes its own capture rather than one combined capture,
/// because that is what the rolling buffer held — a run of separate
/// captures.
///
/// A frame that cannot be read or saved is reported and skipped, never
/// fatal: losing one frame is not a reason to abandon the rest.
/// </summary>
public static class BufferRecovery
{
    /// <summary>
    /// Decodes <paramref name="frames"/>, files each one through
    /// <paramref name="store"/>, and records it in <paramref name="index"/>
    /// when one is supplied.
    /// </summary>
    /// <param name="frames">What to recover, typically the live buffer.</param>
    /// <param name="store">Where the recovered captures are saved.</param>
    /// <param name="index">Optional; when null nothing is indexed.</param>
    public static BufferRecoveryReport Save(
        IReadOnlyList<BufferedFrame> frames,
        CaptureStore store,
        LibraryIndex? index = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(store);

        // An empty buffer returns at once with no failures, and Summary says there was nothing to
        // recover.
        if (frames.Count == 0)
        {
            return new BufferRecoveryReport { FramesOffered = 0, Saved = 0 };
        }

        var stored = new List<StoredCapture>(frames.Count);
        var failures = new List<string>();

        foreach (var frame in frames)
        {
            // Cancellation throws instead of returning a partial report. Frames already saved stay
            // on disk.
            cancellationToken.ThrowIfCancellationRequested();

            // The decoded bitmap is disposed at the end of each iteration, so only one frame's
            // pixels are held at a time.
            using var bitmap = frame.Decode();
            if (bitmap is null)
            {
                // The frame is named by its local capture time, since it has no path.
                failures.Add($"A frame from {frame.CapturedUtc.ToLocalTime():HH:mm:ss} could not be read.");
                continue;
            }

            try
            {
                // The metadata is the frame's, not recovery's: when it was
                // taken and what was on screen, which is what lets it take
                // its place at the right moment in the timeline.
                var metadata = new CaptureMetadata
                {
                    CreatedUtc = frame.CapturedUtc,
                    Mode = CaptureMode.TimeLapse,
                    Width = bitmap.Width,
                    Height = bitmap.Height,
                    SourceApplication = "Rolling buffer",
                    WindowTitle = $"Recovered {frame.CapturedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
                    CaptureBackend = nameof(RollingFrameBuffer),
                };

                // If indexing throws after this save, the capture stays on disk and is counted in
                // the report.
                var saved = store.Save(bitmap, metadata);
                stored.Add(saved);
                // Without an index the capture is saved but never listed.
                index?.Upsert(CaptureRecord.FromCapture(saved.Path, metadata, saved.Bytes));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(ex.Message);
            }
        }

        return new BufferRecoveryReport
        {
            FramesOffered = frames.Count,
            Saved = stored.Count,
            Captures = stored,
            Failures = failures,
        };
    }
}
