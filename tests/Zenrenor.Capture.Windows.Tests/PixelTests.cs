/*
 * Tests for the pure helpers behind Windows capture: border thickness and trimming, reading GPU
 * rows and clipboard DIBs into SKBitmaps, building the file-drop buffer, packing message
 * parameters and drawing the cursor ring. Each test builds its input by hand, byte by byte where
 * needed, and checks exact pixels or sizes without touching a real screen or clipboard.
 */
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;
using Zenrenor.Capture.Windows.Backends;
using Zenrenor.Capture.Windows.Native;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture.Windows.Tests;

public class CaptureBorderTests
{
    [Fact]
    public void TheBorderScalesWithDpiRoundingUpAndAMissingDpiCountsAs96()
    {
        // The thickness is 2 × dpi / 96 rounded up: 120 gives 2.5 and so 3, 192 gives exactly 4,
        // and a dpi of 0 is read as 96.
        Assert.Equal(2, CaptureBorder.ThicknessFor(96));
        Assert.Equal(3, CaptureBorder.ThicknessFor(120));
        Assert.Equal(4, CaptureBorder.ThicknessFor(192));
        Assert.Equal(2, CaptureBorder.ThicknessFor(0));
    }

    [Fact]
    public void TheContentAreaIsTheSurfaceInsetByTheBorderOrEmptyWhenOnlyRimIsLeft()
    {
        Assert.Equal(new PhysicalRect(0, 0, 10, 8), CaptureBorder.ContentArea(10, 8, borderWasDrawn: false, 144));
        // At 144 dpi the rim is 3 pixels, so a 10×8 surface loses 3 per side and keeps a 4×2 area
        // starting at (3,3).
        Assert.Equal(new PhysicalRect(3, 3, 4, 2), CaptureBorder.ContentArea(10, 8, borderWasDrawn: true, 144));
        // At 96 dpi a 4×4 surface loses 2 pixels per side, leaving nothing.
        Assert.True(CaptureBorder.ContentArea(4, 4, borderWasDrawn: true, 96).IsEmpty);
    }

    [Fact]
    public void TrimCutsTheRimAwayAndLeavesABorderlessFrameAsItIs()
    {
        var framed = new SKBitmap(8, 8);
        framed.Erase(SKColors.Yellow);
        using (var canvas = new SKCanvas(framed)) canvas.DrawRect(2, 2, 4, 4, new SKPaint { Color = SKColors.Red });

        // At 96 dpi the 2-pixel rim is exactly the yellow frame around the 4×4 red square.
        using var trimmed = CaptureBorder.Trim(framed, borderWasDrawn: true, 96)!;

        Assert.Equal((4, 4), (trimmed.Width, trimmed.Height));
        Assert.All(trimmed.Pixels, p => Assert.Equal(SKColors.Red, p));
        using var plain = new SKBitmap(8, 8);
        // An unframed bitmap comes back as the same instance, and a framed 4×4 one has no content
        // and yields null.
        Assert.Same(plain, CaptureBorder.Trim(plain, borderWasDrawn: false, 96));
        Assert.Null(CaptureBorder.Trim(new SKBitmap(4, 4), borderWasDrawn: true, 96));
    }
}

public class PixelReadingTests
{
    [Fact]
    public void GpuRowsAreCopiedPastTheirPaddingAndMadeOpaque()
    {
        // Two 2-pixel rows with a 12-byte pitch; the last row carries no padding.
        byte[] source = [1, 2, 3, 0, 4, 5, 6, 0, 0xEE, 0xEE, 0xEE, 0xEE, 7, 8, 9, 0, 10, 11, 12, 0];
        var pin = GCHandle.Alloc(source, GCHandleType.Pinned);
        try
        {
            var at = pin.AddrOfPinnedObject();
            // Pixels are BGRA, so bytes 1, 2, 3 become blue 1, green 2, red 3 and the zero fourth
            // byte becomes full alpha; row 1 starts at the 12-byte pitch, past the padding.
            using var bitmap = GpuPixels.Read(at, 12, 2, 2, source.Length)!;

            Assert.Equal(new SKColor(3, 2, 1, 255), bitmap.GetPixel(0, 0));
            Assert.Equal(new SKColor(12, 11, 10, 255), bitmap.GetPixel(1, 1));
            // A pitch of 7 is shorter than the 8 bytes two pixels need, and a length of 19 cannot
            // hold the last row ending at byte 20, so both reads give null.
            Assert.Null(GpuPixels.Read(at, 7, 2, 2, source.Length));
            Assert.Null(GpuPixels.Read(at, 12, 2, 2, source.Length - 1));
        }
        finally
        {
            pin.Free();
        }
    }

    [Fact]
    public void ABottomUpClipboardDibWithPaddedRowsDecodesUprightAndOpaque()
    {
        var header = new Win32.BitmapInfoHeader { Size = 40, Width = 2, Height = 2, Planes = 1, BitCount = 24 };
        var dib = new byte[40 + 16];
        MemoryMarshal.Write(dib, in header);
        // Rows are 6 bytes of BGR padded to 8; the first stored row is the bottom one.
        byte[] bottom = [0, 0, 255, 0, 255, 0, 0, 0], top = [255, 0, 0, 255, 255, 255, 0, 0];
        bottom.CopyTo(dib, 40);
        top.CopyTo(dib, 48);

        // A positive Height means bottom-up, so the first stored row becomes y = 1: its triples
        // 0,0,255 and 0,255,0 read as red and green.
        using var bitmap = WindowsClipboardService.DecodeDib(dib)!;

        Assert.Equal(SKColors.Blue, bitmap.GetPixel(0, 0));
        Assert.Equal(SKColors.White, bitmap.GetPixel(1, 0));
        Assert.Equal(SKColors.Red, bitmap.GetPixel(0, 1));
        Assert.Equal(new SKColor(0, 255, 0), bitmap.GetPixel(1, 1));
        // Dropping one byte leaves the padded rows short, so decoding gives null.
        Assert.Null(WindowsClipboardService.DecodeDib(dib[..^1]));
    }

    [Fact]
    public void ABitfieldsClipboardDibIsReadPastItsThreeColourMasks()
    {
        // Compression 3 puts three 4-byte masks after the header, so the pixel is read at offset
        // 52, not 40.
        var header = new Win32.BitmapInfoHeader { Size = 40, Width = 1, Height = 1, Planes = 1, BitCount = 32, Compression = 3 };
        var dib = new byte[40 + 12 + 4];
        MemoryMarshal.Write(dib, in header);
        // Red, green and blue masks, then one blue BGRA pixel.
        byte[] masksAndPixel = [0, 0, 255, 0, 0, 255, 0, 0, 255, 0, 0, 0, 255, 0, 0, 255];
        masksAndPixel.CopyTo(dib, 40);

        using var bitmap = WindowsClipboardService.DecodeDib(dib)!;

        Assert.Equal(SKColors.Blue, bitmap.GetPixel(0, 0));
    }

    [Fact]
    public void AThirtyTwoBitClipboardDibIsOpaqueWhenItsFourthByteIsUnusedAndStraightWhenItCarriesAlpha()
    {
        var header = new Win32.BitmapInfoHeader { Size = 40, Width = 1, Height = 1, Planes = 1, BitCount = 32 };
        var dib = new byte[40 + 4];
        MemoryMarshal.Write(dib, in header);
        // Byte 42 is the red byte of the only pixel; with the fourth byte zero the pixel decodes
        // as opaque.
        dib[42] = 200;

        using (var unused = WindowsClipboardService.DecodeDib(dib)!)
            Assert.Equal(new SKColor(200, 0, 0), unused.GetPixel(0, 0));

        // A non-zero fourth byte is taken as straight alpha, so red stays 200.
        dib[43] = 128;
        using var straight = WindowsClipboardService.DecodeDib(dib)!;
        Assert.Equal(new SKColor(200, 0, 0, 128), straight.GetPixel(0, 0));
    }

    [Fact]
    public void TheFileDropBufferIsAWideDropFilesHeaderThenTheDoubleNullTerminatedPath()
    {
        // The header is 20 bytes, so the file-list offset at byte 0 is 20 and the flag at byte 16
        // marks wide characters; an extra null ends the list.
        var buffer = WindowsClipboardService.BuildDropFilesBuffer(@"C:\a.png");

        Assert.Equal(20u, BitConverter.ToUInt32(buffer, 0));
        Assert.Equal(1, BitConverter.ToInt32(buffer, 16));
        Assert.Equal("C:\\a.png\0\0", Encoding.Unicode.GetString(buffer, 20, buffer.Length - 20));
    }

    [Fact]
    public void WheelAndPointParametersPackSignedWords()
    {
        // The wheel delta sits in the high word with the low word zero, and a point packs x low
        // and y high, each as a signed 16-bit value so -5 survives.
        var wheel = (long)Win32.WheelWParam(-120);
        var point = (long)Win32.PointLParam(-5, 1080);

        Assert.Equal((-120, 0), ((short)(wheel >> 16), (short)wheel));
        Assert.Equal((-5, 1080), ((short)point, (short)(point >> 16)));
    }
}

public class CursorRingTests
{
    [Fact]
    public void TheRingIsDrawnOnlyWhenBothCursorAndHighlightAreAskedFor()
    {
        using var frame = new SKBitmap(200, 100);
        frame.Erase(SKColors.White);
        var origin = new PhysicalRect(1000, 0, 200, 100);

        // Either option alone draws nothing and reports false, leaving every pixel white.
        Assert.False(CursorRing.ComposeAt(frame, origin, CaptureOptions.Default with { IncludeCursor = true }, 1100, 50));
        Assert.False(CursorRing.ComposeAt(frame, origin, CaptureOptions.Default with { CursorHighlight = true }, 1100, 50));
        Assert.All(frame.Pixels, p => Assert.Equal(SKColors.White, p));
    }

    [Fact]
    public void TheRingLandsAtTheCursorsPlaceWithinTheFrame()
    {
        using var frame = new SKBitmap(300, 100);
        frame.Erase(SKColors.White);
        var options = CaptureOptions.Default with { IncludeCursor = true, CursorHighlight = true };

        // The cursor at (1100, 50) with the frame's origin at x = 1000 lands at local x = 100, so
        // the changed columns must reach both sides of it within 50 pixels.
        Assert.True(CursorRing.ComposeAt(frame, new PhysicalRect(1000, 0, 300, 100), options, 1100, 50));

        var touched = Enumerable.Range(0, 300).Where(x => Enumerable.Range(0, 100).Any(y => frame.GetPixel(x, y) != SKColors.White)).ToList();
        Assert.InRange(touched.Min(), 100 - 50, 99);
        Assert.InRange(touched.Max(), 101, 100 + 50);
    }
}
