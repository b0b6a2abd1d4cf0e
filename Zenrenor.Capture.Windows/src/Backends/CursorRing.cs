using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Native;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Rendering;
using SkiaSharp;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Draws the cursor highlight ring onto a captured frame when the capture asked for both the
/// cursor and its highlight.
/// </summary>
internal static class CursorRing
{
    private const int CursorShowing = 1;

    /// <summary>
    /// Draws the ring over <paramref name="frame"/> when the pointer is visible and both settings
    /// ask for it; reports whether it did.
    /// </summary>
    /// <param name="frame">The composed screenshot.</param>
    /// <param name="origin">Screen coordinates of the frame's top-left corner.</param>
    public static bool Compose(SKBitmap? frame, PhysicalRect origin, CaptureOptions options)
    {
        // No reported position or a hidden pointer means no ring, even when the options ask for
        // one.
        if (!TryCursorPosition(out var cursorX, out var cursorY)) return false;
        return ComposeAt(frame, origin, options, cursorX, cursorY);
    }

    internal static bool ComposeAt(SKBitmap? frame, PhysicalRect origin, CaptureOptions? options, int cursorX, int cursorY)
    {
        if (frame is null) return false;
        // The ring is only drawn when the cursor is included and the highlight is switched on.
        if (options is null || !options.IncludeCursor
                            || !options.CursorHighlight) return false;

        // Converts screen coordinates to frame coordinates: a cursor at (1500, 300) over a frame
        // at (1280, 0) lands at (220, 300).
        return CursorHighlight.Draw(
            frame,
            new SKPoint(cursorX - origin.X, cursorY - origin.Y),
            options.CursorHighlightRadius,
            new SKColor(options.CursorHighlightColour));
    }

    private static bool TryCursorPosition(out int x, out int y)
    {
        x = 0;
        y = 0;

        // GetCursorInfo requires Size set to the struct size before the call.
        var info = new Win32.CursorInfo { Size = Marshal.SizeOf<Win32.CursorInfo>() };
        if (!Win32.GetCursorInfo(ref info)) return false;
        // Only the showing flag is tested; other flag bits do not suppress the ring.
        if ((info.Flags & CursorShowing) == 0) return false;

        x = info.ScreenPosition.X;
        y = info.ScreenPosition.Y;
        return true;
    }
}
