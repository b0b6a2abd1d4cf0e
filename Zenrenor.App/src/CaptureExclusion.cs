using Avalonia;
using Avalonia.Controls;
using Zenrenor.App.Editor;
using Zenrenor.App.Services;

namespace Zenrenor.App;

// Keeps Zenrenor's own windows out of every capture. The single exception is the editor, which may be
// readmitted when the user allows it on the beta channel.
public static class CaptureExclusion
{
    private static Action<Window>? _exclude;
    private static bool _installed;

    // Own-capture is only available when the release policy names the `beta` update channel.
    // Any other channel leaves every Zenrenor window excluded.
    public static bool EditorCaptureAvailable(SnapShell shell) =>
        string.Equals(shell.Policy.UpdateChannel, "beta", StringComparison.OrdinalIgnoreCase);

    // The editor opts in to capture through ReadmitFromCapture when own-capture is available and
    // allowed in the settings; every other window is excluded via ExcludeFromCapture.
    public static void Apply(Window window, SnapShell shell)
    {
        if (window is EditorWindow &&
            EditorCaptureAvailable(shell) &&
            shell.Settings.Current.AllowEditorCapture)
        {
            shell.ReadmitFromCapture?.Invoke(window);
            return;
        }

        // Editor windows reach here too when the channel or setting does not allow capture.
        shell.ExcludeFromCapture?.Invoke(window);
    }

    // Excludes a window from every capture the moment it becomes visible. Visibility is the single
    // trigger that holds for every Zenrenor window, whether shown once or shown and hidden repeatedly,
    // so nothing in this app needs to remember to exclude itself.
    public static void Install(Action<Window> exclude)
    {
        // Replaced on every call, so the newest delegate wins; the flag below keeps a repeat
        // Install from registering a second class handler.
        _exclude = exclude;
        if (_installed)
        {
            return;
        }

        _installed = true;
        // The class handler fires for every Window instance, including ones created after Install,
        // and on each visibility change, so windows shown again are excluded again.
        Visual.IsVisibleProperty.Changed.AddClassHandler<Window>((window, _) =>
        {
            // Hiding also raises the change; only the transition to visible triggers exclusion.
            if (window.IsVisible)
            {
                _exclude?.Invoke(window);
            }
        });
    }
}
