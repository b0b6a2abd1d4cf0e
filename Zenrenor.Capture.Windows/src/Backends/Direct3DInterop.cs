/*
 * Declares the native entry points, COM interface layouts and sequential structs that the capture
 * backends use to reach Direct3D 11, DXGI desktop duplication and Windows.Graphics.Capture without
 * a generated projection. The interfaces are ComImport declarations. Their Slot_ placeholder
 * members exist only to push the used methods to their native vtable positions, and the structs
 * mirror native layouts field for field. Three helpers sit on top. GetCaptureItemInterop builds an
 * HSTRING class name, fetches an activation factory and wraps it. GetDirtyRects sizes and copies
 * the dirty rectangle metadata of the current duplicated frame. DescribeHResult turns the result
 * constants declared here into readable text. No state is kept between calls, and raw pointers
 * returned through out IntPtr parameters carry a COM reference that the caller must release.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using WinRT;

namespace Zenrenor.Capture.Windows.Backends;

/// <summary>
/// Hand-written interface projections and declarations for the native Direct3D 11
/// and DXGI desktop duplication APIs.
///
/// Member order within each interface is part of its contract and is copied
/// member for member from the corresponding Windows header.
/// </summary>
internal static partial class Direct3DInterop
{
    /// <summary>
    /// Interface identifiers for factory and query calls. Where an interface below carries a Guid
    /// attribute, the matching field here must hold the same value, or a pointer requested by field
    /// and a cast to the interface would name different interfaces.
    /// </summary>
    internal static readonly Guid IidDxgiDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    internal static readonly Guid IidDxgiOutput1 = new("00cddea8-939b-4b83-a340-a685226666cc");
    internal static readonly Guid IidDxgiSurface = new("cafcb56c-6ac3-4889-bf47-9e23bbd260ec");
    internal static readonly Guid IidDxgiResource = new("035f3ab4-482e-4e50-b41f-8a7f8bd8960b");
    internal static readonly Guid IidGraphicsCaptureItem = new("79c3f95b-31f7-4ec2-a464-632ef5d30760");
    /// <summary>
    /// Same value as the Guid attribute on IGraphicsCaptureItemInterop, so the factory pointer
    /// requested with it can be cast to that interface.
    /// </summary>
    internal static readonly Guid IidGraphicsCaptureItemInterop = new("3628e81b-3cac-4c60-b7f4-23ce0e0c3356");
    internal static readonly Guid IidD3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    internal static readonly Guid IidD3D11Device = new("db6f6ddb-ac77-4e88-8253-819df9bbf140");
    internal static readonly Guid IidD3D11DeviceContext = new("c0bfa96c-e089-44fb-8eaf-26f8796190da");

    // Values used when creating a D3D 11 device.
    internal const uint D3D11SdkVersion = 7;
    /// <summary>
    /// Values for the driverType argument of D3D11CreateDevice: hardware uses a display adapter,
    /// and WARP is the software rasterizer.
    /// </summary>
    internal const uint DriverTypeHardware = 1;
    internal const uint DriverTypeWarp = 5;
    internal const uint CreateDeviceBgraSupport = 32;

    // Resource description values used when reading a captured image back to
    // system memory.  A staging texture can be mapped for the CPU to read.
    internal const uint D3D11UsageStaging = 3;
    /// <summary>
    /// Goes into D3D11Texture2DDesc.CPUAccessFlags together with Usage set to D3D11UsageStaging, so
    /// the texture can be passed to Map with D3D11MapRead as the map type.
    /// </summary>
    internal const uint D3D11CpuAccessRead = 131072;
    internal const uint D3D11MapRead = 1;

    // DXGI result values returned by desktop duplication.
    internal const int DxgiErrorWaitTimeout = unchecked((int)0x887A0027);
    /// <summary>
    /// These values are negative when read as int, which is why each is built with an unchecked
    /// cast. They compare directly against the int results of the PreserveSig methods below.
    /// </summary>
    internal const int DxgiErrorAccessLost = unchecked((int)0x887A0026);
    internal const int DxgiErrorUnsupported = unchecked((int)0x887A0004);
    internal const int DxgiErrorNotCurrentlyAvailable = unchecked((int)0x887A0022);
    internal const int DxgiErrorSessionDisconnected = unchecked((int)0x887A0028);

    // General COM result values.
    internal const int EAccessDenied = unchecked((int)0x80070005);
    internal const int EInvalidArg = unchecked((int)0x80070057);

    // The success result.
    internal const int SOk = 0;

    /// <summary>
    /// Frees an HSTRING made by WindowsCreateString. GetCaptureItemInterop calls it in a finally
    /// block, so the class name is released on every path once it exists.
    /// </summary>
    [DllImport("combase.dll", ExactSpelling = true)]
    internal static extern int WindowsDeleteString(IntPtr hstring);

    /// <summary>
    /// featureLevels and featureLevelCount may be zero to take the runtime's default list. device
    /// and immediateContext come back as raw COM pointers holding one reference each.
    /// </summary>
    [LibraryImport("d3d11.dll")]
    internal static partial int D3D11CreateDevice(
        IntPtr adapter,
        uint driverType,
        IntPtr software,
        uint flags,
        IntPtr featureLevels,
        uint featureLevelCount,
        uint sdkVersion,
        out IntPtr device,
        out uint featureLevel,
        out IntPtr immediateContext);

    /// <summary>
    /// Wraps a DXGI device pointer in a WinRT Direct3D device object, returned as a raw pointer
    /// with its own reference.
    /// </summary>
    [LibraryImport("d3d11.dll")]
    internal static partial int CreateDirect3D11DeviceFromDXGIDevice(
        IntPtr dxgiDevice,
        out IntPtr graphicsDevice);

    [LibraryImport("d3d11.dll")]
    internal static partial int CreateDirect3D11SurfaceFromDXGISurface(
        IntPtr dxgiSurface,
        out IntPtr graphicsSurface);

    /// <summary>
    /// The string is marshalled as UTF-16 and length counts UTF-16 code units, so passing
    /// string.Length matches the native expectation.
    /// </summary>
    [LibraryImport("combase.dll", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial int WindowsCreateString(
        string source,
        int length,
        out IntPtr hstring);

    /// <summary>
    /// classId is an HSTRING handle such as the one built in GetCaptureItemInterop, and iid is
    /// passed to the native call by reference.
    /// </summary>
    [LibraryImport("combase.dll")]
    internal static partial int RoGetActivationFactory(
        IntPtr classId,
        in Guid iid,
        out IntPtr factory);

    /// <summary>
    /// Obtains the marshalling interface for converting an HWND or HMONITOR into a
    /// GraphicsCaptureItem, or null if the activation factory cannot be obtained.
    /// </summary>
    internal static IGraphicsCaptureItemInterop? GetCaptureItemInterop()
    {
        const string ClassName = "Windows.Graphics.Capture.GraphicsCaptureItem";

        // A failure here returns null before anything needs cleaning up, since no HSTRING was
        // created.
        int hr = WindowsCreateString(ClassName, ClassName.Length, out IntPtr classNameHstring);
        if (hr != SOk)
        {
            return null;
        }

        try
        {
            hr = RoGetActivationFactory(
                classNameHstring,
                IidGraphicsCaptureItemInterop,
                out IntPtr factory);
            // A failed result and a null pointer both mean no factory, so the caller gets null
            // either way.
            if (hr != SOk || factory == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // GetObjectForIUnknown gives a runtime callable wrapper with its own reference,
                // and the cast queries it for the interop interface. A failed cast throws after
                // both finally blocks have run.
                return (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);
            }
            finally
            {
                // Drops the reference handed out by RoGetActivationFactory; the wrapper's own
                // reference keeps the factory alive.
                Marshal.Release(factory);
            }
        }
        finally
        {
            // Runs whether the factory lookup failed, succeeded or threw.
            WindowsDeleteString(classNameHstring);
        }
    }

    internal static IMemoryBufferByteAccess AsByteAccess(IMemoryBufferReference reference)
    {
        // The CsWinRT As extension queries the WinRT buffer reference for the native byte access
        // interface declared below.
        return reference.As<IMemoryBufferByteAccess>();
    }

    /// <summary>
    /// Disposes an object if it is disposable.
    /// </summary>
    internal static void CloseIfClosable(object? candidate)
    {
        // Null and non-disposable inputs are ignored, so callers can pass any object without
        // checking it first.
        if (candidate is IDisposable d)
        {
            d.Dispose();
        }
    }

    /// <summary>
    /// Reads the current frame's dirty rectangle list into an array of rectangles.
    /// The rectangles are in the same coordinate space as the captured texture.
    /// </summary>
    internal static Win32Rect[] GetDirtyRects(IDxgiOutputDuplication duplication, uint metadataSizeHint)
    {
        uint capacity = metadataSizeHint;
        // A zero hint gives no size, so DXGI is asked for one with an empty buffer first.
        if (capacity == 0)
        {
            // With a zero-size buffer, a success result means the frame has no dirty rectangles. A
            // failure with a non-zero required size means they exist and need that many bytes. A
            // failure with zero required also returns an empty array.
            if (duplication.GetFrameDirtyRectsRaw(0, IntPtr.Zero, out uint required) == SOk || required == 0)
            {
                return Array.Empty<Win32Rect>();
            }

            capacity = required;
        }

        // capacity is a byte count, not a rectangle count. The buffer is freed in the finally
        // block on every path.
        IntPtr buffer = Marshal.AllocHGlobal((int)capacity);
        try
        {
            // Any failure of the actual read, including a hint smaller than the data, gives an
            // empty array rather than an exception.
            if (duplication.GetFrameDirtyRectsRaw(capacity, buffer, out uint bytesWritten) != SOk)
            {
                return Array.Empty<Win32Rect>();
            }

            // Converts bytes to whole rectangles without reading past the allocation. With
            // Win32Rect at 16 bytes, capacity 64 and bytesWritten 48 give min(3, 4) = 3
            // rectangles, and integer division drops any trailing partial rectangle.
            int count = (int)Math.Min(bytesWritten / (uint)Marshal.SizeOf<Win32Rect>(), capacity / (uint)Marshal.SizeOf<Win32Rect>());
            if (count <= 0)
            {
                return Array.Empty<Win32Rect>();
            }

            var rects = new Win32Rect[count];
            for (int i = 0; i < count; i++)
            {
                // Rectangles sit at a fixed stride from the buffer start because Win32Rect is
                // sequential with four int fields.
                nint p = buffer + (i * Marshal.SizeOf<Win32Rect>());
                rects[i] = Marshal.PtrToStructure<Win32Rect>(p);
            }

            return rects;
        }
        finally
        {
            // Frees the buffer even when the read failed or PtrToStructure threw.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Turns a Direct3D or DXGI failure result into a short explanation.
    /// </summary>
    internal static string DescribeHResult(int hr) => hr switch
    {
        EAccessDenied => "access was denied, which usually means the secure desktop is in front",
        DxgiErrorAccessLost => "the display changed mode or resolution during the capture",
        DxgiErrorNotCurrentlyAvailable => "desktop duplication is already in use by another application",
        DxgiErrorSessionDisconnected => "this session is not attached to a desktop",
        DxgiErrorWaitTimeout => "no new frame arrived before the timeout",
        DxgiErrorUnsupported => "this display adapter does not offer desktop duplication",
        _ => $"an unexpected problem in the graphics driver stopped the display from being read. " +
             $"Updating the graphics driver usually fixes this if it keeps happening. (Driver code 0x{hr:X8}.)",
    };

    /// <summary>
    /// The window and monitor projections of a GraphicsCaptureItem are not otherwise
    /// reachable from C#, so the interop factory is declared explicitly.
    /// </summary>
    [ComImport]
    [Guid("3628e81b-3cac-4c60-b7f4-23ce0e0c3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// Both methods return their result code directly. On success, result holds a referenced
        /// pointer to the interface named by iid. The handle is an HWND for CreateForWindow and an
        /// HMONITOR for CreateForMonitor.
        /// </summary>
        [PreserveSig]
        int CreateForWindow(
            IntPtr window,
            in Guid iid,
            out IntPtr result);

        [PreserveSig]
        int CreateForMonitor(
            IntPtr monitor,
            in Guid iid,
            out IntPtr result);
    }

    /// <summary>
    /// The IsBorderRequired property is exposed on version 3 of the
    /// GraphicsCaptureSession interface, so it is declared here with that
    /// version's IID.
    /// </summary>
    [ComImport]
    [Guid("f2cdd966-22ae-5ea1-9596-3a289344c3be")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphicsCaptureSession3
    {
        /// <summary>
        /// The interface is declared as IUnknown-based, so the three IInspectable methods every
        /// WinRT interface carries are spelled out to keep the border property accessors at their
        /// native slots.
        /// </summary>
        [PreserveSig]
        int Slot_00_GetIids(out int iidCount, out IntPtr iids);

        [PreserveSig]
        int Slot_01_GetRuntimeClassName(out IntPtr className);

        [PreserveSig]
        int Slot_02_GetTrustLevel(out int trustLevel);

        /// <summary>
        /// U1 marshals the flag as one byte, matching the WinRT boolean.
        /// </summary>
        [PreserveSig]
        int GetIsBorderRequired([System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] out bool value);

        [PreserveSig]
        int SetIsBorderRequired([System.Runtime.InteropServices.MarshalAs(UnmanagedType.U1)] bool value);
    }

    /// <summary>
    /// GetBuffer lacks PreserveSig, so a failing result is thrown as an exception instead of being
    /// returned.
    /// </summary>
    [ComImport]
    [Guid("5b0d3235-4dba-4d44-865e-8f1d0e4fd04d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMemoryBufferByteAccess
    {
        /// <summary>
        /// buffer points into the memory behind the WinRT buffer, and capacity is its size in
        /// bytes.
        /// </summary>
        unsafe void GetBuffer(out byte* buffer, out uint capacity);
    }

    /// <summary>
    /// CreateTexture2D is the third method after IUnknown, so the two placeholders must stay in
    /// front of it.
    /// </summary>
    [ComImport]
    [Guid("db6f6ddb-ac77-4e88-8253-819df9bbf140")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ID3D11Device
    {
        [PreserveSig] int Slot_00_CreateBuffer();
        [PreserveSig] int Slot_01_CreateTexture1D();
        /// <summary>
        /// initialData may be IntPtr.Zero for an uninitialized texture. texture comes back as a raw
        /// pointer with one reference.
        /// </summary>
        [PreserveSig] int CreateTexture2D(
            in D3D11Texture2DDesc desc,
            IntPtr initialData,
            out IntPtr texture);
    }

    [ComImport]
    [Guid("c0bfa96c-e089-44fb-8eaf-26f8796190da")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ID3D11DeviceContext
    {
        /// <summary>
        /// The first four slots are the device child methods the context inherits. The placeholders
        /// that follow keep Map, Unmap and CopyResource at their native positions, so none may be
        /// removed or reordered.
        /// </summary>
        [PreserveSig] int Slot_00_GetDevice();
        [PreserveSig] int Slot_01_GetPrivateData();
        [PreserveSig] int Slot_02_SetPrivateData();
        [PreserveSig] int Slot_03_SetPrivateDataInterface();
        [PreserveSig] int Slot_04_VSSetConstantBuffers();
        [PreserveSig] int Slot_05_PSSetShaderResources();
        [PreserveSig] int Slot_06_PSSetShader();
        [PreserveSig] int Slot_07_PSSetSamplers();
        [PreserveSig] int Slot_08_VSSetShader();
        [PreserveSig] int Slot_09_DrawIndexed();
        [PreserveSig] int Slot_10_Draw();
        /// <summary>
        /// On success, mapped.PData points at the first row, and the resource stays mapped until
        /// Unmap is called with the same subresource.
        /// </summary>
        [PreserveSig] int Map(
            IntPtr resource,
            uint subresource,
            uint mapType,
            uint mapFlags,
            out D3D11MappedSubresource mapped);
        /// <summary>
        /// Has no native result, hence void. PreserveSig keeps the runtime from expecting a result
        /// code.
        /// </summary>
        [PreserveSig] void Unmap(IntPtr resource, uint subresource);
        [PreserveSig] int Slot_13_PSSetConstantBuffers();
        [PreserveSig] int Slot_14_IASetInputLayout();
        [PreserveSig] int Slot_15_IASetVertexBuffers();
        [PreserveSig] int Slot_16_IASetIndexBuffer();
        [PreserveSig] int Slot_17_DrawIndexedInstanced();
        [PreserveSig] int Slot_18_DrawInstanced();
        [PreserveSig] int Slot_19_GSSetConstantBuffers();
        [PreserveSig] int Slot_20_GSSetShader();
        [PreserveSig] int Slot_21_IASetPrimitiveTopology();
        [PreserveSig] int Slot_22_VSSetShaderResources();
        [PreserveSig] int Slot_23_VSSetSamplers();
        [PreserveSig] int Slot_24_Begin();
        [PreserveSig] int Slot_25_End();
        [PreserveSig] int Slot_26_GetData();
        [PreserveSig] int Slot_27_SetPredication();
        [PreserveSig] int Slot_28_GSSetShaderResources();
        [PreserveSig] int Slot_29_GSSetSamplers();
        [PreserveSig] int Slot_30_OMSetRenderTargets();
        [PreserveSig] int Slot_31_OMSetRenderTargetsAndUnorderedAccessViews();
        [PreserveSig] int Slot_32_OMSetBlendState();
        [PreserveSig] int Slot_33_OMSetDepthStencilState();
        [PreserveSig] int Slot_34_SOSetTargets();
        [PreserveSig] int Slot_35_DrawAuto();
        [PreserveSig] int Slot_36_DrawIndexedInstancedIndirect();
        [PreserveSig] int Slot_37_DrawInstancedIndirect();
        [PreserveSig] int Slot_38_Dispatch();
        [PreserveSig] int Slot_39_DispatchIndirect();
        [PreserveSig] int Slot_40_RSSetState();
        [PreserveSig] int Slot_41_RSSetViewports();
        [PreserveSig] int Slot_42_RSSetScissorRects();
        [PreserveSig] int Slot_43_CopySubresourceRegion();
        /// <summary>
        /// Copies the whole source into the destination on the GPU. Nothing is returned, so a size
        /// or format mismatch is not reported here.
        /// </summary>
        [PreserveSig] void CopyResource(
            IntPtr destinationResource,
            IntPtr sourceResource);
    }

    [ComImport]
    [Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ID3D11Texture2D
    {
        /// <summary>
        /// Seven slots from the device child and resource base interfaces come before GetDesc.
        /// </summary>
        [PreserveSig] int Slot_00_GetDevice();
        [PreserveSig] int Slot_01_GetPrivateData();
        [PreserveSig] int Slot_02_SetPrivateData();
        [PreserveSig] int Slot_03_SetPrivateDataInterface();
        [PreserveSig] int Slot_04_GetType();
        [PreserveSig] int Slot_05_SetEvictionPriority();
        [PreserveSig] int Slot_06_GetEvictionPriority();
        /// <summary>
        /// Fills desc with the texture's size, format, usage and flags; no result code is returned.
        /// </summary>
        [PreserveSig] void GetDesc(out D3D11Texture2DDesc desc);
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Win32Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Right and Bottom are exclusive, so Left 10 and Right 110 give a width of 100. An
        /// inverted rectangle gives a negative value.
        /// </summary>
        public readonly int Width => this.Right - this.Left;
        public readonly int Height => this.Bottom - this.Top;
    }

    /// <summary>
    /// The sample description is flattened into SampleCount and SampleQuality, keeping the native
    /// layout so the struct can be passed to CreateTexture2D and filled by GetDesc.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct D3D11Texture2DDesc
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public uint Format;
        public uint SampleCount;
        public uint SampleQuality;
        public uint Usage;
        public uint BindFlags;
        public uint CPUAccessFlags;
        public uint MiscFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct D3D11MappedSubresource
    {
        public IntPtr PData;
        /// <summary>
        /// Can exceed the width times the bytes per pixel because of row padding, so pixel rows
        /// must be stepped by RowPitch.
        /// </summary>
        public uint RowPitch;
        public uint DepthPitch;
    }

    /// <summary>
    /// The native description nests a display mode. Its six fields are flattened here in the same
    /// order, followed by rotation and the system memory flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DxgiOutduplDesc
    {
        public uint ModeWidth;
        public uint ModeHeight;
        public uint RefreshRateNumerator;
        public uint RefreshRateDenominator;
        public uint Format;
        public uint ScanlineOrdering;
        public uint Scaling;
        public uint Rotation;
        /// <summary>
        /// Bool marshals as a four-byte Win32 BOOL, unlike the one-byte U1 used for the WinRT flag
        /// above.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(UnmanagedType.Bool)]
        public bool DesktopImageInSystemMemory;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DxgiOutduplPointerPosition
    {
        public int X;
        public int Y;
        [System.Runtime.InteropServices.MarshalAs(UnmanagedType.Bool)]
        public bool Visible;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DxgiOutduplFrameInfo
    {
        /// <summary>
        /// 64-bit fields matching the native LARGE_INTEGER timestamps.
        /// </summary>
        public long LastPresentTime;
        public long LastMouseUpdateTime;
        public uint AccumulatedFrames;
        [System.Runtime.InteropServices.MarshalAs(UnmanagedType.Bool)]
        public bool RectsCoalesced;
        [System.Runtime.InteropServices.MarshalAs(UnmanagedType.Bool)]
        public bool ProtectedContentMaskedOut;
        /// <summary>
        /// Laid out inline, so the size fields after it keep their native offsets.
        /// </summary>
        public DxgiOutduplPointerPosition PointerPosition;
        /// <summary>
        /// A byte size of the kind GetDirtyRects accepts as its hint; when given zero,
        /// GetDirtyRects queries the size itself.
        /// </summary>
        public uint TotalMetadataBufferSize;
        public uint PointerShapeBufferSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DxgiOutputDesc
    {
        /// <summary>
        /// Inline fixed buffer of 32 UTF-16 characters, as CharSet.Unicode selects, marshalled to a
        /// string.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public Win32Rect DesktopCoordinates;
        [System.Runtime.InteropServices.MarshalAs(UnmanagedType.Bool)]
        public bool AttachedToDesktop;
        public uint Rotation;
        /// <summary>
        /// The monitor handle of this output, the kind of value CreateForMonitor takes.
        /// </summary>
        public IntPtr Monitor;
    }

    [ComImport]
    [Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDxgiDevice
    {
        /// <summary>
        /// The four placeholders are the DXGI object base methods, leaving GetAdapter at its native
        /// slot.
        /// </summary>
        [PreserveSig] int Slot_00_SetPrivateData();
        [PreserveSig] int Slot_01_SetPrivateDataInterface();
        [PreserveSig] int Slot_02_GetPrivateData();
        [PreserveSig] int Slot_03_GetParent();
        [PreserveSig] int GetAdapter(out IntPtr adapter);
    }

    [ComImport]
    [Guid("2411e7e1-12ac-4ccf-bd14-9798e8534dc0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDxgiAdapter
    {
        [PreserveSig] int Slot_00_SetPrivateData();
        [PreserveSig] int Slot_01_SetPrivateDataInterface();
        [PreserveSig] int Slot_02_GetPrivateData();
        [PreserveSig] int Slot_03_GetParent();
        /// <summary>
        /// index counts from zero, and a failure result comes back once it passes the last output.
        /// </summary>
        [PreserveSig] int EnumOutputs(uint index, out IntPtr output);
    }

    [ComImport]
    [Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDxgiOutput
    {
        [PreserveSig] int Slot_00_SetPrivateData();
        [PreserveSig] int Slot_01_SetPrivateDataInterface();
        [PreserveSig] int Slot_02_GetPrivateData();
        [PreserveSig] int Slot_03_GetParent();
        [PreserveSig] int GetDesc(out DxgiOutputDesc desc);
        [PreserveSig] int Slot_05_GetDisplayModeList();
        [PreserveSig] int Slot_06_FindClosestMatchingMode();
        [PreserveSig] int Slot_07_WaitForVBlank();
        [PreserveSig] int Slot_08_TakeOwnership();
        [PreserveSig] int Slot_09_ReleaseOwnership();
        [PreserveSig] int Slot_10_GetGammaControlCapabilities();
        [PreserveSig] int Slot_11_SetGammaControl();
        [PreserveSig] int Slot_12_GetGammaControl();
        [PreserveSig] int Slot_13_SetDisplaySurface();
        [PreserveSig] int Slot_14_GetDisplaySurfaceData();
        [PreserveSig] int Slot_15_GetFrameStatistics();
    }

    /// <summary>
    /// Repeats every slot of the base output interface as placeholders, including GetDesc, so
    /// DuplicateOutput lands after the three version-one additions.
    /// </summary>
    [ComImport]
    [Guid("00cddea8-939b-4b83-a340-a685226666cc")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDxgiOutput1
    {
        [PreserveSig] int Slot_00_SetPrivateData();
        [PreserveSig] int Slot_01_SetPrivateDataInterface();
        [PreserveSig] int Slot_02_GetPrivateData();
        [PreserveSig] int Slot_03_GetParent();
        [PreserveSig] int Slot_04_GetDesc();
        [PreserveSig] int Slot_05_GetDisplayModeList();
        [PreserveSig] int Slot_06_FindClosestMatchingMode();
        [PreserveSig] int Slot_07_WaitForVBlank();
        [PreserveSig] int Slot_08_TakeOwnership();
        [PreserveSig] int Slot_09_ReleaseOwnership();
        [PreserveSig] int Slot_10_GetGammaControlCapabilities();
        [PreserveSig] int Slot_11_SetGammaControl();
        [PreserveSig] int Slot_12_GetGammaControl();
        [PreserveSig] int Slot_13_SetDisplaySurface();
        [PreserveSig] int Slot_14_GetDisplaySurfaceData();
        [PreserveSig] int Slot_15_GetFrameStatistics();
        [PreserveSig] int Slot_16_GetDisplayModeList1();
        [PreserveSig] int Slot_17_FindClosestMatchingMode1();
        [PreserveSig] int Slot_18_GetDisplaySurfaceData1();
        /// <summary>
        /// duplication comes back as a raw referenced pointer. Failures may be any of the DXGI
        /// values above, each of which DescribeHResult explains.
        /// </summary>
        [PreserveSig] int DuplicateOutput(
            IntPtr device,
            out IntPtr duplication);
    }

    [ComImport]
    [Guid("191cfac3-a341-470d-b26e-a864f428319c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDxgiOutputDuplication
    {
        [PreserveSig] int Slot_00_SetPrivateData();
        [PreserveSig] int Slot_01_SetPrivateDataInterface();
        [PreserveSig] int Slot_02_GetPrivateData();
        [PreserveSig] int Slot_03_GetParent();
        [PreserveSig] int GetDesc(out DxgiOutduplDesc desc);
        /// <summary>
        /// DxgiErrorWaitTimeout means no frame arrived within the timeout. On success,
        /// desktopResource is a referenced resource, and the frame stays held until ReleaseFrame.
        /// </summary>
        [PreserveSig] int AcquireNextFrame(
            uint timeoutMilliseconds,
            out DxgiOutduplFrameInfo frameInfo,
            out IntPtr desktopResource);
        /// <summary>
        /// A zero size with a null buffer reports the needed size in requiredBytes, which
        /// GetDirtyRects relies on.
        /// </summary>
        [PreserveSig] int GetFrameDirtyRectsRaw(
            uint bufferSizeBytes,
            IntPtr buffer,
            out uint requiredBytes);
        [PreserveSig] int Slot_07_GetFrameMoveRects();
        [PreserveSig] int Slot_08_GetFramePointerShape();
        [PreserveSig] int Slot_09_MapDesktopSurface();
        [PreserveSig] int Slot_10_UnMapDesktopSurface();
        /// <summary>
        /// Must follow each successful AcquireNextFrame before the next frame is acquired.
        /// </summary>
        [PreserveSig] int ReleaseFrame();
    }
}
