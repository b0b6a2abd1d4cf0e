using Zenrenor.Core.Tools;

namespace Zenrenor.App.Settings;

/// <summary>Which tools the strips hold, and in what order (SPEC §8.3, §13.1, §14.7).
/// <see cref="Resolve"/> turns the stored names back into kinds, or falls back to
/// <see cref="ToolRegistry.Favourites"/> when nothing is stored; <see cref="For"/> writes the
/// persistable form from any list of kinds.</summary>
public sealed record ToolbarLayoutSettings
{
    /// <summary>Tool names in the order the strips hold them — null until the user has chosen a
    /// combination, which keeps a defaults file written before this field existed on the default
    /// record. Each name must parse as a <see cref="ToolKind"/> on the palette; others and
    /// duplicates are dropped.</summary>
    public IReadOnlyList<string>? Strip { get; init; }

    /// <summary>The tools the strips hold, in order — <see cref="ToolRegistry.Favourites"/> when the
    /// saved list is absent (SPEC §14.7).</summary>
    public IReadOnlyList<ToolKind> Resolve()
    {
        // Only a missing list falls back to the favourites. A stored empty list, or one where
        // every name is dropped, resolves to an empty strip.
        if (Strip is null)
            return ToolRegistry.Favourites;

        var tools = new List<ToolKind>();
        foreach (var name in Strip)
        {
            // Names match case-insensitively, so "pen" and "Pen" count as the same tool. Kinds not
            // on the palette are skipped.
            if (Enum.TryParse<ToolKind>(name, ignoreCase: true, out var tool)
                && ToolRegistry.Palette.Contains(tool)
                && !tools.Contains(tool))
            {
                // When a name repeats, the first one wins, so a tool keeps its earliest slot in
                // the order.
                tools.Add(tool);
            }
        }

        return tools;
    }

    /// <summary>The persistable form of a chosen set of tools.</summary>
    public static ToolbarLayoutSettings For(IEnumerable<ToolKind> strip)
    {
        ArgumentNullException.ThrowIfNull(strip);
        // The kinds are stored by name, which matches the form Resolve parses back. ToArray takes
        // a copy, so later changes to the caller's sequence do not reach the stored settings.
        return new ToolbarLayoutSettings { Strip = strip.Select(t => t.ToString()).ToArray() };
    }
}
