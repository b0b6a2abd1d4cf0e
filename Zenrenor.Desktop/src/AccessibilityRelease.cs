using System.Reflection;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace Zenrenor.Desktop;

/// <summary>
/// Releases the automation nodes Avalonia's Windows backend caches for the controls of a closed window, so the cache
/// does not keep the window alive.
/// </summary>
/// <remarks>
/// The nodes sit in the static AutomationNode.s_nodes dictionary, keyed by their peer. Each node that belongs to the
/// closed window is detached from its peer and then released through AutomationNode.Release. Everything is reached
/// by reflection, so a change in Avalonia's internals turns the pass off rather than breaking the close.
/// </remarks>
internal static class AccessibilityRelease
{
    /// <summary>
    /// Static is included so the same flags find the static s_nodes field and the static Release
    /// method.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// The type is looked up by name in the assembly that holds Win32PlatformOptions; null here
    /// means the running Avalonia has no such type, and the pass reports itself unavailable.
    /// </summary>
    internal static Type? NodeType => typeof(Win32PlatformOptions).Assembly.GetType("Avalonia.Win32.Automation.AutomationNode");
    internal static Type? RootNodeType => typeof(Win32PlatformOptions).Assembly.GetType("Avalonia.Win32.Automation.RootAutomationNode");

    // The field name comes from the compiler of the running build; the absence turns the whole pass off rather than
    // breaking anything, and the release reason then says so.
    internal static FieldInfo? PeerField(Type? type) =>
        type?.GetField("<Peer>k__BackingField", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

    /// <summary>
    /// Holds the outcome of the last close, as text, so the effect of the pass can be checked
    /// without an exception ever leaving the close.
    /// </summary>
    public static string LastResult { get; private set; } = "not run";

    public static void Install()
    {
        // A class handler on Window covers every window, including ones created after Install,
        // with no per-window wiring.
        Window.WindowClosedEvent.AddClassHandler<Window>((window, _) => LastResult = Release(window), RoutingStrategies.Direct);
    }

    internal static string Release(Window window)
    {
        try
        {
            var nodeType = NodeType;
            var release = nodeType?.GetMethod("Release", Any, [typeof(AutomationPeer)]);
            var nodes = nodeType?.GetField("s_nodes", Any)?.GetValue(null) as System.Collections.IEnumerable;
            // Both the node type and the root node type must expose the peer field, since a node
            // is detached by walking its whole type chain and either field may be met there.
            if (nodes is null || release is null || PeerField(nodeType) is null || PeerField(RootNodeType) is null)
            {
                return "release unavailable: Avalonia's automation internals were not found";
            }

            // Copied to a list first, because Release removes entries from the live dictionary
            // while this loop runs.
            var entries = nodes.Cast<object>().ToList();
            if (entries.Count == 0)
            {
                return "released, 0 node(s) cut"; // nothing cached at all
            }

            // The entry type is taken from the first entry; all entries of one dictionary share
            // it, which is why an empty dictionary returns early above.
            var type = entries[0].GetType();
            var key = type.GetProperty("Key");
            var value = type.GetProperty("Value");
            var done = 0;
            foreach (var entry in entries)
            {
                if (key?.GetValue(entry) is not ControlAutomationPeer { Owner: { } owner } peer)
                {
                    continue; // not a control's peer, or one without an owner
                }
                // Nodes of other windows that are still open are left alone; only those whose
                // control climbs up to the closing window are cut.
                if (value?.GetValue(entry) is not { } node || !BelongsTo(owner, window))
                {
                    continue;
                }

                // Detach the node from its peer before releasing it, so the node no longer holds the control.
                for (var at = node.GetType(); at is not null && at != typeof(object); at = at.BaseType)
                {
                    // A root node's field is typed IRootProvider, so it gets the empty root; every
                    // other peer field gets the shared empty peer, so no field is left null.
                    PeerField(at)?.SetValue(node, PeerField(at)!.FieldType == typeof(IRootProvider) ? EmptyRoot.Instance : EmptyPeer.Value);
                }
                release.Invoke(null, [peer]);
                done++;
            }
            return $"released, {done} node(s) cut";
        }
        catch (Exception ex)
        {
            // Only the exception's type name is kept, so the close never throws, whatever
            // reflection fails.
            return "release failed: " + ex.GetType().Name;
        }
    }

    /// <summary>
    /// Climbs the parents, crossing from a popup to the window or control it belongs to, to see whether the control
    /// lives in the window.
    /// </summary>
    private static bool BelongsTo(StyledElement control, Window window)
    {
        for (StyledElement? at = control; at is not null; at = Up(at))
        {
            if (at == window)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Parent first; a popup's root has no logical parent, so the climb crosses to its owning top
    /// level, and a Popup crosses to its placement target.
    /// </summary>
    private static StyledElement? Up(StyledElement at) => at.Parent ?? (at as PopupRoot)?.ParentTopLevel
        ?? (at as Popup)?.PlacementTarget;

    /// <summary>
    /// Built lazily, once, around a fresh control that belongs to no window, and shared by every
    /// detached node.
    /// </summary>
    private static readonly Lazy<AutomationPeer> EmptyPeer = new(static () => new ControlAutomationPeer(new()));

    /// <summary>
    /// The root a released node is handed.
    /// </summary>
    private sealed class EmptyRoot : IRootProvider
    {
        public static readonly EmptyRoot Instance = new();

        /// <summary>
        /// Every member answers null, so a stale node that is still asked for focus or hit-testing
        /// finds nothing.
        /// </summary>
        public ITopLevelImpl? PlatformImpl => null;
        public AutomationPeer? GetFocus() => null;
        public AutomationPeer? GetPeerFromPoint(Point p) => null;
        public event EventHandler? FocusChanged { add { } remove { } }
    }
}
