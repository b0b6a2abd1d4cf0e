using Avalonia;

namespace Zenrenor.App.Views;

public sealed partial class OverlayWindow
{
    /// <summary>
    /// Puts the window back over its whole display when something (a window manager, a taskbar)
    /// moved or shrank it; at most <see cref="MaxSizeCorrections"/> times, so a fight cannot loop.
    /// </summary>
    private void RestoreFullSize()
    {
        var expected = OverlayScaling.LogicalSize(_desktop, OverlayScaling.Sanitise(RenderScaling));
        var position = WindowPlacement.ToWindow(new PixelPoint(_desktop.X, _desktop.Y), _display);
        bool sized = Math.Abs(ClientSize.Width - expected.Width) < 1 && Math.Abs(ClientSize.Height - expected.Height) < 1;
        if ((sized && Position == position) || _sizeCorrections >= MaxSizeCorrections) return;
        _sizeCorrections++;
        Position = position;
        ApplyScaling();
    }
}
