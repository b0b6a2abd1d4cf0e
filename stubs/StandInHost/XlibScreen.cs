// Stand-in for the OS screen: capture reads the X server's own root window (XGetImage), the topology is
// the X screen, and the window list is the viewable top-level windows with their titles and bounds.
using System.Runtime.InteropServices;
using SkiaSharp;
using Zenrenor.Capture;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.StandInHost;

internal sealed class XlibScreen : ICaptureBackend, IDisplayTopology, IWindowEnumerator
{
    readonly nint _display;
    readonly nint _root;
    readonly object _gate = new();
    MonitorInfo _screen;

    public XlibScreen()
    {
        _display = Xlib.XOpenDisplay(null);
        if (_display == 0)
        {
            throw new InvalidOperationException("No X display: set DISPLAY (for example run under xvfb-run).");
        }
        _root = Xlib.XDefaultRootWindow(_display);
        // A desktop session has the selection atoms interned. Avalonia only looks them up, so on a bare X
        // server its clipboard would take no selection and offer atom 0 among its targets.
        foreach (var atom in new[] { "CLIPBOARD", "TARGETS", "MULTIPLE", "UTF8_STRING", "ATOM_PAIR", "INCR" })
        {
            Xlib.XInternAtom(_display, atom, false);
        }
        _screen = ReadScreen();
    }

    MonitorInfo ReadScreen()
    {
        int n = Xlib.XDefaultScreen(_display);
        var bounds = new PhysicalRect(0, 0, Xlib.XDisplayWidth(_display, n), Xlib.XDisplayHeight(_display, n));
        return new MonitorInfo { Id = "x-screen-" + n, DeviceName = ":" + n, Bounds = bounds, WorkArea = bounds, IsPrimary = true };
    }

    public string Name => "Xlib";
    public bool IsAvailable => true;
    public int Priority => 0;

    public IReadOnlyList<MonitorInfo> Monitors => [_screen];
    public PhysicalRect VirtualDesktop => _screen.Bounds;
    public MonitorInfo Primary => _screen;
    public event EventHandler? Changed;

    public MonitorInfo? MonitorAt(int x, int y) => _screen.Bounds.Contains(x, y) ? _screen : null;

    public void Refresh()
    {
        var now = ReadScreen();
        if (now != _screen)
        {
            _screen = now;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public CaptureResult CaptureRegion(PhysicalRect region, CaptureOptions options) => Grab(region, options, null);

    public CaptureResult CaptureDisplay(string monitorId, CaptureOptions options) => Grab(_screen.Bounds, options, null);

    public CaptureResult CaptureWindow(IntPtr windowHandle, CaptureOptions options)
    {
        var window = GetTopLevelWindows().FirstOrDefault(w => w.Handle == windowHandle);
        return window is null
            ? CaptureResult.Fail(CaptureFailure.WindowGone, "The window is no longer there.")
            : Grab(window.Bounds, options with { Mode = CaptureMode.Window }, window);
    }

    CaptureResult Grab(PhysicalRect wanted, CaptureOptions options, CapturableWindow? window)
    {
        var area = wanted.Intersect(_screen.Bounds);
        if (area.IsEmpty)
        {
            return CaptureResult.Fail(CaptureFailure.OutOfBounds, "The area is off the screen.");
        }
        SKBitmap bitmap;
        lock (_gate)
        {
            nint image = Xlib.XGetImage(_display, _root, area.X, area.Y, (uint)area.Width, (uint)area.Height, Xlib.AllPlanes, Xlib.ZPixmap);
            if (image == 0)
            {
                return CaptureResult.Fail(CaptureFailure.SourceUnavailable, "The X server returned no image.");
            }
            try
            {
                bitmap = ToBitmap(Marshal.PtrToStructure<Xlib.XImage>(image));
            }
            finally
            {
                Xlib.XDestroyImage(image);
            }
        }
        return CaptureResult.Ok(bitmap, new CaptureMetadata
        {
            CreatedUtc = DateTimeOffset.UtcNow,
            Mode = options.Mode,
            Width = bitmap.Width,
            Height = bitmap.Height,
            MonitorId = _screen.Id,
            WindowTitle = window?.Title,
            CaptureBackend = Name
        });
    }

    static unsafe SKBitmap ToBitmap(Xlib.XImage image)
    {
        if (image.bits_per_pixel != 32)
        {
            throw new NotSupportedException($"The X screen has {image.bits_per_pixel} bits per pixel; run Xvfb with -screen 0 WxHx24.");
        }
        var bitmap = new SKBitmap(new SKImageInfo(image.width, image.height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        byte* dst = (byte*)bitmap.GetPixels();
        for (int y = 0; y < image.height; y++)
        {
            uint* from = (uint*)((byte*)image.data + (long)y * image.bytes_per_line);
            uint* to = (uint*)(dst + (long)y * bitmap.RowBytes);
            for (int x = 0; x < image.width; x++)
            {
                to[x] = from[x] | 0xFF000000;
            }
        }
        return bitmap;
    }

    public IReadOnlyList<CapturableWindow> GetTopLevelWindows()
    {
        var found = new List<CapturableWindow>();
        lock (_gate)
        {
            if (Xlib.XQueryTree(_display, _root, out _, out _, out nint children, out uint count) == 0)
            {
                return found;
            }
            try
            {
                // Stacking order is bottom first; callers expect the topmost first.
                for (int i = (int)count - 1; i >= 0; i--)
                {
                    nint handle = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                    if (Describe(handle) is { } window)
                    {
                        found.Add(window);
                    }
                }
            }
            finally
            {
                Xlib.XFree(children);
            }
        }
        return found;
    }

    CapturableWindow? Describe(nint handle)
    {
        if (Xlib.XGetWindowAttributes(_display, handle, out var attributes) == 0 || attributes.map_state != Xlib.IsViewable || attributes.width <= 1 || attributes.height <= 1)
        {
            return null;
        }
        Xlib.XTranslateCoordinates(_display, handle, _root, 0, 0, out int x, out int y, out _);
        var (title, program) = Label(handle);
        var bounds = new PhysicalRect(x, y, attributes.width, attributes.height);
        return new CapturableWindow
        {
            Handle = handle, Bounds = bounds, VisibleBounds = bounds.Intersect(_screen.Bounds), Title = title ?? string.Empty, ProcessName = program,
        };
    }

    // The title and the program's name (WM_CLASS). Under a window manager a top-level window is the
    // manager's frame, and both are on the client inside it.
    (string? Title, string? Program) Label(nint handle)
    {
        if (Xlib.XFetchName(_display, handle, out nint name) != 0 && name != 0)
        {
            string? title = Marshal.PtrToStringUTF8(name);
            Xlib.XFree(name);
            string? program = null;
            if (Xlib.XGetClassHint(_display, handle, out var hint) != 0)
            {
                program = Marshal.PtrToStringUTF8(hint.res_name);
                Xlib.XFree(hint.res_name);
                Xlib.XFree(hint.res_class);
            }
            return (title, program);
        }
        if (Xlib.XQueryTree(_display, handle, out _, out _, out nint children, out uint count) == 0)
        {
            return (null, null);
        }
        try
        {
            for (int i = 0; i < count; i++)
            {
                if (Label(Marshal.ReadIntPtr(children, i * IntPtr.Size)) is { Title: not null } found)
                {
                    return found;
                }
            }
            return (null, null);
        }
        finally
        {
            Xlib.XFree(children);
        }
    }

    public IReadOnlyList<CapturableWindow> GetOwnedWindows(nint owner) => [];

    public CapturableWindow? WindowAt(int x, int y) => GetTopLevelWindows().FirstOrDefault(w => w.Bounds.Contains(x, y));

    public CapturableWindow? ElementAt(int x, int y) => null;

    public CapturableWindow? GetForegroundWindow()
    {
        nint focus;
        lock (_gate)
        {
            Xlib.XGetInputFocus(_display, out focus, out _);
            // The focus is on a client; its top-level window is the frame around it, if any.
            while (Xlib.XQueryTree(_display, focus, out _, out nint parent, out nint children, out _) != 0)
            {
                Xlib.XFree(children);
                if (parent == _root || parent == 0)
                {
                    break;
                }
                focus = parent;
            }
        }
        return GetTopLevelWindows().FirstOrDefault(w => w.Handle == focus);
    }

    public bool BlocksCapture(nint window) => false;
}
