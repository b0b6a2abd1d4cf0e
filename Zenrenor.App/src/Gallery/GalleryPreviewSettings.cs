using Zenrenor.Core;

namespace Zenrenor.App.Gallery;

/// <summary>
/// The preview's zoom mode behind a plain file, the same approach as
/// `WindowAppearance`: a preference a user flips among screenshots deserves
/// persistence, trivial as the ceremony is.
/// </summary>
internal static class GalleryPreviewSettings
{
    private static readonly string FilePath = AppPaths.Local("gallery-preview-mode.txt");

    public static bool Load()
    {
        try
        {
            // Only the trimmed text "actual" means actual size. A missing file, other text or an
            // I/O failure all fall back to fit, which returns false.
            return File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "actual";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static void Save(bool actualSize)
    {
        try
        {
            // The folder is created first, so the first save on a fresh profile does not fail on a
            // missing directory.
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The saved word must match what Load compares against. Only "actual" reads back as
            // true.
            File.WriteAllText(FilePath, actualSize ? "actual" : "fit");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not worth interrupting a capture over.
        }
    }
}
