using Zenrenor.Core.Captures;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Classifies a capture-time failure the backends only partly understand: why a DXGI acquire
/// failed, whether a display that was listed is now gone, or whether the session is locked.
/// </summary>
/// <remarks>
/// The detection is deliberately *after* the fact: the capture is tried first and the failure is
/// then classified by asking *whether the session is locked*.
/// </remarks>
internal static class BackendFailures
{
    /// <summary>
    /// The warning shown when a capture cannot happen *because* the session is locked - the
    /// cause the user can act on.
    /// </summary>
    internal const string ScreenLockedMessage =
        "Your screen is locked, so there is nothing to capture. Unlock the machine and try again.";

    /// <summary>
    /// Classifies an unexpected capture-time failure, consulting the session state. When the
    /// session state is already known, call the <c>bool locked</c> overload instead and skip the query.
    /// </summary>
    public static CaptureResult Unclassified(string detail) => Unclassified(detail, WindowsCapturePlatform.IsSessionLocked());

    /// <summary>
    /// Classifies an unexpected capture-time failure given a known session state. When the
    /// session is locked, names the lock instead of reporting a backend failure.
    /// </summary>
    internal static CaptureResult Unclassified(string detail, bool locked) =>
        locked
            ? CaptureResult.Fail(CaptureFailure.TransientlyUnavailable, ScreenLockedMessage)
            : CaptureResult.Fail(CaptureFailure.BackendFailure, detail);

    /// <summary>
    /// Classifies a vanished target: the display is genuinely gone (<see cref="CaptureFailure.TargetGone"/>),
    /// unless the session is locked - which is why it was.
    /// </summary>
    public static CaptureResult TargetGone(string detail) =>
        WindowsCapturePlatform.IsSessionLocked()
            ? CaptureResult.Fail(CaptureFailure.TransientlyUnavailable, ScreenLockedMessage)
            : CaptureResult.Fail(CaptureFailure.TargetGone, detail);
}
