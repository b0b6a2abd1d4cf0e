using SkiaSharp;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Styles;

/// <summary>
/// Quick styles + the per-tool active style — the in-memory state that the styles panel operates on:
/// an in-memory list, change events, deterministic observable state.
///
/// The library is pure data — it does not hit disk itself; callers snapshot it through
/// <see cref="Defaults"/> and <see cref="LastUsed"/> and restore it with the Seed methods.
///
/// Active style is per-tool: each drawing tool has its own "what new strokes look like" preset. Applying a Quick
/// Style replaces the active style for its tool; the user can then tweak individual controls, which mutates the
/// active style for just that tool.
/// </summary>
public sealed class StyleLibrary
{
    /// <summary>
    /// Active lookups try these in order: _active, then _defaults, then _theme.
    /// </summary>
    private readonly List<QuickStyle> _styles = [];
    private readonly Dictionary<ToolKind, AnnotationStyle> _active = [];
    private readonly Dictionary<ToolKind, AnnotationStyle> _defaults = [];
    private readonly Dictionary<ToolKind, AnnotationStyle> _theme = [];

    // Alongside each stored style, the scale its stroke widths were SIZED AT. Everything that hands a style back
    // out at a capture's scale re-expresses it from that recorded scale. A missing or zero scale marks a style
    // that never went through a sizing path, and it is handed back unchanged.
    private readonly Dictionary<ToolKind, float> _activeScale = [];
    private readonly Dictionary<ToolKind, float> _defaultScale = [];

    /// <summary>Empty library. Useful for tests / focused behaviour.</summary>
    public StyleLibrary() { }

    /// <summary>
    /// The given styles are added as they are, with no check for duplicate ids or names.
    /// </summary>
    public StyleLibrary(IEnumerable<QuickStyle> styles) => _styles.AddRange(styles);

    /// <summary>Read-only snapshot of every saved quick style.</summary>
    public IReadOnlyList<QuickStyle> All => _styles;

    /// <summary>Raised whenever styles, active styles or defaults change.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Quick styles applicable to <paramref name="tool"/>: user-created first (most-recently used first), then
    /// built-ins, each ordered by their order and then by name. Empty if no style is registered for the tool.
    /// </summary>
    public IReadOnlyList<QuickStyle> For(ToolKind tool) =>
        _styles.Where(s => s.Tool == tool)
            .OrderBy(s => s.BuiltIn ? 1 : 0)                              // user styles first
            .ThenByDescending(s => s.BuiltIn ? DateTimeOffset.MinValue : (s.LastUsedUtc ?? DateTimeOffset.MinValue))
            .ThenBy(s => s.Order)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The current active style for <paramref name="tool"/> as stored. Falls back to the custom default, then to
    /// the theme style; a tool with no known style returns <see cref="ToolDefaults.For"/>'s baseline.
    /// </summary>
    public AnnotationStyle Active(ToolKind tool)
    {
        // Returned exactly as stored, with no scale applied; callers that draw should use the
        // overloads that take a capture size.
        if (_active.TryGetValue(tool, out AnnotationStyle? s)) return s;
        if (_defaults.TryGetValue(tool, out s)) return s;
        if (_theme.TryGetValue(tool, out s)) return s;
        return ToolDefaults.For(tool);
    }

    /// <summary>
    /// The active style for <paramref name="tool"/> as it will size the next stroke on a capture of
    /// <paramref name="captureSize"/>, at the unzoomed sizing scale.
    /// </summary>
    public AnnotationStyle Active(ToolKind tool, SKSize captureSize) =>
        Active(tool, captureSize, 0d);

    /// <summary>
    /// As <see cref="Active(ToolKind,SKSize)"/>, but measured at the zoom-aware sizing scale
    /// <see cref="ToolSizing.ScaleFor"/> picks for <paramref name="viewZoom"/>.
    /// </summary>
    public AnnotationStyle Active(ToolKind tool, SKSize captureSize, double viewZoom) =>
        Active(tool, ToolSizing.ScaleFor(captureSize.Width, captureSize.Height, viewZoom));

    /// <summary>
    /// The fallback order matches the unscaled Active: active, then custom default, then theme,
    /// then the ToolDefaults baseline.
    /// </summary>
    private AnnotationStyle Active(ToolKind tool, float scale)
    {
        // A stored style sized at 2 and drawn at 3 is scaled by 3 / 2 = 1.5, so a stroke width of
        // 4 becomes 6. With no recorded scale, the style passes through at face value.
        if (_active.TryGetValue(tool, out AnnotationStyle? s)) return Rederive(s, _activeScale, tool, scale);
        if (_defaults.TryGetValue(tool, out s)) return Rederive(s, _defaultScale, tool, scale);
        // Theme and baseline styles carry no recorded scale; they are scaled directly.
        if (_theme.TryGetValue(tool, out s)) return s.ScaledBy(scale);
        return ToolDefaults.For(tool).ScaledBy(scale);
    }

    /// <summary>
    /// A stored style re-expressed from the scale it was sized at (<paramref name="scales"/>) to the scale
    /// it is about to draw at. A style with no recorded scale passes through at face value.
    /// </summary>
    private static AnnotationStyle Rederive(AnnotationStyle stored, Dictionary<ToolKind, float> scales,
        ToolKind tool, float scale) =>
        scales.TryGetValue(tool, out float sizedAt) && sizedAt > 0f
            ? stored.ScaledBy(scale / sizedAt)
            : stored;

    /// <summary>
    /// A stored style re-expressed at scale one. A style with no recorded scale passes through unchanged.
    /// </summary>
    private static AnnotationStyle Normalised(AnnotationStyle stored, Dictionary<ToolKind, float> scales, ToolKind tool) =>
        scales.TryGetValue(tool, out float sizedAt) && sizedAt > 0f
            ? stored.ScaledBy(1f / sizedAt)
            : stored;

    /// <summary>
    /// The scale <paramref name="tool"/>'s stored style was sized at. 0 marks a stored style with no recorded
    /// scale, and a tool with no stored style reports 1.
    /// </summary>
    public float ScaleOf(ToolKind tool) =>
        _active.ContainsKey(tool) ? _activeScale.GetValueOrDefault(tool)
            : _defaults.ContainsKey(tool) ? _defaultScale.GetValueOrDefault(tool)
            : 1f;

    /// <summary>
    /// Replaces the active style for <paramref name="tool"/>; fires <see cref="Changed"/>. When the tool had no
    /// active style, any leftover recorded scale is dropped; otherwise the recorded scale is kept.
    /// </summary>
    public void SetActive(ToolKind tool, AnnotationStyle style)
    {
        // Without a sizedAt, a tool that already has an active style keeps its recorded scale, so
        // the new style is read as sized at that same scale. A tool with no active style starts
        // with no scale, and its style is then handed out unchanged at every capture size.
        if (!_active.ContainsKey(tool)) _activeScale.Remove(tool);
        _active[tool] = style;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// As <see cref="SetActive(ToolKind,AnnotationStyle)"/>, but records the scale <paramref name="style"/> was
    /// expressed at. Zero or less keeps the style but drops any recorded scale.
    /// </summary>
    public void SetActive(ToolKind tool, AnnotationStyle style, float sizedAt)
    {
        _active[tool] = style;
        // A non-positive sizedAt removes any old scale, so a stale scale can never rescale the new
        // style.
        if (sizedAt > 0f) _activeScale[tool] = sizedAt; else _activeScale.Remove(tool);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Custom default for <paramref name="tool"/>, or null. Independent of <see cref="Active(ToolKind)"/>: defaults
    /// mean "fresh strokes on this tool start at X", while active means "what's currently being drawn".
    /// </summary>
    public AnnotationStyle? Default(ToolKind tool) =>
        _defaults.TryGetValue(tool, out AnnotationStyle? s) ? s : null;

    /// <summary>
    /// Every custom default re-expressed at scale one — the form the settings snapshot stores.
    /// </summary>
    public IReadOnlyDictionary<ToolKind, AnnotationStyle> Defaults =>
        _defaults.ToDictionary(p => p.Key, p => Normalised(p.Value, _defaultScale, p.Key));

    public bool HasDefault(ToolKind tool) => _defaults.ContainsKey(tool);

    /// <summary>
    /// Sets a custom default for one tool and clears that tool's active style, so the tool falls back to the
    /// new default immediately.
    /// </summary>
    public void SetDefault(ToolKind tool, AnnotationStyle style) => SetDefault(tool, style, 0f);

    /// <summary>
    /// As <see cref="SetDefault(ToolKind,AnnotationStyle)"/>, but records the scale the style was sized at.
    /// </summary>
    public void SetDefault(ToolKind tool, AnnotationStyle style, float sizedAt)
    {
        ArgumentNullException.ThrowIfNull(style);
        _defaults[tool] = style;
        if (sizedAt > 0f) _defaultScale[tool] = sizedAt; else _defaultScale.Remove(tool);
        // The active style is dropped along with its scale, so Active falls through to the new
        // default straight away.
        _active.Remove(tool);
        _activeScale.Remove(tool);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Removes a custom default — tool falls back to theme-derived style.</summary>
    public bool ClearDefault(ToolKind tool)
    {
        // Nothing is removed, so no event fires and the caller gets false.
        if (!_defaults.Remove(tool)) return false;
        _defaultScale.Remove(tool);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Replaces the library of custom defaults wholesale. Used at startup to restore from settings.</summary>
    public void SeedDefaults(IReadOnlyDictionary<ToolKind, AnnotationStyle>? defaults)
    {
        // The old defaults are cleared first, so a null or empty argument leaves no custom
        // defaults at all; Changed still fires.
        _defaults.Clear();
        _defaultScale.Clear();
        if (defaults is not null)
            foreach ((ToolKind kind, AnnotationStyle style) in defaults)
            {
                _defaults[kind] = style;
                // Restored values are stored at scale one.
                _defaultScale[kind] = 1f;
            }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The active style of every tool that has one, re-expressed at scale one — for the settings snapshot.
    /// </summary>
    public IReadOnlyDictionary<ToolKind, AnnotationStyle> LastUsed =>
        _active.ToDictionary(p => p.Key, p => Normalised(p.Value, _activeScale, p.Key));

    /// <summary>Replaces the active styles wholesale (restored from settings at startup). Mirrors SeedDefaults.</summary>
    public void SeedLastUsed(IReadOnlyDictionary<ToolKind, AnnotationStyle>? lastUsed)
    {
        // As with SeedDefaults, a null argument clears every active style, and tools fall back to
        // their default, theme or baseline.
        _active.Clear();
        _activeScale.Clear();
        if (lastUsed is not null)
            foreach ((ToolKind kind, AnnotationStyle style) in lastUsed)
            {
                _active[kind] = style;
                _activeScale[kind] = 1f;   // restored values are stored at scale one
            }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Saves <paramref name="style"/> as a new Quick Style for <paramref name="tool"/>. If a style with the
    /// same name already exists for that tool it's overwritten (no duplicates by (tool, name)).
    /// </summary>
    public QuickStyle Save(string name, ToolKind tool, AnnotationStyle style)
    {
        // Names match case-insensitively within one tool, so "Red" replaces "red" for the same
        // tool, while the same name on another tool is a separate style.
        int existing = _styles.FindIndex(s => s.Tool == tool && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        QuickStyle saved = QuickStyle.Create(name, tool, style) with
        {
            Order = existing >= 0 ? _styles[existing].Order : _styles.Count(s => s.Tool == tool),
        };
        // An overwritten entry keeps its list position but takes the Id and fields that
        // QuickStyle.Create gives the new style.
        if (existing >= 0) _styles[existing] = saved; else _styles.Add(saved);
        Changed?.Invoke(this, EventArgs.Empty);
        return saved;
    }

    /// <summary>
    /// Applies a Quick Style to its tool — replaces the active style for that tool with the saved one and bumps
    /// LastUsedUtc so user styles surface near the front of the strip next time.
    /// </summary>
    public AnnotationStyle Apply(string styleId)
    {
        int idx = _styles.FindIndex(s => s.Id == styleId);
        // An unknown id throws rather than returning a default, and then neither the active style
        // nor Changed is touched.
        if (idx < 0) throw new KeyNotFoundException($"No quick style with id '{styleId}'.");
        // Records are immutable, so the bumped copy has to be written back into the list for For()
        // to see the new LastUsedUtc.
        QuickStyle q = _styles[idx] with { LastUsedUtc = DateTimeOffset.UtcNow };
        _styles[idx] = q;
        _active[q.Tool] = q.Style;
        // A quick style is stored without a scale, so it draws at the same widths on every capture
        // size until a sizing call records one.
        _activeScale.Remove(q.Tool);              // the saved style carries no recorded scale
        Changed?.Invoke(this, EventArgs.Empty);
        return q.Style;
    }

    /// <summary>Deletes a user Quick Style; built-ins cannot be deleted (returns false).</summary>
    public bool Delete(string styleId)
    {
        int idx = _styles.FindIndex(s => s.Id == styleId);
        // Built-ins and unknown ids both return false without raising Changed.
        if (idx < 0 || _styles[idx].BuiltIn) return false;
        _styles.RemoveAt(idx);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Hover-preview / theme-card-click: replaces the active style for every tool the theme covers, sized at
    /// scale one.
    /// </summary>
    public void ApplyTheme(Theme theme)
    {
        foreach ((ToolKind kind, AnnotationStyle style) in theme.ToolStyles)
        {
            _active[kind] = style;
            // Theme styles are stored at scale one, so on a capture whose scale is 2 they draw at
            // twice their listed widths.
            _activeScale[kind] = 1f;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Built-in Quick Styles: for each theme × each of its drawing tools, three variants — the theme style,
    /// <c>:bold</c>, and <c>:light</c>. The theme slot is seeded from the first built-in theme.
    /// </summary>
    public static StyleLibrary CreateDefault()
    {
        var library = new StyleLibrary();
        for (int number = 0; number < Theme.BuiltIn.Count; number++)
        {
            Theme theme = Theme.BuiltIn[number];
            // Sorting by tool makes the order in which styles are added the same on every run,
            // whatever order the theme's dictionary yields.
            foreach ((ToolKind tool, AnnotationStyle baseStyle) in theme.ToolStyles.OrderBy(p => p.Key))
            {
                // Order is v * 100 + theme number. With three themes, the plain variants get 0 to
                // 2, bold gets 100 to 102 and light gets 200 to 202, so each variant groups across
                // themes while there are fewer than 100 themes.
                int v = 0;
                foreach ((string suffix, string variant, AnnotationStyle style) in Variants(baseStyle))
                    library._styles.Add(new QuickStyle
                    {
                        Id = $"{theme.Id}:{tool}{suffix}",
                        Name = variant.Length == 0 ? theme.Name : $"{theme.Name} {variant}",
                        Tool = tool,
                        Style = style,
                        Order = (v++ * 100) + number,
                        BuiltIn = true,
                    });
            }
        }
        // The theme slot feeds only the fallback under active styles and custom defaults. Later
        // changes to either leave it untouched.
        foreach ((ToolKind tool, AnnotationStyle style) in Theme.BuiltIn[0].ToolStyles)
            library._theme[tool] = style;
        return library;
    }

    /// <summary>
    /// The per-tool variant set — the theme style, <c>:bold</c> (heavier stroke with a soft shadow), and
    /// <c>:light</c> (thinner dashed stroke without a shadow).
    /// </summary>
    private static IEnumerable<(string Suffix, string Variant, AnnotationStyle Style)> Variants(AnnotationStyle style)
    {
        // The plain variant has an empty suffix, so its id is just "theme:tool" and its name is
        // just the theme name.
        yield return (string.Empty, string.Empty, style);
        // Bold multiplies the stroke by 1.6, so a width of 5 becomes 8, and adds a soft shadow.
        yield return (":bold", "bold", style with
        {
            StrokeWidth = style.StrokeWidth * 1.6f,
            Fill = style.Fill.Alpha > 0 ? style.Fill : style.Fill,
            Shadow = ShadowStyle.Soft,
        });
        // Light multiplies the stroke by 0.6 but never goes below 1, so 10 becomes 6 and 1.2
        // becomes 1 rather than 0.72.
        yield return (":light", "light", style with
        {
            StrokeWidth = MathF.Max(1f, style.StrokeWidth * 0.6f),
            Dash = StrokeDash.Dash,
            Shadow = ShadowStyle.None,
        });
    }
}
