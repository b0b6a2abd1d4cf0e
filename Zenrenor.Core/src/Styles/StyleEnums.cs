namespace Zenrenor.Core.Styles;

/// <summary>What is drawn at one end of a line.</summary>
public enum ArrowEnd
{
    None,
    Filled,
    Open,
    Diamond,
    Circle,
    Square,
    Bar,
}

public enum StrokeDash
{
    Solid,
    Dash,
    Dot,
    DashDot,
}
