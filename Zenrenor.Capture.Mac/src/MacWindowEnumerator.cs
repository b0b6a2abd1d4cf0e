using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Geometry;
using CoreGraphicsNative = Zenrenor.Capture.Mac.Native.CoreGraphics;
using CoreFoundationNative = Zenrenor.Capture.Mac.Native.CoreFoundation;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// The window server's windows through CGWindowList. A window's handle is its window number
/// (CGWindowID); bounds are turned from points into physical pixels through the topology. This
/// process's own windows are left out unless they were readmitted.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacWindowEnumerator : IWindowEnumerator, IWindowLifetime
{
    // kCGNormalWindowLevel, and the menu bar and status-item levels, which belong to no window.
    private const long NormalLayer = 0;
    private const long MainMenuLayer = 24;
    private const long StatusLayer = 25;
    private const long DraggingLayer = 500;

    private readonly MacDisplayTopology _topology;

    public MacWindowEnumerator(MacDisplayTopology topology)
    {
        _topology = topology ?? throw new ArgumentNullException(nameof(topology));
    }

    /// <summary>One row of the window list, in points.</summary>
    private readonly record struct Entry(uint Number, int Pid, long Layer, bool Transparent, CGRect Points,
        string? Owner, string? Name, long? Sharing, bool OnScreen);

    public IReadOnlyList<CapturableWindow> GetTopLevelWindows()
        => Describe(OnScreen().Where(e => e.Layer == NormalLayer && IsCapturable(e)));

    public IReadOnlyList<CapturableWindow> GetOwnedWindows(nint owner)
    {
        if (owner == 0) return [];
        var entries = OnScreen();
        var root = entries.FirstOrDefault(e => e.Number == (uint)owner);
        if (root.Number == 0) return [];

        // A window's popups, menus, panels and tooltips are the same application's windows on a
        // level above the normal one. Status items and the menu bar sit on levels of their own.
        return Describe(entries.Where(e => e.Pid == root.Pid && e.Number != root.Number
            && e.Layer > NormalLayer && e.Layer is not (MainMenuLayer or StatusLayer) && e.Layer < DraggingLayer
            && IsCapturable(e)));
    }

    public CapturableWindow? WindowAt(int x, int y)
        => GetTopLevelWindows().FirstOrDefault(w => w.Bounds.Contains(x, y));

    /// <summary>
    /// The innermost control under the point, from the Accessibility API; the window itself when
    /// Accessibility is not allowed or finds nothing of that window.
    /// </summary>
    public CapturableWindow? ElementAt(int x, int y)
    {
        var window = WindowAt(x, y);
        if (window is null) return null;

        var element = Accessibility.ElementAt(_topology.ToPoints(x, y));
        var owner = OnScreen().FirstOrDefault(e => e.Number == (uint)window.Handle);
        if (element is not { } found || found.Pid != owner.Pid) return window;

        var bounds = _topology.ToPixels(found.Frame);
        if (bounds.IsEmpty) return window;
        return window with { Bounds = bounds, VisibleBounds = bounds, IsUiElement = true, ElementType = found.Role };
    }

    /// <summary>The frontmost application's frontmost normal window.</summary>
    public CapturableWindow? GetForegroundWindow()
    {
        if (!AppKit.Available) return null;
        var pid = ObjC.InPool(() =>
        {
            var application = ObjC.Send(AppKit.SharedWorkspace, ObjC.Sel("frontmostApplication"));
            return application == 0 ? 0 : (int)ObjC.Send(application, ObjC.Sel("processIdentifier"));
        });
        if (pid == 0) return null;
        var front = OnScreen().Where(e => e.Pid == pid && e.Layer == NormalLayer && IsCapturable(e)).Take(1);
        return Describe(front).FirstOrDefault();
    }

    /// <summary>True when the window's sharing state is none, so captures cannot read it.</summary>
    public bool BlocksCapture(nint window)
        => Lookup(window) is { } entry && entry.Sharing == CoreGraphicsNative.WindowSharingNone;

    public bool Exists(nint windowHandle) => Lookup(windowHandle) is not null;

    /// <summary>A window that exists but is not on screen: minimised, hidden, or on another Space.</summary>
    public bool IsMinimised(nint windowHandle) => Lookup(windowHandle) is { OnScreen: false };

    private static bool IsCapturable(Entry entry)
        => !entry.Transparent
           && entry.Points.Size.Width > 1 && entry.Points.Size.Height > 1
           && (entry.Pid != Environment.ProcessId || MacCaptureReadmission.IsReadmitted(entry.Number));

    private IReadOnlyList<CapturableWindow> Describe(IEnumerable<Entry> entries)
    {
        var paths = new Dictionary<int, string?>();
        var windows = new List<CapturableWindow>();
        foreach (var entry in entries)
        {
            if (!paths.TryGetValue(entry.Pid, out var path))
                paths[entry.Pid] = path = ExecutablePath(entry.Pid);
            var bounds = _topology.ToPixels(entry.Points);
            windows.Add(new CapturableWindow
            {
                Handle = (nint)entry.Number,
                Bounds = bounds,
                VisibleBounds = bounds,
                Title = string.IsNullOrEmpty(entry.Name) ? null : entry.Name,
                ProcessName = entry.Owner,
                ExecutablePath = path,
            });
        }
        return windows;
    }

    private static string? ExecutablePath(int pid)
    {
        if (pid <= 0 || !AppKit.Available) return null;
        return ObjC.InPool(() =>
        {
            var application = ObjC.Send(ObjC.Class("NSRunningApplication"), ObjC.Sel("runningApplicationWithProcessIdentifier:"), pid);
            var url = application == 0 ? 0 : ObjC.Send(application, ObjC.Sel("executableURL"));
            return url == 0 ? null : ObjCCompletion.ReadNSString(ObjC.Send(url, ObjC.Sel("path")));
        });
    }

    private static List<Entry> OnScreen()
        => Read(CoreGraphicsNative.CGWindowListOption.OnScreenOnly | CoreGraphicsNative.CGWindowListOption.ExcludeDesktopElements, CoreGraphicsNative.NullWindowId);

    private static Entry? Lookup(nint handle)
    {
        if (handle == 0) return null;
        var number = (uint)handle;
        var found = Read(CoreGraphicsNative.CGWindowListOption.IncludingWindow, number).FirstOrDefault(e => e.Number == number);
        return found.Number == 0 ? null : found;
    }

    /// <summary>The window list, front to back.</summary>
    private static List<Entry> Read(uint option, uint relativeTo)
    {
        var entries = new List<Entry>();
        var list = CoreGraphicsNative.CGWindowListCopyWindowInfo(option, relativeTo);
        if (list == IntPtr.Zero) return entries;
        try
        {
            var count = CoreFoundationNative.CFArrayGetCount(list);
            for (nint i = 0; i < count; i++)
            {
                var info = CoreFoundationNative.CFArrayGetValueAtIndex(list, i);
                var number = CoreFoundationNative.GetInt64(info, CoreFoundationNative.WindowKeys.Number);
                var boundsValue = CoreFoundationNative.CFDictionaryGetValue(info, CoreFoundationNative.WindowKeys.Bounds);
                if (number is not { } id || boundsValue == IntPtr.Zero
                    || !CoreGraphicsNative.CGRectMakeWithDictionaryRepresentation(boundsValue, out var points))
                    continue;

                entries.Add(new Entry(
                    (uint)id,
                    (int)(CoreFoundationNative.GetInt64(info, CoreFoundationNative.WindowKeys.OwnerPid) ?? 0),
                    CoreFoundationNative.GetInt64(info, CoreFoundationNative.WindowKeys.Layer) ?? NormalLayer,
                    // A fractional alpha does not convert exactly and reads as null: only a
                    // window whose alpha is exactly zero counts as transparent.
                    CoreFoundationNative.GetInt64(info, CoreFoundationNative.WindowKeys.Alpha) == 0,
                    points,
                    CoreFoundationNative.ToManagedString(CoreFoundationNative.CFDictionaryGetValue(info, CoreFoundationNative.WindowKeys.OwnerName)),
                    CoreFoundationNative.ToManagedString(CoreFoundationNative.CFDictionaryGetValue(info, CoreFoundationNative.WindowKeys.Name)),
                    CoreFoundationNative.GetInt64(info, CoreGraphicsNative.SharingStateKey),
                    CoreFoundationNative.CFDictionaryGetValue(info, CoreGraphicsNative.IsOnscreenKey) == CoreFoundationNative.True));
            }
        }
        finally
        {
            CoreFoundationNative.CFRelease(list);
        }
        return entries;
    }
}
