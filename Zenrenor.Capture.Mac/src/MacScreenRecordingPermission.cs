using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// The Screen Recording privacy grant, through CoreGraphics. macOS only says granted or not, so a
/// marker file remembers that this app has asked once: not granted before asking is
/// NotDetermined, after asking it is Denied.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacScreenRecordingPermission : IScreenRecordingPermission
{
    private static string AskedMarker => AppPaths.Local("screen-recording-asked");

    public string Name => "Screen Recording";

    public ScreenRecordingPermissionStatus Status
    {
        get
        {
            if (CoreGraphics.CGPreflightScreenCaptureAccess()) return ScreenRecordingPermissionStatus.Granted;
            return File.Exists(AskedMarker) ? ScreenRecordingPermissionStatus.Denied : ScreenRecordingPermissionStatus.NotDetermined;
        }
    }

    /// <summary>
    /// Shows the system prompt the first time; later calls only read the answer. A grant takes
    /// effect once the app restarts.
    /// </summary>
    public Task<ScreenRecordingPermissionStatus> RequestAsync(CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var granted = CoreGraphics.CGRequestScreenCaptureAccess();
            RememberAsked();
            return granted ? ScreenRecordingPermissionStatus.Granted : Status;
        }, cancellationToken);

    private static void RememberAsked()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AskedMarker)!);
            File.WriteAllText(AskedMarker, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
