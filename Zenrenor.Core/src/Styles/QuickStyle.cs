using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Styles;

// A named style kept for a tool, either one of your own or a built-in preset.

public sealed record QuickStyle
{
    /// <summary>
    /// Create fills this with a new GUID in "n" form: 32 hex digits with no hyphens.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required ToolKind Tool { get; init; }
    public required AnnotationStyle Style { get; init; }
    public int Order { get; init; }
    public bool BuiltIn { get; init; }
    public DateTimeOffset? LastUsedUtc { get; init; }

    /// <summary>
    /// Styles made here are never built-in, with Order zero and no last use.
    /// </summary>
    public static QuickStyle Create(string name, ToolKind tool, AnnotationStyle style) =>
        new()
        {
            Id = Guid.NewGuid().ToString("n"),
            Name = name,
            Tool = tool,
            Style = style,
        };
}
