namespace Zenrenor.Core.Tools;

/// <summary>One toolbar group: a title and its tools in toolbar order.</summary>
public sealed record ToolGroup(string Label, IReadOnlyList<ToolKind> Tools);
