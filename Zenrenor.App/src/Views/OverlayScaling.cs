/*
 * Finds the display scaling for a desktop rectangle and converts its physical size to logical
 * units, using 1 when the screen lookup fails or the factor falls outside 0.5 to 8.
 */
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Views;

internal static class OverlayScaling
{
    public static double For(Avalonia.Controls.Screens? screens, PhysicalRect desktop)
    {
        if (screens is null) return 1;
        try
        {
            // The rectangle's top-left corner picks the screen, and the primary screen is the
            // fallback.
            var containing = screens.ScreenFromPoint(new Avalonia.PixelPoint(desktop.X, desktop.Y));
            return Sanitise((containing ?? screens.Primary)?.Scaling ?? 1);
        }
        catch (Exception) { return 1; }
    }

    public static double Sanitise(double scaling)
        => double.IsFinite(scaling) && scaling >= 0.5 && scaling <= 8 ? scaling : 1;

    public static Avalonia.Size LogicalSize(PhysicalRect desktop, double scaling)
    {
        var s = Sanitise(scaling);
        // For example, 3840×2160 at scaling 2 gives 1920×1080.
        return new Avalonia.Size(desktop.Width / s, desktop.Height / s);
    }
}
