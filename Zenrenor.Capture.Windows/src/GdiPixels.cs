using System.Runtime.InteropServices;
using SkiaSharp;
using Zenrenor.Capture.Windows.Backends;
using Zenrenor.Capture.Windows.Native;

namespace Zenrenor.Capture.Windows;

/// <summary>Reads a GDI bitmap back into an opaque BGRA bitmap through GetDIBits.</summary>
internal static class GdiPixels
{
    /// <returns>The pixels, or null when GDI returned none or the size is unusable.</returns>
    public static SKBitmap? Read(nint dc, nint hBitmap, int width, int height)
    {
        if (width <= 0 || height <= 0) return null;

        // A negative height asks for the rows top-down, the order Skia keeps them in; 32 bits per
        // pixel gives BGRA rows with no padding.
        var header = new Win32.BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<Win32.BitmapInfoHeader>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32,
            Compression = Win32.BiRgb,
        };

        var stride = checked(width * 4);
        var length = (long)stride * height;
        var buffer = Marshal.AllocHGlobal((nint)length);
        try
        {
            if (Win32.GetDIBits(dc, hBitmap, 0, (uint)height, buffer, ref header, Win32.DibRgbColors) != height)
            {
                return null;
            }

            // GDI leaves the alpha byte undefined; the shared reader copies the rows and makes every
            // pixel opaque.
            return GpuPixels.Read(buffer, stride, width, height, length);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
