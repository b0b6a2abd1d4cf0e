namespace Zenrenor.Capture;

/// <summary>
/// Checking a window across repeated captures. Kept deliberately image-free:
/// inferring either of these from capture results does not work for every backend
/// (region backends capture whatever is on screen, and a snapshot backend cannot tell
/// minimised from never-drawn at all, which is exactly why this interface exists).
/// </summary>
public interface IWindowLifetime
{
    /// <summary>False once the window is gone (closed, its process exited).</summary>
    bool Exists(IntPtr windowHandle);

    /// <returns>
    /// False when the window's visibility cannot be determined. Callers must treat that
    /// as not-minimised - misclassifying a healthy window as asleep would deactivate a
    /// correct capture forever, while the failure this guards against (a genuinely asleep
    /// window this check missed) is self-correcting: the next snapshot resumes.
    /// </returns>
    bool IsMinimised(IntPtr windowHandle);
}
