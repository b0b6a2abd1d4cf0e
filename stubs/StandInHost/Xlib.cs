// Stand-in: the few Xlib calls the stand-in host uses (libX11, already present for Avalonia's X11 backend).
using System.Runtime.InteropServices;

namespace Zenrenor.StandInHost;

internal static class Xlib
{
    const string Lib = "libX11.so.6";

    public const ulong AllPlanes = ~0UL;
    public const int ZPixmap = 2;
    public const int IsViewable = 2;
    public const int KeyPress = 2;
    public const int GrabModeAsync = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct XImage
    {
        public int width, height, xoffset, format;
        public nint data;
        public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
        public ulong red_mask, green_mask, blue_mask;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XClassHint
    {
        public nint res_name, res_class;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XWindowAttributes
    {
        public int x, y, width, height, border_width, depth;
        public nint visual, root;
        public int c_class, bit_gravity, win_gravity, backing_store;
        public ulong backing_planes, backing_pixel;
        public int save_under;
        public nint colormap;
        public int map_installed, map_state;
        public long all_event_masks, your_event_mask, do_not_propagate_mask;
        public int override_redirect;
        public nint screen;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XKeyEvent
    {
        public int type;
        public ulong serial;
        public int send_event;
        public nint display, window, root, subwindow;
        public ulong time;
        public int x, y, x_root, y_root;
        public uint state, keycode;
        public int same_screen;
    }

    [DllImport(Lib)] public static extern int XInitThreads();
    [DllImport(Lib)] public static extern nint XOpenDisplay(string? name);
    [DllImport(Lib)] public static extern int XCloseDisplay(nint display);
    [DllImport(Lib)] public static extern nint XDefaultRootWindow(nint display);
    [DllImport(Lib)] public static extern nint XInternAtom(nint display, string name, bool onlyIfExists);
    [DllImport(Lib)] public static extern int XDefaultScreen(nint display);
    [DllImport(Lib)] public static extern int XDisplayWidth(nint display, int screen);
    [DllImport(Lib)] public static extern int XDisplayHeight(nint display, int screen);
    [DllImport(Lib)] public static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, ulong planeMask, int format);
    [DllImport(Lib)] public static extern int XDestroyImage(nint image);
    [DllImport(Lib)] public static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);
    [DllImport(Lib)] public static extern int XGetWindowAttributes(nint display, nint window, out XWindowAttributes attributes);
    [DllImport(Lib)] public static extern int XTranslateCoordinates(nint display, nint from, nint to, int x, int y, out int toX, out int toY, out nint child);
    [DllImport(Lib)] public static extern int XFetchName(nint display, nint window, out nint name);
    [DllImport(Lib)] public static extern int XFree(nint data);
    [DllImport(Lib)] public static extern int XGetClassHint(nint display, nint window, out XClassHint hint);
    [DllImport(Lib)] public static extern int XGetInputFocus(nint display, out nint focus, out int revert);
    [DllImport(Lib)] public static extern int XQueryPointer(nint display, nint window, out nint root, out nint child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);
    [DllImport(Lib)] public static extern ulong XStringToKeysym(string name);
    [DllImport(Lib)] public static extern byte XKeysymToKeycode(nint display, ulong keysym);
    [DllImport(Lib)] public static extern int XGrabKey(nint display, int keycode, uint modifiers, nint window, int ownerEvents, int pointerMode, int keyboardMode);
    [DllImport(Lib)] public static extern int XUngrabKey(nint display, int keycode, uint modifiers, nint window);
    [DllImport(Lib)] public static extern int XSelectInput(nint display, nint window, long mask);
    [DllImport(Lib)] public static extern int XPending(nint display);
    [DllImport(Lib)] public static extern int XNextEvent(nint display, nint eventBuffer);
    [DllImport(Lib)] public static extern int XSync(nint display, int discard);
    [DllImport(Lib)] public static extern int XFlush(nint display);
    [DllImport(Lib)] public static extern nint XSetErrorHandler(nint handler);
}
