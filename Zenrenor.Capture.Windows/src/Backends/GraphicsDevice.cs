using System.Runtime.InteropServices;
using SkiaSharp;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Direct3D device objects for the two platform capture paths. Windows.Graphics.Capture
/// needs the device wrapped for WinRT; Desktop Duplication needs the raw COM interface,
/// so both are created here from one device.
/// </summary>
internal sealed class GraphicsDevice : IDisposable
{
    private readonly IntPtr _d3dDevice;
    private readonly IntPtr _dxgiDevice;
    private readonly IntPtr _immediateContext;

    private GraphicsDevice(IntPtr d3dDevice, IntPtr dxgiDevice, IntPtr immediateContext,
                           IDirect3DDevice winrtDevice)
    {
        _d3dDevice = d3dDevice;
        _dxgiDevice = dxgiDevice;
        _immediateContext = immediateContext;
        WinRtDevice = winrtDevice;
    }

    public IDirect3DDevice WinRtDevice { get; }

    /// <summary>Raw DXGI device, an <c>IDXGIDevice</c> pointer for Desktop Duplication.</summary>
    public IntPtr DxgiDevice => _dxgiDevice;

    internal IntPtr D3D11Device => _d3dDevice;
    internal IntPtr ImmediateContext => _immediateContext;

    public static GraphicsDevice? TryCreate(out string reason)
    {
        // Stays as the answer only when every driver attempt fails before setting its own reason.
        reason = "no Direct3D device could be created";

        // Hardware first, then WARP as a software fallback so a display without a
        // usable GPU stack still produces frames rather than nothing.
        foreach (var (type, label) in new[] { (Direct3DInterop.DriverTypeHardware, "hardware"), (Direct3DInterop.DriverTypeWarp, "WARP software rasteriser") })
        {
            var created = Direct3DInterop.D3D11CreateDevice(
                adapter: 0,
                driverType: type,
                software: 0,
                flags: Direct3DInterop.CreateDeviceBgraSupport,
                featureLevels: 0,
                featureLevelCount: 0,
                sdkVersion: Direct3DInterop.D3D11SdkVersion,
                out var device,
                out _,
                out var context);
            // A failed attempt keeps its reason and moves on, so the last failure is the one
            // reported.
            if (created != 0 || device == IntPtr.Zero)
            {
                reason = $"Direct3D device creation failed on {label}: {Direct3DInterop.DescribeHResult(created)}";
                continue;
            }

            int queried;
            if ((queried = Marshal.QueryInterface(device, Direct3DInterop.IidDxgiDevice, out var dxgi)) != 0 ||
                dxgi == IntPtr.Zero)
            {
                // Each failure path releases exactly what this attempt already acquired, in
                // reverse order.
                Release(context);
                Release(device);
                reason = $"the Direct3D device on {label} is not a DXGI device, which should be impossible";
                // The HRESULT is captured but not put into the message.
                _ = queried;
                continue;
            }

            var wrapped = Direct3DInterop.CreateDirect3D11DeviceFromDXGIDevice(dxgi, out var winrtPointer);
            if (wrapped != 0 || winrtPointer == IntPtr.Zero)
            {
                Release(dxgi);
                Release(context);
                Release(device);
                reason = $"the {label} device could not be handed to Windows.Graphics.Capture: " +
                         Direct3DInterop.DescribeHResult(wrapped);
                continue;
            }

            try
            {
                // The WinRT wrapper takes its own reference, so the raw pointer is released in
                // finally on success and failure alike.
                var winrtDevice = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(winrtPointer);
                reason = $"using the {label} device";
                // The device, DXGI and context references move into the instance and are released
                // in Dispose.
                return new GraphicsDevice(device, dxgi, context, winrtDevice);
            }
            finally
            {
                Release(winrtPointer);
            }
        }

        // Reached only when every driver type failed; reason then describes the last attempt.
        return null;
    }

    /// <summary>
    /// Wait for a copy that ran out of time and dispose its result whenever it finally
    /// arrives, observing any failure so it is not left unobserved.
    /// </summary>
    internal static void DisposeWhenItArrives(Task<SoftwareBitmap> copy)
    {
        // Runs on the thread pool, not on the caller, because the caller already gave up waiting.
        copy.ContinueWith(
            static finished =>
            {
                // A faulted or cancelled copy has no result to dispose; reading Exception marks it
                // observed.
                if (finished.Status == TaskStatus.RanToCompletion)
                    finished.Result?.Dispose();
                else
                    _ = finished.Exception; // observed, so it is not reported as unobserved
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>The fixed phrase for "GPU copy did not finish this frame", so log output
    /// cannot mistake it for an access or read-back failure.</summary>
    internal const string CopyTimedOut = "the graphics driver did not finish copying the frame in time";

    /// <summary>
    /// Copies a Direct3D surface (from Windows.Graphics.Capture) and reads it back into an
    /// opaque BGRA bitmap, waiting on the WinRT bitmap copy behind a bounded timeout so a
    /// stalled driver cannot hold the capture worker forever. <paramref name="error"/> is
    /// the fixed timeout phrase when the copy did not finish, which callers turn into a
    /// failure class.
    /// </summary>
    public static SKBitmap? ReadSurface(IDirect3DSurface surface, TimeSpan timeout, out string? error)
    {
        error = null;
        SoftwareBitmap? software = null;
        try
        {
            // Task.Run lets the WinRT async operation be waited on with a timeout from synchronous
            // code.
            var copy = Task.Run(async () => await SoftwareBitmap.CreateCopyFromSurfaceAsync(
                surface, BitmapAlphaMode.Premultiplied));
            // On timeout the surface copy is abandoned, not cancelled, so its result must still be
            // cleaned up.
            if (!copy.Wait(timeout))
            {
                // The copy may still finish later; dispose whatever it produced then.
                DisposeWhenItArrives(copy);
                error = CopyTimedOut;
                return null;
            }

            // Result cannot block here because Wait already returned true.
            software = copy.Result;
            if (software is null)
            {
                error = "the frame copy produced nothing";
                return null;
            }

            // Pixels are copied into a new Skia bitmap, so disposing software in finally
            // afterwards is fine.
            return ReadSoftwareBitmap(software, out error);
        }
        catch (AggregateException aggregate)
        {
            // Task.Wait and Result wrap failures; the inner message is the meaningful one.
            error = $"the frame could not be read back: {aggregate.InnerException?.Message ?? aggregate.Message}";
            return null;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            error = $"the frame could not be read back: {ex.Message}";
            return null;
        }
        finally
        {
            software?.Dispose();
        }
    }

    /// <summary>
    /// Reads a Desktop Duplication frame back to the CPU by copying its texture into a
    /// CPU-readable staging texture and mapping that.
    /// </summary>
    internal SKBitmap? ReadDesktopDuplicationFrame(IntPtr desktopResource, out string? error)
    {
        error = null;

        // The duplicated frame arrives as an IDXGIResource; the copy needs the texture
        // interface for CreateTexture2D/CopyResource.
        int queriedTexture;
        if ((queriedTexture = Marshal.QueryInterface(
                 desktopResource, Direct3DInterop.IidD3D11Texture2D, out var sourceTexture)) != 0 ||
            sourceTexture == IntPtr.Zero)
        {
            error = "The captured desktop frame was not a Direct3D texture.";
            _ = queriedTexture;
            return null;
        }

        try
        {
            return ReadTexture(sourceTexture, out error);
        }
        finally
        {
            // Balances the reference added by QueryInterface; the caller keeps its own
            // desktopResource.
            Marshal.Release(sourceTexture);
        }
    }

    private SKBitmap? ReadTexture(IntPtr sourceTexture, out string? error)
    {
        error = null;
        var texture = (Direct3DInterop.ID3D11Texture2D)Marshal.GetObjectForIUnknown(sourceTexture);
        texture.GetDesc(out var sourceDescription);
        // A zero-sized texture cannot produce a staging copy or a bitmap.
        if (sourceDescription.Width == 0 || sourceDescription.Height == 0)
        {
            error = "The captured desktop frame reported no size.";
            return null;
        }

        // Same size, format and sampling as the source so CopyResource accepts it; only usage and
        // CPU access differ.
        var staging = new Direct3DInterop.D3D11Texture2DDesc
        {
            Width = sourceDescription.Width,
            Height = sourceDescription.Height,
            MipLevels = sourceDescription.MipLevels,
            ArraySize = sourceDescription.ArraySize,
            Format = sourceDescription.Format,
            SampleCount = sourceDescription.SampleCount,
            SampleQuality = sourceDescription.SampleQuality,
            Usage = Direct3DInterop.D3D11UsageStaging,
            BindFlags = 0,
            CPUAccessFlags = Direct3DInterop.D3D11CpuAccessRead,
            MiscFlags = 0
        };

        int created;
        if ((created = ((Direct3DInterop.ID3D11Device)Marshal.GetObjectForIUnknown(_d3dDevice))
                .CreateTexture2D(staging, initialData: 0, out var stagingTexture)) != 0 ||
            stagingTexture == IntPtr.Zero)
        {
            error = "A CPU-readable copy of the frame could not be created: " +
                    Direct3DInterop.DescribeHResult(created);
            return null;
        }

        try
        {
            var context = (Direct3DInterop.ID3D11DeviceContext)Marshal.GetObjectForIUnknown(_immediateContext);
            // Queued on the immediate context; Map below waits for the copy before exposing the
            // pixels.
            context.CopyResource(stagingTexture, sourceTexture);

            int mapped;
            // Map type 1 requests read access, matching the staging texture's CPU read flag.
            if ((mapped = context.Map(stagingTexture, subresource: 0,
                                          Direct3DInterop.D3D11MapRead, mapFlags: 0,
                                          out var mapping)) != 0)
            {
                error = "The frame copy could not be read back: " +
                        Direct3DInterop.DescribeHResult(mapped);
                return null;
            }
            try
            {
                // Assumes the mapping covers RowPitch for every row, including the last.
                var sourceLength = (long)mapping.RowPitch * staging.Height;
                var bitmap = GpuPixels.Read(mapping.PData, (int)mapping.RowPitch,
                                            (int)staging.Width, (int)staging.Height,
                                            sourceLength);
                if (bitmap is null)
                    error = $"The frame layout was not usable: {staging.Width}x{staging.Height}, " +
                            $"stride {mapping.RowPitch}, format {staging.Format}";
                return bitmap;
            }
            finally
            {
                // Unmap always runs, even if the copy throws, since the mapping belongs to the
                // context.
                context.Unmap(stagingTexture, subresource: 0);
            }
        }
        finally
        {
            Marshal.Release(stagingTexture);
        }
    }

    /// <summary>Reads a frame copy back to the CPU (BGRA8, premultiplied alpha).</summary>
    internal static unsafe SKBitmap? ReadSoftwareBitmap(SoftwareBitmap software, out string? error)
    {
        error = null;
        using var buffer = software.LockBuffer(BitmapBufferAccessMode.Read);
        // buffer and reference are disposed on return, after GpuPixels.Read has already copied the
        // pixels.
        using var reference = buffer.CreateReference();
        var access = Direct3DInterop.AsByteAccess(reference);
        access.GetBuffer(out var bytes, out var available);
        // Without bytes there is nothing to copy, and available feeds the length check below.
        if (bytes == null || available == 0)
        {
            error = "the copied frame had no accessible pixels";
            return null;
        }

        var plane = buffer.GetPlaneDescription(0);
        // Plane 0 holds the pixels; its start index and stride place them in the buffer.
        var bitmap = GpuPixels.Read(
            (IntPtr)bytes + plane.StartIndex,
            plane.Stride,
            plane.Width,
            plane.Height,
            available - plane.StartIndex);
        if (bitmap is null)
            error = $"the frame layout was not usable: {plane.Width}x{plane.Height}, " +
                    $"stride {plane.Stride}, {available} bytes available";
        return bitmap;
    }

    private static void Release(IntPtr pointer)
    {
        if (pointer != IntPtr.Zero)
            Marshal.Release(pointer);
    }

    public void Dispose()
    {
        (WinRtDevice as IDisposable)?.Dispose();
        Release(_dxgiDevice);
        Release(_immediateContext);
        // The WinRT wrapper, the DXGI interface and the context all depend on this device, so it
        // is released last.
        Release(_d3dDevice); // last: the rest hold their own references to it anyway
    }
}
