namespace Zenrenor.Core.Rendering;

/// <summary>Which sides of the shot an edge style applies to.</summary>
[Flags]
public enum EdgeSides
{
    None = 0,
    Top = 1 << 0,
    Right = 1 << 1,
    Bottom = 1 << 2,
    Left = 1 << 3,
    All = Top | Right | Bottom | Left,
}

/// <summary>How the edges of the shot are finished.</summary>
public enum EdgeStyle
{
    None,
    Wave,
    Sawtooth,
    Faded,
    Bevel,
    CurledPage,
}

/// <summary>Where the existing image sits when the canvas is resized.</summary>
public enum ResizeAnchor
{
    TopLeft,
    TopCentre,
    TopRight,
    MiddleLeft,
    Centre,
    MiddleRight,
    BottomLeft,
    BottomCentre,
    BottomRight,
}
