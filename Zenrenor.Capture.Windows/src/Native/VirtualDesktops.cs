using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Windows.Native;

/// <summary>
/// The shell's virtual-desktop pinning service. These interfaces are not documented; their
/// identifiers are the ones Windows 10 and 11 ship, and a build that changes them makes the
/// casts fail, which the caller reports as "could not pin".
/// </summary>
internal static class VirtualDesktopGuids
{
    internal static readonly Guid ClsidImmersiveShell = new("c2f03a33-21f5-47fa-b4bb-156362a2f239");

    internal static readonly Guid ClsidVirtualDesktopPinnedApps = new("b5a399e7-1c87-46b8-88e9-fc5747b171bd");
}

/// <summary>IServiceProvider, as the immersive shell exposes it.</summary>
[ComImport]
[Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellServiceProvider
{
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object QueryService(ref Guid service, ref Guid riid);
}

[ComImport]
[Guid("1841c6d7-4f9d-42c0-af41-8747538f10e5")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IApplicationViewCollection
{
    [PreserveSig] int Slot_00_GetViews();
    [PreserveSig] int Slot_01_GetViewsByZOrder();
    [PreserveSig] int Slot_02_GetViewsByAppUserModelId();

    /// <summary>The view is a raw IApplicationView reference the caller releases.</summary>
    [PreserveSig]
    int GetViewForHwnd(nint hwnd, out nint view);
}

[ComImport]
[Guid("4ce81583-1e4c-4632-a621-07a53543148f")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IVirtualDesktopPinnedApps
{
    [PreserveSig] int Slot_00_IsAppIdPinned();
    [PreserveSig] int Slot_01_PinAppID();
    [PreserveSig] int Slot_02_UnpinAppID();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool IsViewPinned(nint view);

    void PinView(nint view);
}
