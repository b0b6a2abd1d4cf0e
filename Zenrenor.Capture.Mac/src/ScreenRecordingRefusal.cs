using Zenrenor.Core.Captures;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// Refuses a capture before any pixel is asked for when Screen Recording permission is missing.
/// Without it macOS returns the desktop with every other window missing, which would otherwise be
/// saved as if it were the capture.
///
/// The permission request is fire-and-forget, so the capture pipeline is not held behind a system
/// dialogue.
/// </summary>
internal static class ScreenRecordingRefusal
{
    internal static CaptureResult? For(IScreenRecordingPermission permission)
    {
        // Null means no refusal, and the capture goes ahead.
        switch (permission.Status)
        {
            case ScreenRecordingPermissionStatus.Denied:
                // The request is not awaited. The refusal is returned at once, whatever the
                // request later does.
                _ = permission.RequestAsync();
                return CaptureResult.Fail(
                    CaptureFailure.PermissionDenied,
                    "ScreenSnip does not have Screen Recording permission, so macOS would return the desktop with every " +
                    "window missing rather than what you asked for. Grant it in System Settings > Privacy & Security > " +
                    "Screen Recording, then restart the application.");

            case ScreenRecordingPermissionStatus.NotDetermined:
                // Nothing has been asked yet, so the request is raised on the first capture attempted.
                _ = permission.RequestAsync();
                return CaptureResult.Fail(
                    CaptureFailure.PermissionDenied,
                    "ScreenSnip has asked macOS for Screen Recording permission. Allow it (or switch it on in System " +
                    "Settings > Privacy & Security > Screen Recording), then quit and reopen ScreenSnip. Until then " +
                    "macOS only shows it a blank desktop.");

            // Any other status proceeds to capture.
            default:
                return null;
        }
    }
}
