using System.Reflection;
using System.Runtime.CompilerServices;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture.Mac.Tests;

/// <summary>
/// A MacDisplayTopology holding the given displays, made without its constructor (which asks
/// CoreGraphics), so the managed rules that read it can run off macOS.
/// </summary>
internal static class Displays
{
    public static MacDisplayTopology Of(params MonitorInfo[] monitors)
    {
        var topology = (MacDisplayTopology)RuntimeHelpers.GetUninitializedObject(typeof(MacDisplayTopology));
        Set(topology, "_gate", new object());
        Set(topology, "_monitors", monitors.ToList());
        return topology;
    }

    public static MonitorInfo Display(string id, int x, int y, int width, int height, int dpi = 96) => new()
    {
        Id = id,
        Bounds = new PhysicalRect(x, y, width, height),
        Dpi = dpi,
        IsPrimary = x == 0 && y == 0,
    };

    private static void Set(object target, string field, object value)
        => typeof(MacDisplayTopology).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);
}
