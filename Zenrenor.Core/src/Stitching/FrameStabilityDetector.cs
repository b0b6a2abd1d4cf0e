namespace Zenrenor.Core.Stitching;

/// <summary>
/// Distinguishes settled frames from frames behind an animation.
///
/// <para>
/// A frame is trusted only once enough consecutive frames have identical row hashes, so a snapshot
/// caught mid-animation is not accepted as content.
/// </para>
/// </summary>
public sealed class FrameStabilityDetector
{
    /// <summary>Identical frames required before a frame is trusted.</summary>
    public int RequiredIdenticalFrames { get; init; } = 2;

    private ulong[]? _previous;
    private int _matches;

    public int ConsecutiveMatches => _matches;

    /// <summary>True once this frame repeats the one before it often enough to be committed to.</summary>
    public bool Offer(StitchFrame frame) {
        ArgumentNullException.ThrowIfNull(frame);
        // A copy is kept because the hashes are held until the next offer, after the frame itself
        // may be gone.
        var hashes = frame.CopyRowHashes();
        // A height change is never treated as a match, so a resized window restarts the count at
        // one.
        if (_previous is not null && _previous.Length == hashes.Length && Same(_previous, hashes)) {
            _matches++;
        } else {
            // The current frame counts as its own first match, so with the default of 2 the second
            // identical frame in a row is the first one trusted.
            _matches = 1;
        }
        _previous = hashes;
        return _matches >= RequiredIdenticalFrames;
    }

    public void Reset() {
        _previous = null;
        _matches = 0;
    }

    private static bool Same(ulong[] a, ulong[] b) {
        for (var i = 0; i < a.Length; i++) {
            if (a[i] != b[i]) {
                return false;
            }
        }
        return true;
    }
}
