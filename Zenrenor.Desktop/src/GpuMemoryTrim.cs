using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Zenrenor.App.Views;

namespace Zenrenor.Desktop;

/// <summary>
/// Trims the graphics memory of a closed window's compositor: shortly after the close, a job posted to the
/// compositor's server thread calls IDXGIDevice3::Trim on the D3D11 device Avalonia renders with.
/// </summary>
/// <remarks>
/// Avalonia's internals are reached by reflection, so every missing piece ends in a reason in
/// <see cref="LastResult"/> rather than an exception. The overlay is left out.
/// </remarks>
internal static class GpuMemoryTrim
{
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
    /// <summary>
    /// The interface id of IDXGIDevice3, passed to QueryInterface below.
    /// </summary>
    private static readonly Guid DxgiDevice3 = new("6007896c-3244-4afd-bf18-a6d3beda5023");

    public static string LastResult { get; private set; } = "not run";

    /// <summary>
    /// A weak table, so remembering a window's compositor does not itself keep the window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Compositor> Compositors = new();

    /// <summary>
    /// Wired once from start-up: remembers each window's compositor when it opens and trims it after it closes.
    /// </summary>
    public static void InstallForAllWindows()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            // The overlay is never recorded, so its close finds nothing and is never trimmed.
            if (window is OverlayWindow) return; // the overlay is not trimmed
            if (ElementComposition.GetElementVisual(window)?.Compositor is { } compositor) Compositors.AddOrUpdate(window, compositor);
        }, RoutingStrategies.Direct);
        Window.WindowClosedEvent.AddClassHandler<Window>((window, _) =>
        {
            if (!Compositors.TryGetValue(window, out var compositor)) return;
            // Removed at once, so a second close event for the same window schedules nothing.
            Compositors.Remove(window);

            // Deferred on the UI thread, so the close has finished before the device is trimmed.
            DispatcherTimer.RunOnce(() => Schedule(compositor), TimeSpan.FromMilliseconds(300));
        }, RoutingStrategies.Direct);
    }

    public static void Schedule(Compositor compositor)
    {
        try
        {
            // Internal to Avalonia, so looked up by name; when it is missing, the result says so.
            var job = typeof(Compositor).GetMethod("PostServerJob", Any, [typeof(Action), typeof(bool)]);
            if (job is null) { LastResult = "no PostServerJob"; return; }

            // The job runs on the composition thread, which owns the device's D3D objects.
            job.Invoke(compositor, [new Action(() =>
            {
                // Read before LastResult is replaced: true only when no earlier run set any
                // result.
                var first = LastResult == "not run";
                LastResult = TrimOnRenderThread(compositor);

                // Only the first trim is logged, so the log does not gain a line per close.
                if (first) Zenrenor.Core.Diagnostics.CrashLog.Write("GPU memory trim after the overlay: " + LastResult);
            }), false]);
        }
        catch (Exception ex)
        {
            LastResult = "schedule failed: " + ex.GetType().Name;
        }
    }

    private static string TrimOnRenderThread(Compositor compositor)
    {
        try
        {
            // Each step is null-propagated, so any field or property missing in this Avalonia
            // build ends in the "no D3D11 device" reason rather than an exception.
            var server = typeof(Compositor).GetField("_server", Any)?.GetValue(compositor);
            var renderInterface = server?.GetType().GetProperty("RenderInterface", Any)?.GetValue(server);
            var lazy = renderInterface?.GetType().GetField("_gpuContext", Any)?.GetValue(renderInterface);
            var value = lazy?.GetType().GetProperty("Value", Any)?.GetValue(lazy);
            var display = value?.GetType().GetProperty("Display", Any)?.GetValue(value);
            var getDevice = display?.GetType().GetMethod("GetDirect3DDevice", Any);
            var ptr = getDevice?.Invoke(display, null) is nint p ? p : 0;
            if (ptr == 0) return "no D3D11 device (display " + (display?.GetType().Name ?? "none") + ")";
            // QueryInterface adds a reference to dxgiDevice3, which the finally below releases, whether or
            // not the trim succeeds.
            if (Marshal.QueryInterface(ptr, in DxgiDevice3, out var dxgiDevice3) != 0 || dxgiDevice3 == 0) return "the device is not IDXGIDevice3";
            try
            {
                var vtbl = Marshal.ReadIntPtr(dxgiDevice3);
                // Slot 17 of the IDXGIDevice3 vtable is Trim. The IUnknown, IDXGIObject,
                // IDXGIDevice, IDXGIDevice1 and IDXGIDevice2 methods come first.
                var trimFunction = Marshal.ReadIntPtr(vtbl, 17 * IntPtr.Size);
                Marshal.GetDelegateForFunctionPointer<TrimFn>(trimFunction)(dxgiDevice3);
                return "trimmed";
            }
            finally { Marshal.Release(dxgiDevice3); }
        }
        catch (Exception ex)
        {
            return "trim failed: " + ex.GetType().Name;
        }
    }

    /// <summary>
    /// COM methods use stdcall and take the interface pointer as their first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void TrimFn(nint self);
}
