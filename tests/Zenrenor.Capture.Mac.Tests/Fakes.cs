using Zenrenor.Capture.Mac.Native;

namespace Zenrenor.Capture.Mac.Tests;

/// <summary>
/// The status is fixed. Requests are counted but never change the answer.
/// </summary>
internal sealed class FakePermission(ScreenRecordingPermissionStatus status) : IScreenRecordingPermission
{
    public int Requests { get; private set; }

    public string Name => "Screen Recording";

    public ScreenRecordingPermissionStatus Status => status;

    public Task<ScreenRecordingPermissionStatus> RequestAsync(CancellationToken cancellationToken = default)
    {
        Requests++;
        return Task.FromResult(status);
    }
}

/// <summary>Stands in for ScreenCaptureKit: every grab answers with the given failure.</summary>
internal sealed class FailingCore(ScreenCaptureKitGrab answer) : IScreenCaptureKitCore
{
    public const string Domain = "com.apple.ScreenCaptureKit.SCStreamErrorDomain";

    public int Grabs { get; private set; }

    public bool Present => true;

    /// <summary>
    /// Reports the ScreenCaptureKit error domain, so failures read as coming from ScreenCaptureKit.
    /// </summary>
    public string? ErrorDomain => Domain;

    /// <summary>
    /// Display and window grabs share one counter, so a test sees every attempt made.
    /// </summary>
    public ScreenCaptureKitGrab Display(uint displayId, CGRect? sourcePoints, int width, int height, bool showsCursor)
    {
        Grabs++;
        return answer;
    }

    public ScreenCaptureKitGrab Window(uint windowId, int width, int height, bool showsCursor)
    {
        Grabs++;
        return answer;
    }
}
