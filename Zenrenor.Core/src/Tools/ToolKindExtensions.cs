/*
 * Maps each ToolKind to what the rest of the tools layer needs to know about it: a label for
 * display, an optional keyboard shortcut, and membership in a few gesture categories.
 * ToolRegistry.Create reads those categories to decide what a short drag means. A drag smaller
 * than the minimum size on an IsDragRectangle tool is given a default rectangle. On an
 * IsClickPlaced or IsDragLine tool it keeps its points. On any other tool it yields null. The
 * categories are separate lists, so one tool can sit in several or in none. In the shortcut table,
 * a Shift variant mostly pairs with the plain letter of a related tool, such as A for Arrow and
 * Shift+A for CurvedArrow, or B for Blur and Shift+B for Pixelate.
 */
using Zenrenor.Core.Input;

namespace Zenrenor.Core.Tools;

/// <summary>
/// Static extension methods, so each one is called on the value itself, for example
/// tool.DisplayName() or tool.IsSelection(). Each one is a pure switch or pattern test and holds no
/// state.
/// </summary>
public static class ToolKindExtensions
{
    /// <summary>
    /// Labels follow the tool's name but are not always the enum name: SelectWand shows "Magic
    /// wand" and SelectionPatch shows "Pasted selection". Any value without an arm falls back to
    /// the enum's ToString. For a value outside the defined members, that gives its number as text,
    /// so a new ToolKind member still gets a readable label until an arm is added.
    /// </summary>
    public static string DisplayName(this ToolKind kind) => kind switch
    {
        ToolKind.Select => "Select",
        ToolKind.Arrow => "Arrow",
        ToolKind.CurvedArrow => "Curved arrow",
        ToolKind.Text => "Text",
        ToolKind.Paragraph => "Paragraph",
        ToolKind.Callout => "Callout",
        ToolKind.Rectangle => "Rectangle",
        ToolKind.RoundedRectangle => "Rounded rectangle",
        ToolKind.Ellipse => "Ellipse",
        ToolKind.Triangle => "Triangle",
        ToolKind.Polygon => "Polygon",
        ToolKind.Star => "Star",
        ToolKind.Line => "Line",
        ToolKind.Highlight => "Highlight",
        ToolKind.Blur => "Blur",
        ToolKind.Pixelate => "Pixelate",
        ToolKind.Redact => "Redact",
        ToolKind.Magnify => "Magnify",
        ToolKind.Step => "Step",
        ToolKind.Stamp => "Stamp",
        ToolKind.Pen => "Pen",
        ToolKind.Spotlight => "Spotlight",
        ToolKind.CutOut => "Cut out",
        ToolKind.Watermark => "Watermark",
        ToolKind.CaptureInfo => "Capture info",
        ToolKind.Crop => "Crop",
        ToolKind.MoveRegion => "Move region",
        ToolKind.Simplify => "Simplify",
        ToolKind.Cursor => "Cursor",
        ToolKind.SelectRectangle => "Rectangle select",
        ToolKind.SelectEllipse => "Ellipse select",
        ToolKind.SelectLasso => "Lasso select",
        ToolKind.SelectWand => "Magic wand",
        ToolKind.ColourPicker => "Colour picker",
        ToolKind.Fill => "Fill",
        ToolKind.SelectionPatch => "Pasted selection",
        _ => kind.ToString(),
    };

    /// <summary>
    /// The tool's letter shortcut. <c>null</c> where the tool has none.
    /// </summary>
    public static Hotkey? Shortcut(this ToolKind kind) => kind switch
    {
        ToolKind.Select => new Hotkey(HotkeyModifiers.None, HotkeyKey.V),
        ToolKind.Arrow => new Hotkey(HotkeyModifiers.None, HotkeyKey.A),
        ToolKind.CurvedArrow => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.A),
        ToolKind.Text => new Hotkey(HotkeyModifiers.None, HotkeyKey.T),
        ToolKind.Paragraph => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.T),
        ToolKind.Callout => new Hotkey(HotkeyModifiers.None, HotkeyKey.C),
        ToolKind.Rectangle => new Hotkey(HotkeyModifiers.None, HotkeyKey.R),
        ToolKind.RoundedRectangle => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.R),
        ToolKind.Ellipse => new Hotkey(HotkeyModifiers.None, HotkeyKey.O),
        ToolKind.Triangle => new Hotkey(HotkeyModifiers.None, HotkeyKey.Y),
        ToolKind.Polygon => new Hotkey(HotkeyModifiers.None, HotkeyKey.D),
        ToolKind.Star => new Hotkey(HotkeyModifiers.None, HotkeyKey.Z),
        ToolKind.Line => new Hotkey(HotkeyModifiers.None, HotkeyKey.L),
        ToolKind.Highlight => new Hotkey(HotkeyModifiers.None, HotkeyKey.H),
        ToolKind.Blur => new Hotkey(HotkeyModifiers.None, HotkeyKey.B),
        ToolKind.Pixelate => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.B),
        ToolKind.Redact => new Hotkey(HotkeyModifiers.None, HotkeyKey.X),
        ToolKind.Magnify => new Hotkey(HotkeyModifiers.None, HotkeyKey.M),
        ToolKind.Step => new Hotkey(HotkeyModifiers.None, HotkeyKey.S),
        ToolKind.Stamp => new Hotkey(HotkeyModifiers.None, HotkeyKey.K),
        ToolKind.Pen => new Hotkey(HotkeyModifiers.None, HotkeyKey.P),
        ToolKind.Spotlight => new Hotkey(HotkeyModifiers.None, HotkeyKey.Q),
        ToolKind.CutOut => new Hotkey(HotkeyModifiers.None, HotkeyKey.U),
        ToolKind.Watermark => new Hotkey(HotkeyModifiers.None, HotkeyKey.W),
        ToolKind.CaptureInfo => new Hotkey(HotkeyModifiers.None, HotkeyKey.I),
        ToolKind.Cursor => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.V),
        ToolKind.MoveRegion => new Hotkey(HotkeyModifiers.None, HotkeyKey.N),
        ToolKind.Simplify => new Hotkey(HotkeyModifiers.None, HotkeyKey.J),
        ToolKind.Crop => new Hotkey(HotkeyModifiers.None, HotkeyKey.G),
        ToolKind.SelectRectangle => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.E),
        ToolKind.SelectEllipse => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.F),
        ToolKind.SelectLasso => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.D),
        ToolKind.SelectWand => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.I),
        ToolKind.ColourPicker => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.K),
        ToolKind.Fill => new Hotkey(HotkeyModifiers.Shift, HotkeyKey.L),
        _ => null,
    };

    /// <summary>
    /// Covers only the four area-selection tools; the plain Select tool and MoveRegion are not
    /// included. The categories overlap: SelectRectangle and SelectEllipse are also drag
    /// rectangles, and SelectWand is also click-placed. SelectLasso is in neither drag set, so
    /// ToolRegistry.Create returns null for it whatever the drag size.
    /// </summary>
    public static bool IsSelection(this ToolKind kind) => kind is
        ToolKind.SelectRectangle or ToolKind.SelectEllipse or ToolKind.SelectLasso or ToolKind.SelectWand;

    /// <summary>Drags out an item from corner to corner.</summary>
    public static bool IsDragRectangle(this ToolKind kind) => kind switch
    {
        ToolKind.Callout or ToolKind.Rectangle or ToolKind.RoundedRectangle or ToolKind.Ellipse
            or ToolKind.Triangle or ToolKind.Polygon or ToolKind.Star
            or ToolKind.Highlight or ToolKind.Blur or ToolKind.Pixelate or ToolKind.Redact or ToolKind.Magnify or ToolKind.Spotlight
            or ToolKind.CutOut or ToolKind.Watermark or ToolKind.CaptureInfo or ToolKind.Crop or ToolKind.MoveRegion or ToolKind.Simplify
            or ToolKind.SelectRectangle or ToolKind.SelectEllipse or ToolKind.Paragraph => true,
        _ => false,
    };

    /// <summary>Drags out a run between two ends.</summary>
    public static bool IsDragLine(this ToolKind kind) => kind is ToolKind.Arrow or ToolKind.CurvedArrow or ToolKind.Line;

    /// <summary>Places its item with a single click rather than a drag.</summary>
    public static bool IsClickPlaced(this ToolKind kind) => kind is ToolKind.Text or ToolKind.Step or ToolKind.Stamp or ToolKind.Cursor or ToolKind.SelectWand;
}
