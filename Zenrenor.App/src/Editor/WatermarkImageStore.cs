using SkiaSharp;
using Zenrenor.Core;

namespace Zenrenor.App.Editor;

/// <summary>
/// Holds pasted watermark images as PNG files in the working cache.
/// </summary>
internal static class WatermarkImageStore
{
    private static string Folder => AppPaths.Local("watermark-images");

    public static string Save(SKBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // The folder is created on every save, so it may have been deleted since the last call;
        // CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(Folder);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // A new GUID in each name means saves never overwrite each other, and every returned path
        // stays valid for its watermark setting.
        var path = Path.Combine(Folder, $"paste-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
