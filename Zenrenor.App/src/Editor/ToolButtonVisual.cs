/*
 * Bundles a tool button with its icon host, label and underline border, all required at creation,
 * so they can be restyled together later.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.Editor;

internal sealed class ToolButtonVisual
{
    public required Button Button { get; init; }
    public required Border IconHost { get; init; }
    public required TextBlock Label { get; init; }
    public required Border Underline { get; init; }
}
