/*
 * A fixed table of the annotation tools, one entry each for arrow, step, box, highlight, blur and
 * text. Each entry gives a screen-reader label, a rail glyph, a shortcut key and hover help. The
 * order of the list is the order the rail shows them, and For looks an entry up by its tool.
 */
namespace Zenrenor.App.QuickAnnotate;

/// <summary>One entry per mark the window can make, in the order its rail shows them.</summary>
public sealed record QuickToolInfo
{
    public required QuickTool Tool { get; init; }

    /// <summary>The name a screen reader announces.</summary>
    public required string Label { get; init; }

    public required string Glyph { get; init; }

    /// <summary>
    /// The keys are distinct upper-case letters. Box uses R because B is taken by Blur.
    /// </summary>
    public required char Key { get; init; }

    /// <summary>Shown on hover and announced as help text.</summary>
    public required string Description { get; init; }

    /// <summary>
    /// Scans the six entries in order. First throws InvalidOperationException for a tool that has
    /// no entry.
    /// </summary>
    public static QuickToolInfo For(QuickTool tool) => All.First(t => t.Tool == tool);

    /// <summary>
    /// Built once, when the type is first used, and shared by every caller.
    /// </summary>
    public static IReadOnlyList<QuickToolInfo> All { get; } =
        [
            new QuickToolInfo
            {
                // Each Description begins with the label and key in the form "Arrow  (A)", then a
                // newline, then the usage hint.
                Tool = QuickTool.Arrow,
                Label = "Arrow",
                Glyph = "↗",
                Key = 'A',
                Description = "Arrow  (A)\nDrag from where you want the tail to where you want the point.",
            },
            new QuickToolInfo
            {
                Tool = QuickTool.Step,
                Label = "Step",
                Glyph = "①",
                Key = 'S',
                Description = "Step number  (S)\nClick to drop the next number. They renumber themselves if you delete one.",
            },
            new QuickToolInfo
            {
                Tool = QuickTool.Box,
                Label = "Box",
                Glyph = "□",
                Key = 'R',
                Description = "Box  (R)\nDrag a rectangle around what you are pointing at.",
            },
            new QuickToolInfo
            {
                Tool = QuickTool.Highlight,
                Label = "Highlight",
                Glyph = "▬",
                Key = 'H',
                Description = "Highlight  (H)\nDrag over text to wash it in colour, like a marker pen.",
            },
            new QuickToolInfo
            {
                Tool = QuickTool.Blur,
                Label = "Blur",
                Glyph = "◍",
                Key = 'B',
                Description = "Blur  (B)\nDrag over anything private. The blur is baked into the pixels when you copy or save, so what was underneath is not in the result.",
            },
            new QuickToolInfo
            {
                Tool = QuickTool.Text,
                Label = "Text",
                Glyph = "T",
                Key = 'T',
                Description = "Text  (T)\nDrag a box, then type.",
            },
        ];
}
