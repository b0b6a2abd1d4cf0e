using System.Reflection;
using System.Runtime.CompilerServices;
using Zenrenor.Capture;
using Zenrenor.Capture.Mac;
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

    private static object? Call(string name, params object?[] arguments)
    {
        var method = typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
        try { return method.Invoke(null, arguments); }
        catch (TargetInvocationException ex) { throw ex.InnerException!; }
    }

    /// <summary>A topology holding the given displays, made without its constructor, which asks CoreGraphics.</summary>
    private static MacDisplayTopology Topology(params MonitorInfo[] monitors)
    {
        var topology = (MacDisplayTopology)RuntimeHelpers.GetUninitializedObject(typeof(MacDisplayTopology));
        foreach (var (field, value) in new (string, object)[] { ("_gate", new object()), ("_monitors", monitors.ToList()) })
            typeof(MacDisplayTopology).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(topology, value);
        return topology;
    }

    private static (int, int) ResolveRecordingSize(RecordingTarget target, MacDisplayTopology? topology = null)
        => ((int, int))Call("ResolveRecordingSize", target, topology, null)!;

    [Fact]
    public void A_region_is_recorded_at_its_own_size()
        => Assert.Equal((640, 360), ResolveRecordingSize(RecordingTarget.ForRegion(new PhysicalRect(5, 7, 640, 360))));

    [Fact]
    public void A_display_is_recorded_at_its_pixel_size()
    {
        var topology = Topology(
            new MonitorInfo { Id = "1", Bounds = new PhysicalRect(0, 0, 1440, 900) },
            new MonitorInfo { Id = "2", Bounds = new PhysicalRect(1440, 0, 5120, 2880), Dpi = 192 });

        Assert.Equal((5120, 2880), ResolveRecordingSize(new RecordingTarget { Kind = RecordingSourceKind.Display, MonitorId = "2" }, topology));
    }

    [Fact]
    public void A_display_that_is_gone_cannot_be_recorded()
        => Assert.Throws<InvalidOperationException>(() => ResolveRecordingSize(
            new RecordingTarget { Kind = RecordingSourceKind.Display, MonitorId = "9" },
            Topology(new MonitorInfo { Id = "1", Bounds = new PhysicalRect(0, 0, 1440, 900) })));

    [Fact]
    public void Without_Vision_there_is_no_recogniser()
        => Assert.Null(Call("BuildRecogniser"));

    [Fact]
    public void Without_Vision_no_recognition_queue_is_started()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zenrenor-mac-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        using var index = LibraryIndex.OpenOrRecover(Path.Combine(folder, "library.db"), out _);

        Call("StartTextRecognitionQueue", index);

        Assert.Null(typeof(Program).GetField("_recognitionQueue", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null));
    }
}
