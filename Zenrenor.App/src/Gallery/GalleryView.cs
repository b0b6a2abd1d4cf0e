namespace Zenrenor.App.Gallery;

/// <summary>How the gallery lays out its captures.</summary>
public enum GalleryView
{
    Grid,
    List,
}
