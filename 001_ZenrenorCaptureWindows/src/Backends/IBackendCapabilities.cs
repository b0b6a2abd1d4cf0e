namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// What a backend can tell the <see cref="CaptureBackendChain"/> beyond the capture itself: whether it
/// captures single windows at all, and whether its last failure is worth retrying.
/// </summary>
internal interface IBackendCapabilities
{
    bool CanCaptureWindows { get; }

    /// <summary>Whether the last failed capture looks like something that will be possible a moment from now.</summary>
    bool LastFailureWasTransient { get; }
}
