using Avalonia.Threading;

namespace Zenrenor.App.Recording;

public sealed partial class RecordingBoundaryWindow
{
    /// <summary>
    /// A left click anywhere on the desktop, in physical pixels, from whatever thread watches for
    /// them: a click inside the recorded region gets a ripple, so viewers see where it landed.
    /// </summary>
    private void OnGlobalLeftClick(int x, int y)
    {
        if (x < _bounds.X || y < _bounds.Y || x >= _bounds.Right || y >= _bounds.Bottom) return;
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible) return;
            ShowRipple((x - _bounds.X) / _scaling, (y - _bounds.Y) / _scaling);
        });
    }
}
