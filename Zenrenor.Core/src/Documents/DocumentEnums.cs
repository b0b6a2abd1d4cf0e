namespace Zenrenor.Core.Documents;

/// <summary>The outline of a callout. The shapes after <see cref="ArrowCallout"/> are drawn from
/// <see cref="BubbleArt"/>.</summary>
public enum CalloutShape
{
    RoundedRectangle,
    Rectangle,
    Ellipse,
    Cloud,
    ThoughtBubble,
    Banner,
    Star,
    ArrowCallout,
    CloudSpeech,
    TallCloud,
    Thought,
    Shout,
    Heart,
    RoundSpeech,
    WideSpeech,
    Stitched,
    Spiked,
}

/// <summary>Where on the canvas an anchored object sits. Both spellings of centre are accepted.</summary>
public enum CanvasAnchor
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

    TopCenter = TopCentre,
    Top = TopCentre,
    Center = Centre,
    BottomCenter = BottomCentre,
    Bottom = BottomCentre,
}

/// <summary>The pointer a <see cref="CursorObject"/> draws.</summary>
public enum CursorShape
{
    Arrow,
    Hand,
    IBeam,
    Crosshair,
    Wait,
    ResizeHorizontal,
    ResizeVertical,
    Help,
}

/// <summary>How a <see cref="BlurObject"/> hides what is under it.</summary>
public enum ObscureMode
{
    Gaussian,
    Pixelate,
    Redact,

    Blur = Gaussian,
}

/// <summary>How the join of a <see cref="CutOutObject"/> is drawn.</summary>
public enum SeamStyle
{
    Torn,
    Jagged,
    Wave,
    Fade,
    Dotted,
}

/// <summary>How a <see cref="SimplifyObject"/> colours its blocks.</summary>
public enum SimplifyPalette
{
    Sampled,
    Outline,
}

/// <summary>How the labels of a <see cref="StepSequence"/> are written.</summary>
public enum StepNumbering
{
    Numeric,
    UpperAlpha,
    LowerAlpha,
    UpperRoman,
    LowerRoman,
}

/// <summary>The marker a <see cref="StepObject"/> draws.</summary>
public enum StepShape
{
    Circle,
    RoundedSquare,
    Teardrop,
}

public enum TextAlign
{
    Left,
    Centre,
    Right,
}

/// <summary>What a <see cref="MoveRegionObject"/> leaves where the region was.</summary>
public enum VacatedFill
{
    SurroundingColour,
    Solid,
    NearestNeighbour,
}

/// <summary>How a <see cref="HighlightObject"/> marks its rectangle.</summary>
public enum HighlightKind
{
    Block,

    FilledBox = Block,
}

/// <summary>The built-in glyph a <see cref="StampObject"/> draws when it has no artwork.</summary>
public enum StampGlyph
{
    Tick,
}
