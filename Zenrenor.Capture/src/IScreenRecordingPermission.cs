namespace Zenrenor.Capture;

/// <summary>
/// The OS-level right to record the screen, where one exists. Platforms that do not gate
/// recording report <see cref="ScreenRecordingPermissionStatus.NotRequired"/>.
/// </summary>
public interface IScreenRecordingPermission
{
    string Name { get; }

    ScreenRecordingPermissionStatus Status { get; }

    /// <summary>
    /// Asking can still leave the status NotDetermined if the user never answers.
    /// </summary>
    Task<ScreenRecordingPermissionStatus> RequestAsync(CancellationToken cancellationToken = default);
}

public enum ScreenRecordingPermissionStatus
{
    /// <summary>This backend has no such permission at all.</summary>
    NotRequired,

    /// <summary>
    /// Never asked, or asked and never answered.
    /// </summary>
    NotDetermined,

    /// <summary>
    /// NotRequired and Granted both allow capture. Only Denied and NotDetermined block it.
    /// </summary>
    Granted,

    Denied,
}
