namespace Zenrenor.App.Settings;

/// <summary>The main editor window's placement on the desktop — its rectangle in logical pixels
/// and whether it was maximised — restored on the next launch. The picture areas are not
/// restored: the picture is not carried between runs, and the editor opens blank (SPEC §13).</summary>
public sealed record EditorPlacement(
    double X,
    double Y,
    double Width,
    double Height,
    bool Maximised);
