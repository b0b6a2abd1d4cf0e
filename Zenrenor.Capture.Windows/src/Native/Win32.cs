using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Windows.Native;

/// <summary>
/// The user32, gdi32, dwmapi, shcore, kernel32 and wtsapi32 entry points the capture code calls,
/// declared as the Windows SDK declares them.
/// </summary>
internal static partial class Win32
{
    // Window display affinity (SetWindowDisplayAffinity).
    internal const uint WdaNone = 0x00;
    /// <summary>
    /// WDA_MONITOR: the window shows black in captures.
    /// </summary>
    internal const uint WdaMonitor = 0x01;
    /// <summary>
    /// WDA_EXCLUDEFROMCAPTURE: the window is left out of captures altogether.
    /// </summary>
    internal const uint WdaExcludeFromCapture = 0x11;

    // DWMWINDOWATTRIBUTE values. The two differ in type so that each picks its own
    // DwmGetWindowAttribute overload through `out var`.
    internal const int DwmwaCloaked = 14;
    /// <summary>
    /// DWMWA_EXTENDED_FRAME_BOUNDS gives the visible frame, without the invisible resize border
    /// that GetWindowRect includes.
    /// </summary>
    internal const uint AttributeExtendedFrameBounds = 9;

    /// <summary>
    /// GWL_EXSTYLE, read and written through Get/SetWindowLongW; the extended style fits in 32
    /// bits.
    /// </summary>
    internal const int GwlExStyle = -20;
    internal const int WsExToolWindow = 0x00000080;
    internal const int WsExTransparent = 0x00000020;

    /// <summary>
    /// GW_OWNER for GetWindow, GA_ROOT for GetAncestor.
    /// </summary>
    internal const uint GwOwner = 4;
    internal const uint GaRoot = 2;

    /// <summary>
    /// CURSOR_SHOWING, tested in CursorInfo.Flags.
    /// </summary>
    internal const int CursorShowing = 0x00000001;
    /// <summary>
    /// DI_NORMAL draws both the mask and the image.
    /// </summary>
    internal const uint DiNormal = 0x0003;

    internal const uint SourceCopy = 0x00CC0020;
    /// <summary>
    /// CAPTUREBLT, ORed into the BitBlt raster op so that layered windows are included.
    /// </summary>
    internal const uint CaptureBlt = 0x40000000;

    internal const int WhMouseLl = 14;
    internal const int WmLButtonDown = 0x0201;
    internal const uint WmKeyDown = 0x0100;
    internal const uint WmKeyUp = 0x0101;
    internal const uint WmQuit = 0x0012;
    internal const uint WM_MOUSEWHEEL = 0x020A;
    internal const uint WM_MOUSEHWHEEL = 0x020E;

    internal const int VkPrior = 0x21;
    internal const int VkNext = 0x22;

    /// <summary>
    /// With MONITOR_DEFAULTTONULL, MonitorFromPoint returns 0 for a point that lies on no monitor.
    /// </summary>
    internal const uint MONITOR_DEFAULTTONULL = 0x00000000;
    internal const uint MonitorDefaultToNearest = 0x00000002;
    internal const uint MonitorinfofPrimary = 0x00000001;
    internal const int MdtEffectiveDpi = 0;

    /// <summary>
    /// ERROR_HOTKEY_ALREADY_REGISTERED, read through GetLastError after RegisterHotKey fails.
    /// </summary>
    internal const int ErrorHotkeyAlreadyRegistered = 1409;

    /// <summary>
    /// A pseudo-handle, not a pointer; kept as nint so it has the right width in both 32- and
    /// 64-bit processes.
    /// </summary>
    internal const nint DpiAwarenessContextPerMonitorAwareV2 = -4;

    internal const uint CfDib = 8;
    internal const uint CfUnicodeText = 13;
    /// <summary>
    /// CF_HDROP data is a DropFiles header followed by a path list ending in an extra null.
    /// </summary>
    internal const uint CfHDrop = 15;
    internal const uint CfDibV5 = 17;
    /// <summary>
    /// Clipboard data must be moveable memory; GlobalAlloc then returns a handle, which GlobalLock
    /// turns into a pointer.
    /// </summary>
    internal const uint GmemMoveable = 0x0002;

    /// <summary>
    /// The virtual screen's origin is negative when a monitor sits left of or above the primary
    /// one.
    /// </summary>
    internal const int SmXvirtualscreen = 76;
    internal const int SmYvirtualscreen = 77;
    internal const int SmCxvirtualscreen = 78;
    internal const int SmCyvirtualscreen = 79;

    internal const uint DibRgbColors = 0;
    internal const uint BiRgb = 0;

    /// <summary>MAKEWPARAM(0, delta): no keys held, the wheel delta in the high word.</summary>
    internal static nint WheelWParam(int delta) => (nint)(delta << 16);

    /// <summary>MAKELPARAM(x, y): the screen point of a wheel message.</summary>
    internal static nint PointLParam(int x, int y) => (nint)((y << 16) | (x & 0xFFFF));

    /// <summary>
    /// Right and Bottom are exclusive: Left 10 and Right 110 give a width of 100.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public readonly int Width => Right - Left;

        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Point
    {
        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Size must be set to the marshalled size before GetCursorInfo, 24 bytes in a 64-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public Point ScreenPosition;
    }

    /// <summary>
    /// GetIconInfo creates both bitmaps; the caller deletes them with DeleteObject. MaskBitmap
    /// alone describes a monochrome cursor, with ColorBitmap 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct IconInfo
    {
        public int IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint MaskBitmap;
        public nint ColorBitmap;
    }

    /// <summary>
    /// The lParam of a WH_MOUSE_LL callback points at this. For wheel messages the high word of
    /// MouseData holds the signed delta.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MsllHookStruct
    {
        public Point Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Msg
    {
        public nint Window;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public Point Point;
    }

    /// <summary>
    /// Size must be set first. DeviceName is 32 UTF-16 chars, matching GetMonitorInfoW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor;
        public Rect WorkArea;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
    }

    /// <summary>
    /// Size is 40. A negative Height asks GetDIBits for top-down rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    /// <summary>
    /// Size is 124; the fixed array keeps the CIEXYZTRIPLE's 36 bytes inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct BitmapV5Header
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
        public uint RedMask;
        public uint GreenMask;
        public uint BlueMask;
        public uint AlphaMask;
        public uint CsType;

        /// <summary>CIEXYZTRIPLE: three CIEXYZ points of three FXPT2DOT30 values each.</summary>
        public fixed int Endpoints[9];

        public uint GammaRed;
        public uint GammaGreen;
        public uint GammaBlue;
        public uint Intent;
        public uint ProfileData;
        public uint ProfileSize;
        public uint Reserved;
    }

    /// <summary>
    /// FilesOffset is this struct's size, 20, when the paths follow at once; a nonzero WideChar
    /// marks them as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DropFiles
    {
        public uint FilesOffset;
        public Point Point;
        public int NonClient;
        public int WideChar;
    }

    /// <summary>
    /// Native code keeps only a function pointer, so the delegate must stay referenced for as long
    /// as it can be called.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref Rect monitorRect, nint data);

    /// <summary>
    /// The low-level hook runs on the installing thread, which must keep pumping messages or input
    /// stalls until the system times the hook out.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    // ----- user32: windows ---------------------------------------------------------------

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsWindowVisible(nint hwnd);

    /// <summary>
    /// SetLastError makes Marshal.GetLastWin32Error valid after a false return.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);

    [DllImport("user32.dll")]
    internal static extern int GetWindowLongW(nint hwnd, int index);

    [DllImport("user32.dll")]
    internal static extern int SetWindowLongW(nint hwnd, int index, int newLong);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    internal static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll")]
    internal static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    internal static extern nint WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    /// <summary>
    /// maxCount includes the terminating null; the return value counts characters without it.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetWindowTextW(nint hwnd, [Out] char[] text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetClassNameW(nint hwnd, [Out] char[] className, int maxCount);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetProcessDpiAwarenessContext(nint value);

    [DllImport("user32.dll")]
    internal static extern nint GetThreadDpiAwarenessContext();

    [DllImport("user32.dll")]
    internal static extern int GetAwarenessFromDpiAwarenessContext(nint value);

    /// <summary>
    /// Returns 0 when the input desktop cannot be opened. A nonzero handle is closed with
    /// CloseDesktop.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint OpenInputDesktop(uint flags, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint desiredAccess);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseDesktop(nint desktop);

    // ----- user32: input and messages ------------------------------------------------------

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint SetWindowsHookExW(int idHook, LowLevelMouseProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    internal static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool PostMessageW(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool PostThreadMessageW(uint threadId, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Returns an int because it can be -1 on error as well as 0 on WM_QUIT.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int GetMessageW(out Msg message, nint hwnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool TranslateMessage(ref Msg message);

    [DllImport("user32.dll")]
    internal static extern nint DispatchMessageW(ref Msg message);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnregisterHotKey(nint hwnd, int id);

    // ----- user32: monitors, cursor and drawing ---------------------------------------------

    [DllImport("user32.dll")]
    internal static extern nint MonitorFromPoint(Point point, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfoEx info);

    [DllImport("user32.dll")]
    internal static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Each GetDC is paired with ReleaseDC on the same window.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    internal static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetCursorInfo(ref CursorInfo info);

    /// <summary>
    /// The copy belongs to the caller and is freed with DestroyIcon.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern nint CopyIcon(nint icon);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DrawIconEx(nint hdc, int left, int top, nint icon, int width, int height, uint step, nint flickerFreeBrush, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DestroyIcon(nint icon);

    // ----- user32: clipboard ----------------------------------------------------------------

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool OpenClipboard(nint newOwner);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EmptyClipboard();

    /// <summary>
    /// The handle belongs to the clipboard and is valid only until CloseClipboard.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern nint GetClipboardData(uint format);

    /// <summary>
    /// On success the system takes ownership of the memory; only on failure does the caller free
    /// it.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsClipboardFormatAvailable(uint format);

    /// <summary>
    /// The same name gives the same format ID in every process.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern uint RegisterClipboardFormatW(string format);

    // ----- shcore and dwmapi ----------------------------------------------------------------

    [DllImport("shcore.dll")]
    internal static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Returns an HRESULT; size is sizeof the out value, 4 for an int and 16 for a Rect.
    /// </summary>
    [DllImport("dwmapi.dll")]
    internal static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmGetWindowAttribute(nint hwnd, uint attribute, out Rect value, int size);

    // ----- gdi32 ----------------------------------------------------------------------------

    [DllImport("gdi32.dll")]
    internal static extern nint CreateCompatibleDC(nint hdc);

    /// <summary>
    /// Pass the screen or window DC, not a fresh memory DC, whose default bitmap would make the
    /// result monochrome.
    /// </summary>
    [DllImport("gdi32.dll")]
    internal static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);

    /// <summary>
    /// Returns the previously selected object, which must be selected back before the bitmap or DC
    /// is deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    internal static extern nint SelectObject(nint hdc, nint gdiObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteObject(nint gdiObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool BitBlt(nint hdc, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint rop);

    [DllImport("gdi32.dll")]
    internal static extern int GetDIBits(nint hdc, nint bitmap, uint start, uint lines, nint bits, ref BitmapInfoHeader info, uint usage);

    // ----- kernel32 -------------------------------------------------------------------------

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    /// <summary>
    /// A null name gives the running executable's module handle.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint GetModuleHandle(string? moduleName);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GlobalFree(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GlobalUnlock(nint memory);

    /// <summary>
    /// Can be larger than the size requested from GlobalAlloc.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nuint GlobalSize(nint memory);

    // ----- wtsapi32 -------------------------------------------------------------------------

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WTSQuerySessionInformation(nint server, uint sessionId, int infoClass, out nint buffer, out uint bytesReturned);

    [DllImport("wtsapi32.dll")]
    internal static extern void WTSFreeMemory(nint memory);
}
