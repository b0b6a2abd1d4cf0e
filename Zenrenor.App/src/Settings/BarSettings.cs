namespace Zenrenor.App.Settings;

/// <summary>The widget bar's placement and behaviour — the floating window for the hotkeys and
/// quick flows, which stays private and high-level (SPEC §4.1, §8.3, §13.1). Geometry is in
/// logical pixels on the monitor the bar was last on; an unknown monitor opens on the primary
/// one rather than off-screen.</summary>
public sealed record BarSettings
{
    /// <summary>Which display edge the bar hangs off. It defaults to the top.</summary>
    public DockEdge Edge { get; init; } = DockEdge.Top;

    /// <summary>Where the bar sits along that edge, from 0.0 (the far end) to 1.0. Defaults to
    /// its old spot — the right end of a top bar, where it was the title bar's quick-toggle.</summary>
    public double EdgePosition { get; init; } = 0.85;

    /// <summary>Where the bar sits when floating rather than docked, as logical pixels. It is
    /// remembered apart from the docked geometry so the bar comes back where it was dropped.</summary>
    public int FloatingX { get; init; }

    /// <summary>The floating bar's top edge, in logical pixels — see <see cref="FloatingX"/>.</summary>
    public int FloatingY { get; init; }

    /// <summary>The desktop monitor the bar was last on. A monitor that has gone gives way to
    /// the primary one rather than leaving the bar off-screen.</summary>
    public string? MonitorId { get; init; }

    /// <summary>When set, the bar hides itself and peeks from the edge when the pointer finds it.
    /// It defaults to on: the bar exists to stay out of the way (SPEC §4.1, §8.3, §13.1).</summary>
    public bool AutoHide { get; init; } = true;

    /// <summary>How long the bar waits after the pointer leaves before it hides, in milliseconds.</summary>
    public int CollapseDelayMilliseconds { get; init; } = 900;

    /// <summary>How long the pointer must rest on the edge before the bar peeks out, in
    /// milliseconds — avoids firing by accident during normal work near the screen border.</summary>
    public int ExpandDelayMilliseconds { get; init; } = 120;

    /// <summary>The strip of the bar left showing while hidden, in logical pixels — the handle to
    /// catch. Slightly larger than the old title-bar reveal so the hidden bar is easier to hit.</summary>
    public int SliverThickness { get; init; } = 6;

    /// <summary>When set, the bar is brought back on screen if its saved monitor has gone.
    /// It defaults to on so a private bar cannot open somewhere unusable.</summary>
    public bool KeepWidgetOnScreen { get; init; } = true;

    /// <summary>Whether the editor opens along with the bar. It defaults to on: a running
    /// instance shows its editor (SPEC §13). The room it takes and its monitor are remembered
    /// as the editor's placement.</summary>
    public bool OpenEditorAtStartup { get; init; } = true;

    /// <summary>Checks the bar's own bounds: the position along the edge, the delays, and the
    /// thickness. Returns the first problem's message, or <c>null</c> when the bar reads cleanly.</summary>
    public string? Validate()
    {
        // Checks run in a fixed order and only the first failure is reported, so a record with
        // several bad fields shows one message at a time. Both ends of each range are allowed, so
        // 0 and 1 pass here.
        if (EdgePosition is < 0 or > 1)
            return "The bar's position along the edge must be between 0 and 1.";
        // A delay of 0 is allowed and means the bar hides as soon as the pointer leaves. The upper
        // bound is 10000 ms, which is 10 seconds.
        if (CollapseDelayMilliseconds is < 0 or > 10000)
            return "The hide delay must be between 0 and 10 seconds.";
        // The upper bound is 5000 ms, which is 5 seconds, so the ceiling is half the hide delay's.
        if (ExpandDelayMilliseconds is < 0 or > 5000)
            return "The reveal delay must be between 0 and 5 seconds.";
        // Unlike the delays, the floor here is 2 rather than 0, which keeps some strip of the
        // hidden bar showing.
        if (SliverThickness is < 2 or > 40)
            return "The sliver must be between 2 and 40 pixels thick.";
        // Null is the success signal here, not an empty string.
        return null;
    }
}
