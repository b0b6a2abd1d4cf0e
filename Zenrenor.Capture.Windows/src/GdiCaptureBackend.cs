using System;
using System.Linq;
using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Backends;
using Zenrenor.Capture.Windows.Native;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using SkiaSharp;

namespace Zenrenor.Capture.Windows;

/// <summary>The everything-else backend: any rectangle of the virtual desktop, any display and any single window, by copying pixels.</summary>
public sealed class GdiCaptureBackend : ICaptureBackend
{
    public GdiCaptureBackend(IDisplayTopology topology, IWindowEnumerator windows)
    {
        _topology = topology;
        _windows = windows;
    }

    public string Name => "GDI";

    public bool IsAvailable => true;

    public int Priority => 10;

    public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options)
    {
        if (region.IsEmpty)
        {
            return CaptureResult.Fail(CaptureFailure.EmptyOrCancelled, "Nothing was selected.");
        }

        // Clamping comes before the size check, so parts of the selection that lie off every
        // display do not count towards MaxPixels.
        var clamped = region.ClampTo(_topology.VirtualDesktop);
        if (clamped.IsEmpty)
        {
            return CaptureResult.Fail(CaptureFailure.EmptyOrCancelled, "The selected area is outside every connected display.");
        }

        if (clamped.Area > options.MaxPixels)
        {
            return CaptureResult.Fail(CaptureFailure.TooLarge, $"That area is {clamped.Area:N0} pixels, above the {options.MaxPixels:N0} limit.");
        }

        var screenDc = Win32.GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero)
        {
            return CaptureResult.Fail(CaptureFailure.Unclassified, "Could not read the screen.");
        }

        try
        {
            // The cursor is drawn using the clamped region as its origin, so its position comes
            // out in image coordinates. The ring is drawn only when the cursor is included as
            // well.
            var bitmap = BlitToSkia(
                screenDc,
                clamped,
                options?.IncludeCursor == true ? clamped : null,
                options is { IncludeCursor: true, CursorHighlight: true }
                    ? new HighlightRing(options.CursorHighlightRadius, new SKColor(options.CursorHighlightColour))
                    : null);
            if (bitmap is null)
            {
                return BackendFailures.Unclassified("The screen grab returned nothing.");
            }

            // The DPI and monitor come from the display under the top-left corner. A region
            // spanning displays reports only that one, and the DPI falls back to 96 when no
            // monitor is found.
            var monitor = _topology.MonitorAt(clamped.X, clamped.Y);

            return CaptureResult.Ok(bitmap, new CaptureMetadata
            {
                CreatedUtc = DateTimeOffset.UtcNow,
                Mode = options.Mode,
                Width = bitmap.Width,
                Height = bitmap.Height,
                Dpi = monitor?.Dpi ?? 96,
                MonitorId = monitor?.Id,
                CaptureBackend = Name,
            });
        }
        finally
        {
            // The screen DC is released on every return path, including failures inside the blit.
            Win32.ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>A ring drawn around the pointer before it is written down.</summary>
    private readonly record struct HighlightRing(float Radius, SKColor Colour)
    {
        public float Radius { get; init; } = Radius;

        public SKColor Colour { get; init; } = Colour;
    }

    public CaptureResult CaptureWindow(IntPtr windowHandle, CaptureOptions options)
    {
        if (windowHandle == IntPtr.Zero || !Win32.IsWindowVisible(windowHandle))
        {
            return CaptureResult.Fail(CaptureFailure.WindowGone, "That window is no longer on screen.");
        }

        // The affinity check runs before any pixels are touched. These two values mean the
        // window's content is withheld from capture.
        if (Win32.GetWindowDisplayAffinity(windowHandle, out var affinity) &&
            (affinity is Win32.WdaMonitor or Win32.WdaExcludeFromCapture))
        {
            return CaptureResult.Fail(CaptureFailure.BlockedByProvider, "This window blocks screen capture, so there is nothing to save. Applications do this to protect content such as video or banking screens.");
        }

        var bounds = WindowBounds(windowHandle, options.IncludeWindowShadow);
        if (bounds.IsEmpty)
        {
            return CaptureResult.Fail(CaptureFailure.WindowGone, "That window has no size.");
        }

        var screenDc = Win32.GetDC(IntPtr.Zero);
        var memDc = Win32.CreateCompatibleDC(screenDc);
        var hBitmap = Win32.CreateCompatibleBitmap(screenDc, bounds.Width, bounds.Height);
        var previous = Win32.SelectObject(memDc, hBitmap);

        try
        {
            // Ask the window to paint itself. If it refuses, fall back to copying the screen
            // rectangle it occupies, which still shows anything drawn over it.
            if (!Win32.PrintWindow(windowHandle, memDc, PrintWindowRenderFullContent))
            {
                Win32.BitBlt(memDc, 0, 0, bounds.Width, bounds.Height, screenDc, bounds.X, bounds.Y, Win32.SourceCopy | Win32.CaptureBlt);
            }

            var skia = ReadPixels(memDc, hBitmap, bounds.Width, bounds.Height);
            if (skia is null)
            {
                return CaptureResult.Fail(CaptureFailure.Unclassified, "The window grab returned nothing.");
            }

            // This catches windows that block capture without reporting an affinity. A window that
            // is genuinely all black is also rejected here.
            if (IsEntirelyBlack(skia))
            {
                skia.Dispose();

                return CaptureResult.Fail(CaptureFailure.BlockedByProvider, "That window returned a blank image, which usually means it blocks screen capture.");
            }

            // The title and process come from whatever window sits at the centre of the bounds.
            // That may be a window lying on top rather than the one captured.
            var window = _windows.WindowAt(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            var monitor = _topology.MonitorAt(bounds.X, bounds.Y);

            return CaptureResult.Ok(skia, new CaptureMetadata
            {
                CreatedUtc = DateTimeOffset.UtcNow,
                Mode = options.Mode == CaptureMode.Window ? CaptureMode.WindowFrame : options.Mode,
                Width = skia.Width,
                Height = skia.Height,
                Dpi = monitor?.Dpi ?? 96,
                MonitorId = monitor?.Id,
                WindowTitle = window?.Title,
                SourceApplication = window?.ProcessName,
                SourceExecutable = window?.ExecutablePath,
                CaptureBackend = Name,
            });
        }
        finally
        {
            // The restore order matters: deselect, then delete the bitmap, then the memory DC,
            // then release the screen DC.
            Win32.SelectObject(memDc, previous);
            Win32.DeleteObject(hBitmap);
            Win32.DeleteDC(memDc);
            Win32.ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options)
    {
        var monitor = _topology.Monitors.FirstOrDefault(m => m.Id == monitorId);
        if (monitor is null)
        {
            return CaptureResult.Fail(CaptureFailure.WindowGone, "That display is no longer connected.");
        }

        // Display capture goes through the region path, so clamping and the pixel limit apply to a
        // whole display too. The mode is forced to Display whatever the caller passed.
        return CaptureRegion(monitor.Bounds, options with { Mode = CaptureMode.Display });
    }

    /// <summary>
    /// The smallest rectangle that needs copying to show a window completely.
    /// </summary>
    /// <remarks>
    /// <see cref="Win32.DwmGetWindowAttribute"/> returns the visible frame, which is what someone
    /// selecting the window wants. With shadows requested the full window rectangle is used
    /// instead, which takes in the rim around the frame.
    /// </remarks>
    internal static PhysicalRect WindowBounds(IntPtr hwnd, bool includeShadow)
    {
        // The frame bounds are used only when the DWM call returns 0 and gives a positive size.
        // Otherwise the outer window rectangle is used.
        if (!includeShadow && Win32.DwmGetWindowAttribute(hwnd, Win32.AttributeExtendedFrameBounds, out var framed, Marshal.SizeOf<Win32.Rect>()) == 0 && framed.Width > 0 && framed.Height > 0)
        {
            return new PhysicalRect(framed.Left, framed.Top, framed.Width, framed.Height);
        }

        // If both calls fail, the result is an empty rectangle, which the caller reports as a
        // window with no size.
        return Win32.GetWindowRect(hwnd, out var outer)
            ? new PhysicalRect(outer.Left, outer.Top, outer.Width, outer.Height)
            : default;
    }

    private static SKBitmap? BlitToSkia(IntPtr screenDc, PhysicalRect region, PhysicalRect? drawCursorAt, HighlightRing? highlight = null)
    {
        var memDc = Win32.CreateCompatibleDC(screenDc);
        var hBitmap = Win32.CreateCompatibleBitmap(screenDc, region.Width, region.Height);
        var previous = Win32.SelectObject(memDc, hBitmap);

        try
        {
            if (!Win32.BitBlt(memDc, 0, 0, region.Width, region.Height, screenDc, region.X, region.Y, Win32.SourceCopy | Win32.CaptureBlt))
            {
                return null;
            }

            SKPoint? cursor = null;
            // The hotspot position is kept so the highlight ring can be centred on it after the
            // pixels are read back.
            if (drawCursorAt is { } rect)
            {
                cursor = DrawCursor(memDc, rect);
            }

            var bitmap = ReadPixels(memDc, hBitmap, region.Width, region.Height);

            // The ring is drawn onto the read-back bitmap, around the point where the pointer's hotspot landed.
            if (bitmap is not null && highlight is { } ring && cursor is { } point)
            {
                Core.Rendering.CursorHighlight.Draw(bitmap, point, ring.Radius, ring.Colour);
            }

            return bitmap;
        }
        finally
        {
            // The original object is selected back before the bitmap is deleted, because GDI will
            // not delete a bitmap that is still selected into a DC.
            Win32.SelectObject(memDc, previous);
            Win32.DeleteObject(hBitmap);
            Win32.DeleteDC(memDc);
        }
    }

    /// <summary>Draws the pointer into <paramref name="dc"/> and reports where its hotspot fell, in the image's own coordinates.</summary>
    /// <remarks>
    /// BitBlt leaves the pointer out, so a region selected around a tooltip would otherwise record
    /// the tooltip with an empty space where the pointer was sitting. The position reported here
    /// is what the cursor highlight draws around afterwards.
    /// </remarks>
    private static SKPoint? DrawCursor(IntPtr dc, PhysicalRect region)
    {
        var info = new Win32.CursorInfo { Size = Marshal.SizeOf<Win32.CursorInfo>() };
        if (!Win32.GetCursorInfo(ref info) || (info.Flags & Win32.CursorShowing) == 0 || info.Cursor == IntPtr.Zero)
        {
            return null;
        }

        // The copy is owned by this method and destroyed in the finally block, so the system's
        // shared cursor handle is never destroyed.
        var icon = Win32.CopyIcon(info.Cursor);
        if (icon == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            if (!Win32.GetIconInfo(icon, out var iconInfo))
            {
                return null;
            }

            // GetIconInfo hands back mask and colour bitmaps that the caller owns. Only the
            // hotspot is needed here, so both are freed at once to avoid leaking two GDI objects
            // on every capture.
            if (iconInfo.MaskBitmap != IntPtr.Zero)
            {
                Win32.DeleteObject(iconInfo.MaskBitmap);
            }

            if (iconInfo.ColorBitmap != IntPtr.Zero)
            {
                Win32.DeleteObject(iconInfo.ColorBitmap);
            }

            // Draw so the hotspot, not the corner of the image, sits at the pointer's position.
            var drawX = info.ScreenPosition.X - iconInfo.HotspotX - region.X;
            var drawY = info.ScreenPosition.Y - iconInfo.HotspotY - region.Y;
            Win32.DrawIconEx(dc, drawX, drawY, icon, 0, 0, 0, IntPtr.Zero, Win32.DiNormal);

            // This is the hotspot in image coordinates. For example, a pointer at (500, 300) over
            // a region starting at (400, 200) gives (100, 100), even when the pointer lies outside
            // the image.
            return new SKPoint(info.ScreenPosition.X - region.X, info.ScreenPosition.Y - region.Y);
        }
        finally
        {
            Win32.DestroyIcon(icon);
        }
    }

    private static SKBitmap? ReadPixels(IntPtr dc, IntPtr hBitmap, int width, int height) => GdiPixels.Read(dc, hBitmap, width, height);

    /// <summary>
    /// Detects the result of asking a protected window to paint itself.
    /// </summary>
    /// <remarks>
    /// A sample every so often is enough: a blocked window comes back black throughout.
    /// Sampling (rather than scanning every pixel) keeps a large window from spending its time here.
    /// </remarks>
    private static bool IsEntirelyBlack(SKBitmap bitmap)
    {
        // With sampling, a 1920-pixel-wide bitmap gives a step of 30, about 64 samples per row.
        // Anything under 64 pixels wide gives a step of 1, so every column is read.
        var stepX = Math.Max(1, bitmap.Width / 64);
        var stepY = Math.Max(1, bitmap.Height / 64);

        for (var y = 0; y < bitmap.Height; y += stepY)
        {
            for (var x = 0; x < bitmap.Width; x += stepX)
            {
                var pixel = bitmap.GetPixel(x, y);

                // Alpha is ignored, so a transparent black pixel still counts as black. Any single
                // pixel that is not black ends the search early.
                if (pixel.Red != 0 || pixel.Green != 0 || pixel.Blue != 0)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private const uint PrintWindowRenderFullContent = 2;

    private readonly IDisplayTopology _topology;

    private readonly IWindowEnumerator _windows;
}
