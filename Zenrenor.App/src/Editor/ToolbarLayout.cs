/*
 * Keeps the pinned tool order in memory and funnels most edits through Apply. Apply ignores
 * results identical to the current order, writes the rest to the settings store when one exists,
 * and raises Changed. With no store, changes live only in this instance.
 */
using Zenrenor.App.Settings;
using Zenrenor.Core.Tools;

namespace Zenrenor.App.Editor;

/// <summary>
/// Observable pinned-tool order persisted as one value. Validation lives in <see cref="ToolbarLayoutSettings"/>;
/// this class owns changes and notifications.
/// </summary>
public sealed class ToolbarLayout
{
    readonly SettingsStore _store;
    List<ToolKind> _strip;

    public ToolbarLayout(SettingsStore store)
    {
        _store = store;
        // With no store, the order comes from a default ToolbarLayoutSettings.
        _strip = [.. (store?.Current.Toolbar ?? new ToolbarLayoutSettings()).Resolve()];
    }

    /// <summary>A layout backed by the running shell's settings store, if any.</summary>
    public static ToolbarLayout FromShell() => new ToolbarLayout(SnapApplication.Shell?.Settings);

    public event EventHandler? Changed;
    public IReadOnlyList<ToolKind> Strip => _strip;
    /// <summary>
    /// Overflow is recomputed on every read and keeps palette order.
    /// </summary>
    public IReadOnlyList<ToolKind> Overflow => [.. ToolRegistry.Palette.Where(t => !_strip.Contains(t))];
    public bool Contains(ToolKind tool) => _strip.Contains(tool);
    public void Hide(ToolKind tool) => Apply([.. _strip.Where(t => t != tool)]);
    /// <summary>
    /// Pin does nothing for tools already pinned or absent from the palette.
    /// </summary>
    public void Pin(ToolKind tool) { if (!_strip.Contains(tool) && ToolRegistry.Palette.Contains(tool)) { Apply([.. _strip, tool]); } }
    public void PinAt(ToolKind tool, int index)
    {
        if (_strip.Contains(tool) || !ToolRegistry.Palette.Contains(tool)) { return; }
        var next = _strip.ToList();
        next.Insert(Math.Clamp(index, 0, next.Count), tool);
        Apply(next);
    }
    public void MoveTo(ToolKind tool, int index) => Apply(Reordered(_strip, tool, index));
    public void Reset()
    {
        var default_ = ToolRegistry.Favourites.ToList();
        // Reset skips the store write and event when nothing is saved and the strip already
        // matches the favourites.
        if (_store?.Current.Toolbar.Strip is null && _strip.SequenceEqual(default_)) { return; }
        _strip = default_;
        _store?.Update(c => c with { Toolbar = new ToolbarLayoutSettings() });
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// The index is read after the tool is removed and then clamped. For example, with order A,B,C,
    /// moving A to 5 clamps to 2 and gives B,C,A. A tool that is not in the order returns an
    /// unchanged copy.
    /// </summary>
    public static IReadOnlyList<ToolKind> Reordered(IReadOnlyList<ToolKind> order, ToolKind tool, int index)
    {
        ArgumentNullException.ThrowIfNull(order);
        var next = order.ToList();
        var from = next.IndexOf(tool);
        if (from < 0) { return next; }
        next.RemoveAt(from);
        next.Insert(Math.Clamp(index, 0, next.Count), tool);
        return next;
    }
    void Apply(IEnumerable<ToolKind> next)
    {
        var list = next.ToList();
        // Because identical orders return here, a no-op move or drop raises no Changed event and
        // causes no rebuild.
        if (list.SequenceEqual(_strip)) { return; }
        _strip = list;
        _store?.Update(current => current with { Toolbar = ToolbarLayoutSettings.For(list) });
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
