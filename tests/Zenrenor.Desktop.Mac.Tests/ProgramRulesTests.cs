using System.Reflection;
using Zenrenor.Capture.Mac;
using Zenrenor.Capture.Mac.Tests;
using Zenrenor.Core;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recording;

namespace Zenrenor.Desktop.Mac.Tests;

/// <summary>The rules of the macOS program that decide without asking macOS, reached through its private helpers.</summary>
public class ProgramRulesTests
{
    public ProgramRulesTests()
    {
        // The availability path logs; the log goes to a folder of the test's own.
        Environment.SetEnvironmentVariable(AppPaths.DataRootVariable,
            Path.Combine(Path.GetTempPath(), "zenrenor-mac-tests-" + Environment.ProcessId));
    }

    /// <summary>
    /// Unwraps TargetInvocationException so a test sees the real exception type, such as
    /// InvalidOperationException.
    /// </summary>
    private static object? Call(string name, params object?[] arguments)
    {
        var method = typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
        try { return method.Invoke(null, arguments); }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    private static (int, int) ResolveRecordingSize(RecordingTarget target, MacDisplayTopology? topology = null)
        => ((int, int))Call("ResolveRecordingSize", target, topology, null)!;

    [Fact]
    public void A_region_is_recorded_at_its_own_size()
        => Assert.Equal((640, 360), ResolveRecordingSize(RecordingTarget.ForRegion(new PhysicalRect(5, 7, 640, 360))));

    [Fact]
    public void A_display_is_recorded_at_its_pixel_size()
    {
        // Display 2 is at 192 dpi, but the expected size is its pixel size as given, with no DPI
        // scaling.
        var topology = Displays.Of(Displays.Display("1", 0, 0, 1440, 900), Displays.Display("2", 1440, 0, 5120, 2880, dpi: 192));

        Assert.Equal((5120, 2880), ResolveRecordingSize(new RecordingTarget { Kind = RecordingSourceKind.Display, MonitorId = "2" }, topology));
    }

    /// <summary>
    /// An id missing from the topology throws instead of falling back to another display.
    /// </summary>
    [Fact]
    public void A_display_that_is_gone_cannot_be_recorded()
        => Assert.Throws<InvalidOperationException>(() => ResolveRecordingSize(
            new RecordingTarget { Kind = RecordingSourceKind.Display, MonitorId = "9" },
            Displays.Of(Displays.Display("1", 0, 0, 1440, 900))));
}
