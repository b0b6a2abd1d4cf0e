using System.Runtime.Versioning;
using SkiaSharp;
using Zenrenor.Capture.Mac.Native;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// The general pasteboard through AppKit. An image goes on as one pasteboard item carrying PNG,
/// TIFF and, when there is one, the file's URL, so a paste target can take whichever it reads.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacClipboardService : IClipboardService
{
    private const string PngType = "public.png";
    private const string TiffType = "public.tiff";
    private const string FileUrlType = "public.file-url";
    private const string TextType = "public.utf8-plain-text";

    // NSBitmapImageFileTypePNG.
    private const nint BitmapFileTypePng = 4;

    public void SetText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ObjC.InPool(() =>
        {
            var pasteboard = General();
            ObjC.Send(pasteboard, ObjC.Sel("clearContents"));
            if (!ObjC.SendBool2(pasteboard, ObjC.Sel("setString:forType:"), Foundation.String(text), Foundation.String(TextType)))
                throw new InvalidOperationException("The clipboard would not take the text.");
        });
    }

    public ClipboardResult SetImage(SKBitmap bitmap, string? filePath = null) => SetImage(bitmap, filePath, 96);

    /// <summary>
    /// Puts the image on the pasteboard with its size in points set from <paramref name="dpi"/>,
    /// so applications that honour resolution paste it at its true size.
    /// </summary>
    public ClipboardResult SetImage(SKBitmap bitmap, string? filePath, int dpi)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image?.Encode(SKEncodedImageFormat.Png, 100);
        if (encoded is null) return ClipboardResult.Fail("The image could not be encoded for the clipboard.");
        var png = encoded.ToArray();

        try
        {
            return ObjC.InPool(() =>
            {
                var rep = ObjC.Send(ObjC.Send(ObjC.Class("NSBitmapImageRep"), ObjC.Sel("alloc")), ObjC.Sel("initWithData:"), Foundation.Data(png));
                if (rep == 0) return ClipboardResult.Fail("macOS could not read the image for the clipboard.");
                try
                {
                    // 72 points to the inch: at 144 DPI a 200-pixel image is 100 points wide.
                    var pointsPerPixel = 72.0 / (dpi > 0 ? dpi : 96);
                    ObjC.SendSetSize(rep, ObjC.Sel("setSize:"), new CGSize { Width = bitmap.Width * pointsPerPixel, Height = bitmap.Height * pointsPerPixel });
                    var sizedPng = ObjC.Send(rep, ObjC.Sel("representationUsingType:properties:"), BitmapFileTypePng, Foundation.Dictionary());
                    var tiff = ObjC.Send(rep, ObjC.Sel("TIFFRepresentation"));

                    var item = Foundation.New("NSPasteboardItem");
                    var formats = new List<string>();
                    try
                    {
                        if (sizedPng != 0 && ObjC.SendBool2(item, ObjC.Sel("setData:forType:"), sizedPng, Foundation.String(PngType))) formats.Add(PngType);
                        if (tiff != 0 && ObjC.SendBool2(item, ObjC.Sel("setData:forType:"), tiff, Foundation.String(TiffType))) formats.Add(TiffType);
                        if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                        {
                            var url = ObjC.Send(Foundation.FileUrl(filePath), ObjC.Sel("absoluteString"));
                            if (ObjC.SendBool2(item, ObjC.Sel("setString:forType:"), url, Foundation.String(FileUrlType))) formats.Add(FileUrlType);
                        }
                        if (formats.Count == 0) return ClipboardResult.Fail("macOS would not accept the image in any format.");

                        var pasteboard = General();
                        ObjC.Send(pasteboard, ObjC.Sel("clearContents"));
                        return ObjC.SendBool1(pasteboard, ObjC.Sel("writeObjects:"), ObjC.ArrayWith(item))
                            ? ClipboardResult.Ok([.. formats])
                            : ClipboardResult.Fail("The clipboard refused the image.");
                    }
                    finally
                    {
                        Foundation.Release(item);
                    }
                }
                finally
                {
                    Foundation.Release(rep);
                }
            });
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return ClipboardResult.Fail("The clipboard is not available: " + ex.Message);
        }
    }

    /// <summary>The pasteboard's image as PNG, or TIFF converted through an image rep; null when it holds none.</summary>
    public SKBitmap? GetImage()
    {
        var png = ObjC.InPool(() =>
        {
            var pasteboard = General();
            var data = ObjC.Send(pasteboard, ObjC.Sel("dataForType:"), Foundation.String(PngType));
            if (data == 0)
            {
                var tiff = ObjC.Send(pasteboard, ObjC.Sel("dataForType:"), Foundation.String(TiffType));
                if (tiff == 0) return null;
                var rep = ObjC.Send(ObjC.Class("NSBitmapImageRep"), ObjC.Sel("imageRepWithData:"), tiff);
                if (rep == 0) return null;
                data = ObjC.Send(rep, ObjC.Sel("representationUsingType:properties:"), BitmapFileTypePng, Foundation.Dictionary());
            }
            return data == 0 ? null : Foundation.Bytes(data);
        });
        return png is { Length: > 0 } ? SKBitmap.Decode(png) : null;
    }

    private static nint General()
    {
        if (!AppKit.Available) throw new PlatformNotSupportedException("AppKit is not available.");
        return ObjC.Send(ObjC.Class("NSPasteboard"), ObjC.Sel("generalPasteboard"));
    }
}
