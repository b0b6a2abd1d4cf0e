using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Windows.Native;

/// <summary>
/// The UI Automation client (UIAutomationClient.h), as far as the scroll driver walks it. Every
/// vtable slot before a used method is declared, in the header's order.
/// </summary>
internal static class Uia
{
    /// <summary>
    /// UIA_ScrollPatternId, the pattern ID passed to GetCurrentPattern.
    /// </summary>
    internal const int UIA_ScrollPatternId = 10004;

    /// <summary>ScrollPattern's percent value for an axis that cannot scroll.</summary>
    internal const double UIA_ScrollPatternNoScroll = -1;

    /// <summary>
    /// CLSID_CUIAutomation.
    /// </summary>
    private static readonly Guid ClsidCUIAutomation = new("ff48dba4-60ef-4201-aa87-54103eef594e");

    /// <summary>CoCreateInstance(CLSID_CUIAutomation); null when the class cannot be created.</summary>
    internal static IUIAutomation? Create()
    {
        var type = Type.GetTypeFromCLSID(ClsidCUIAutomation, throwOnError: false);
        // The cast gives null when the created object does not expose IUIAutomation.
        return type is null ? null : Activator.CreateInstance(type) as IUIAutomation;
    }
}

/// <summary>The POINT that IUIAutomation::ElementFromPoint takes by value.</summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly struct UiaPoint
{
    /// <summary>
    /// X then Y, as in POINT; ElementFromPoint takes it by value, so the layout must stay two ints.
    /// </summary>
    public readonly int X;
    public readonly int Y;

    public UiaPoint(int x, int y)
    {
        X = x;
        Y = y;
    }
}

/// <summary>
/// COM calls go by vtable position. Each interface declares its methods in header order up to the
/// last one used; the Slot_ placeholders are never called and stand only to keep positions.
/// </summary>
[ComImport]
[Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomation
{
    /// <summary>
    /// PreserveSig throughout: methods return the HRESULT instead of throwing, so callers must
    /// check it before trusting the out values.
    /// </summary>
    [PreserveSig] int Slot_00_CompareElements();
    [PreserveSig] int Slot_01_CompareRuntimeIds();
    [PreserveSig] int Slot_02_GetRootElement();
    [PreserveSig] int Slot_03_ElementFromHandle();

    /// <summary>
    /// Slot 4, after IUnknown's three methods and the four placeholders above.
    /// </summary>
    [PreserveSig]
    int ElementFromPoint(UiaPoint point, out IUIAutomationElement element);

    /// <summary>
    /// Slots 5 to 12 stay declared so that GetRawViewWalker lands on slot 13. Removing or
    /// reordering one would call a different native method.
    /// </summary>
    [PreserveSig] int Slot_05_GetFocusedElement();
    [PreserveSig] int Slot_06_GetRootElementBuildCache();
    [PreserveSig] int Slot_07_ElementFromHandleBuildCache();
    [PreserveSig] int Slot_08_ElementFromPointBuildCache();
    [PreserveSig] int Slot_09_GetFocusedElementBuildCache();
    [PreserveSig] int Slot_10_CreateTreeWalker();
    [PreserveSig] int Slot_11_get_ControlViewWalker();
    [PreserveSig] int Slot_12_get_ContentViewWalker();

    /// <summary>get_RawViewWalker.</summary>
    [PreserveSig]
    int GetRawViewWalker(out IUIAutomationTreeWalker walker);
}

[ComImport]
[Guid("4042c624-389c-4afc-a630-9df854a541fc")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTreeWalker
{
    /// <summary>
    /// The first method of IUIAutomationTreeWalker, so no placeholders precede it.
    /// </summary>
    [PreserveSig]
    int GetParentElement(IUIAutomationElement element, out IUIAutomationElement parent);
}

[ComImport]
[Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElement
{
    /// <summary>
    /// Placeholders for slots 0 to 12, so that GetCurrentPattern falls on slot 13.
    /// </summary>
    [PreserveSig] int Slot_00_SetFocus();
    [PreserveSig] int Slot_01_GetRuntimeId();
    [PreserveSig] int Slot_02_FindFirst();
    [PreserveSig] int Slot_03_FindAll();
    [PreserveSig] int Slot_04_FindFirstBuildCache();
    [PreserveSig] int Slot_05_FindAllBuildCache();
    [PreserveSig] int Slot_06_BuildUpdatedCache();
    [PreserveSig] int Slot_07_GetCurrentPropertyValue();
    [PreserveSig] int Slot_08_GetCurrentPropertyValueEx();
    [PreserveSig] int Slot_09_GetCachedPropertyValue();
    [PreserveSig] int Slot_10_GetCachedPropertyValueEx();
    [PreserveSig] int Slot_11_GetCurrentPatternAs();
    [PreserveSig] int Slot_12_GetCachedPatternAs();

    /// <summary>
    /// Returns raw IUnknown for the caller to cast to IUIAutomationScrollPattern. An element
    /// without the pattern can return success with a null object.
    /// </summary>
    [PreserveSig]
    int GetCurrentPattern(int patternId, [MarshalAs(UnmanagedType.IUnknown)] out object pattern);

    [PreserveSig] int Slot_14_GetCachedPattern();
    [PreserveSig] int Slot_15_GetCachedParent();
    [PreserveSig] int Slot_16_GetCachedChildren();
    [PreserveSig] int Slot_17_get_CurrentProcessId();
    [PreserveSig] int Slot_18_get_CurrentControlType();
    [PreserveSig] int Slot_19_get_CurrentLocalizedControlType();
    [PreserveSig] int Slot_20_get_CurrentName();
    [PreserveSig] int Slot_21_get_CurrentAcceleratorKey();
    [PreserveSig] int Slot_22_get_CurrentAccessKey();
    [PreserveSig] int Slot_23_get_CurrentHasKeyboardFocus();
    [PreserveSig] int Slot_24_get_CurrentIsKeyboardFocusable();
    [PreserveSig] int Slot_25_get_CurrentIsEnabled();
    [PreserveSig] int Slot_26_get_CurrentAutomationId();
    [PreserveSig] int Slot_27_get_CurrentClassName();
    [PreserveSig] int Slot_28_get_CurrentHelpText();
    [PreserveSig] int Slot_29_get_CurrentCulture();
    [PreserveSig] int Slot_30_get_CurrentIsControlElement();
    [PreserveSig] int Slot_31_get_CurrentIsContentElement();
    [PreserveSig] int Slot_32_get_CurrentIsPassword();
    [PreserveSig] int Slot_33_get_CurrentNativeWindowHandle();
    [PreserveSig] int Slot_34_get_CurrentItemType();
    [PreserveSig] int Slot_35_get_CurrentIsOffscreen();
    [PreserveSig] int Slot_36_get_CurrentOrientation();
    [PreserveSig] int Slot_37_get_CurrentFrameworkId();
    [PreserveSig] int Slot_38_get_CurrentIsRequiredForForm();
    /// <summary>
    /// Slot 39; GetCurrentBoundingRectangle must follow as slot 40.
    /// </summary>
    [PreserveSig] int Slot_39_get_CurrentItemStatus();

    /// <summary>get_CurrentBoundingRectangle: the element's screen rectangle in physical pixels.</summary>
    [PreserveSig]
    int GetCurrentBoundingRectangle(out Win32.Rect rectangle);
}

[ComImport]
[Guid("88f4d42a-e881-459d-a77c-73bbbb7e02dc")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationScrollPattern
{
    [PreserveSig] int Slot_00_Scroll();

    /// <summary>
    /// Each percent is 0 to 100, or UIA_ScrollPatternNoScroll to leave that axis where it is.
    /// </summary>
    [PreserveSig]
    int SetScrollPercent(double horizontalPercent, double verticalPercent);

    /// <summary>get_CurrentHorizontalScrollPercent.</summary>
    [PreserveSig]
    int GetCurrentHorizontalScrollPercent(out double percent);

    /// <summary>get_CurrentVerticalScrollPercent.</summary>
    [PreserveSig]
    int GetCurrentVerticalScrollPercent(out double percent);

    /// <summary>get_CurrentHorizontalViewSize: the visible share of the content, in percent.</summary>
    [PreserveSig]
    int GetCurrentHorizontalViewSize(out double percent);

    /// <summary>get_CurrentVerticalViewSize.</summary>
    [PreserveSig]
    int GetCurrentVerticalViewSize(out double percent);

    /// <summary>get_CurrentHorizontallyScrollable.</summary>
    [PreserveSig]
    int GetCurrentHorizontallyScrollable([MarshalAs(UnmanagedType.Bool)] out bool scrollable);

    /// <summary>get_CurrentVerticallyScrollable.</summary>
    [PreserveSig]
    int GetCurrentVerticallyScrollable([MarshalAs(UnmanagedType.Bool)] out bool scrollable);
}
