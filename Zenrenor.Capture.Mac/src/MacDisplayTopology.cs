using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// The attached displays over CoreGraphics, in physical pixels: each display's bounds in points
/// (global, origin at the top left of the main display) times its backing scale. A display's id
/// is its CGDirectDisplayID in decimal.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed unsafe class MacDisplayTopology : IDisplayTopology
{
    private const uint MaxDisplays = 32;

    private readonly object _gate = new();
    private List<MonitorInfo> _monitors = [];
    private PhysicalRect _virtualDesktop;
    private GCHandle _self;

    /// <summary>Enumerates at once, and again whenever CoreGraphics reports a finished reconfiguration.</summary>
    public MacDisplayTopology()
    {
        Refresh();
        _self = GCHandle.Alloc(this, GCHandleType.Weak);
        CoreGraphics.CGDisplayRegisterReconfigurationCallback(&OnReconfigured, GCHandle.ToIntPtr(_self));
    }

    public IReadOnlyList<MonitorInfo> Monitors
    {
        get { lock (_gate) return _monitors; }
    }

    public PhysicalRect VirtualDesktop
    {
        get { lock (_gate) return _virtualDesktop; }
    }

    public MonitorInfo Primary => Monitors.FirstOrDefault(m => m.IsPrimary) ?? Monitors.FirstOrDefault()!;

    public event EventHandler? Changed;

    public MonitorInfo? MonitorAt(int x, int y) => Monitors.FirstOrDefault(m => m.Bounds.Contains(x, y));

    /// <summary>The display the pointer is on, or null when it cannot be told.</summary>
    public MonitorInfo? MonitorUnderPointer()
    {
        var pointer = CoreGraphics.PointerLocation();
        return MonitorAtPoints(Monitors, pointer.X, pointer.Y);
    }

    /// <summary>The display holding a point given in global display points.</summary>
    internal static MonitorInfo? MonitorAtPoints(IReadOnlyList<MonitorInfo> monitors, double xPoints, double yPoints)
    {
        foreach (var monitor in monitors)
        {
            var scale = ScaleOf(monitor);
            var b = monitor.Bounds;
            if (xPoints >= b.X / scale && xPoints < (b.X + b.Width) / scale
                && yPoints >= b.Y / scale && yPoints < (b.Y + b.Height) / scale)
                return monitor;
        }
        return null;
    }

    /// <summary>A rectangle in global points, in pixels at the scale of the display holding its centre.</summary>
    internal PhysicalRect ToPixels(CGRect points)
    {
        var monitor = MonitorAtPoints(Monitors, points.Origin.X + points.Size.Width / 2, points.Origin.Y + points.Size.Height / 2)
            ?? Primary;
        return ToPixels(points, monitor is null ? 1 : ScaleOf(monitor));
    }

    /// <summary>A pixel position in global points, at the scale of the display holding it.</summary>
    internal CGPoint ToPoints(int x, int y)
    {
        var monitor = MonitorAt(x, y) ?? Primary;
        var scale = monitor is null ? 1 : ScaleOf(monitor);
        return new CGPoint { X = x / scale, Y = y / scale };
    }

    internal static double ScaleOf(MonitorInfo monitor) => monitor.ScaleFactor > 0 ? monitor.ScaleFactor : 1;

    public void Refresh()
    {
        var ids = new uint[MaxDisplays];
        if (CoreGraphics.CGGetActiveDisplayList(MaxDisplays, ids, out var count) != 0) count = 0;
        var main = CoreGraphics.CGMainDisplayID();
        var screens = ReadScreens();

        var found = new List<MonitorInfo>();
        foreach (var id in ids.Take((int)Math.Min(count, MaxDisplays)))
        {
            var scale = BackingScale(id);
            var bounds = ToPixels(CoreGraphics.CGDisplayBounds(id), scale);
            screens.TryGetValue(id, out var screen);
            found.Add(new MonitorInfo
            {
                Id = id.ToString(CultureInfo.InvariantCulture),
                DeviceName = screen.Name ?? $"Display {id}",
                Bounds = bounds,
                WorkArea = screen.VisibleFrame is { } visible ? ToPixels(visible, scale) : bounds,
                Dpi = (int)Math.Round(96 * scale),
                IsPrimary = id == main,
            });
        }

        var desktop = found.Aggregate(default(PhysicalRect), (union, m) => union.Union(m.Bounds));
        bool changed;
        lock (_gate)
        {
            changed = !found.SequenceEqual(_monitors) || desktop != _virtualDesktop;
            _monitors = found;
            _virtualDesktop = desktop;
        }

        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pixels per point of the display's current mode; 1 when it cannot be read.</summary>
    private static double BackingScale(uint display)
    {
        var mode = CoreGraphics.CGDisplayCopyDisplayMode(display);
        if (mode == IntPtr.Zero) return 1;
        try
        {
            var points = (double)CoreGraphics.CGDisplayModeGetWidth(mode);
            var pixels = (double)CoreGraphics.CGDisplayModeGetPixelWidth(mode);
            return points > 0 && pixels > 0 ? pixels / points : 1;
        }
        finally
        {
            CoreGraphics.CGDisplayModeRelease(mode);
        }
    }

    private static PhysicalRect ToPixels(CGRect points, double scale) => new(
        (int)Math.Round(points.Origin.X * scale),
        (int)Math.Round(points.Origin.Y * scale),
        (int)Math.Round(points.Size.Width * scale),
        (int)Math.Round(points.Size.Height * scale));

    /// <summary>
    /// Each NSScreen's name and visible frame (without menu bar and Dock), keyed by display id. The
    /// frame is turned from AppKit's bottom-up coordinates into CoreGraphics' top-down ones.
    /// </summary>
    private static Dictionary<uint, (string? Name, CGRect? VisibleFrame)> ReadScreens()
    {
        var screens = new Dictionary<uint, (string?, CGRect?)>();
        if (!AppKit.Available) return screens;
        try
        {
            ObjC.InPool(() =>
            {
                var mainHeight = CoreGraphics.CGDisplayBounds(CoreGraphics.CGMainDisplayID()).Size.Height;
                var numberKey = Foundation.String("NSScreenNumber");
                var nameSelector = ObjC.Sel("localizedName");
                foreach (var screen in Foundation.Items(ObjC.Send(ObjC.Class("NSScreen"), ObjC.Sel("screens"))))
                {
                    var number = ObjC.Send(ObjC.Send(screen, ObjC.Sel("deviceDescription")), ObjC.Sel("objectForKey:"), numberKey);
                    if (number == 0) continue;
                    var id = (uint)ObjC.Send(number, ObjC.Sel("unsignedIntValue"));
                    var frame = ObjC.SendReturnRect(screen, ObjC.Sel("visibleFrame"));
                    frame.Origin.Y = mainHeight - (frame.Origin.Y + frame.Size.Height);
                    var name = ObjC.SendBool1(screen, ObjC.Sel("respondsToSelector:"), nameSelector)
                        ? ObjCCompletion.ReadNSString(ObjC.Send(screen, nameSelector))
                        : null;
                    screens[id] = (name, frame);
                }
            });
        }
        catch (Exception ex)
        {
            CrashLog.Write("The screens' names and work areas could not be read", ex);
        }
        return screens;
    }

    [UnmanagedCallersOnly]
    private static void OnReconfigured(uint display, uint flags, IntPtr userInfo)
    {
        // Each change is reported twice; only the second, finished state is read.
        if ((flags & CoreGraphics.DisplayBeginConfigurationFlag) != 0) return;
        try
        {
            if (GCHandle.FromIntPtr(userInfo).Target is MacDisplayTopology topology)
                topology.Refresh();
        }
        catch (Exception ex)
        {
            CrashLog.Write("The display layout could not be read again after it changed", ex);
        }
    }
}
