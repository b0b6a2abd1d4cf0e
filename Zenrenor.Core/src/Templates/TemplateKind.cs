namespace Zenrenor.Core.Templates;

/// <summary>
/// The layout of a capture template. The chooser casts its list index to this, so the order is
/// fixed. Second spellings are aliases.
/// </summary>
public enum TemplateKind
{
    StepGuide,
    Grid,
    BeforeAndAfter,
    Timeline,

    BeforeAfter = BeforeAndAfter,
    BeforeAfterPair = BeforeAndAfter,
    HorizontalStrip = Grid,
}
