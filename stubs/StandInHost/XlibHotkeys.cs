// Stand-in for the OS global hotkeys: XGrabKey on the root window, with its own connection and event-loop thread.
using System.Runtime.InteropServices;
using Zenrenor.Capture;
using Zenrenor.Core.Input;

namespace Zenrenor.StandInHost;

internal sealed class XlibHotkeys : IHotkeyService
{
    delegate int ErrorHandler(nint display, nint error);

    const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;
    static readonly uint[] IgnoredLocks = [0, LockMask, Mod2Mask, LockMask | Mod2Mask];

    readonly nint _display;
    readonly nint _root;
    readonly object _gate = new();
    readonly Dictionary<string, (HotkeyRegistration Registration, int KeyCode, uint Mask, Action Callback)> _bound = [];
    readonly Thread _loop;
    volatile bool _stopping;
    static bool s_refused;

    public XlibHotkeys()
    {
        _display = Xlib.XOpenDisplay(null);
        if (_display == 0)
        {
            throw new InvalidOperationException("No X display: set DISPLAY.");
        }
        _root = Xlib.XDefaultRootWindow(_display);
        _loop = new Thread(Pump) { IsBackground = true, Name = "X hotkeys" };
        _loop.Start();
    }

    public IReadOnlyCollection<HotkeyRegistration> Registrations
    {
        get { lock (_gate) return [.. _bound.Values.Select(b => b.Registration)]; }
    }

    public HotkeyRegistration Register(string actionId, Hotkey hotkey, Action callback)
    {
        Unregister(actionId);
        ulong keysym = KeysymName(hotkey.Key) is { } name ? Xlib.XStringToKeysym(name) : 0;
        int keyCode = keysym == 0 ? 0 : Xlib.XKeysymToKeycode(_display, keysym);
        if (keyCode == 0)
        {
            return new HotkeyRegistration { ActionId = actionId, Hotkey = hotkey, Status = HotkeyStatus.Failed, Detail = $"{hotkey.Key} has no key on this X server." };
        }
        uint mask = (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift) ? ShiftMask : 0)
            | (hotkey.Modifiers.HasFlag(HotkeyModifiers.Control) ? ControlMask : 0)
            | (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt) ? Mod1Mask : 0)
            | (hotkey.Modifiers.HasFlag(HotkeyModifiers.Windows) ? Mod4Mask : 0);
        lock (_gate)
        {
            if (_bound.Values.Any(b => b.KeyCode == keyCode && b.Mask == mask))
            {
                return new HotkeyRegistration { ActionId = actionId, Hotkey = hotkey, Status = HotkeyStatus.ConflictsInternally, Detail = "Another action already uses this shortcut." };
            }
            ErrorHandler onError = (_, _) => { s_refused = true; return 0; };
            s_refused = false;
            nint previous = Xlib.XSetErrorHandler(Marshal.GetFunctionPointerForDelegate(onError));
            foreach (uint locks in IgnoredLocks)
            {
                Xlib.XGrabKey(_display, keyCode, mask | locks, _root, 0, Xlib.GrabModeAsync, Xlib.GrabModeAsync);
            }
            Xlib.XSync(_display, 0);
            Xlib.XSetErrorHandler(previous);
            GC.KeepAlive(onError);
            if (s_refused)
            {
                Ungrab(keyCode, mask);
                return new HotkeyRegistration { ActionId = actionId, Hotkey = hotkey, Status = HotkeyStatus.HeldByAnotherApplication, Detail = "Another program holds this shortcut." };
            }
            var registration = new HotkeyRegistration { ActionId = actionId, Hotkey = hotkey, Status = HotkeyStatus.Active };
            _bound[actionId] = (registration, keyCode, mask, callback);
            return registration;
        }
    }

    public void Unregister(string actionId)
    {
        lock (_gate)
        {
            if (_bound.Remove(actionId, out var b))
            {
                Ungrab(b.KeyCode, b.Mask);
                Xlib.XFlush(_display);
            }
        }
    }

    void Ungrab(int keyCode, uint mask)
    {
        foreach (uint locks in IgnoredLocks)
        {
            Xlib.XUngrabKey(_display, keyCode, mask | locks, _root);
        }
    }

    void Pump()
    {
        nint buffer = Marshal.AllocHGlobal(256);
        while (!_stopping)
        {
            Action? fire = null;
            lock (_gate)
            {
                if (Xlib.XPending(_display) > 0)
                {
                    Xlib.XNextEvent(_display, buffer);
                    var e = Marshal.PtrToStructure<Xlib.XKeyEvent>(buffer);
                    uint mask = e.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
                    if (e.type == Xlib.KeyPress)
                    {
                        fire = _bound.Values.FirstOrDefault(b => b.KeyCode == e.keycode && b.Mask == mask).Callback;
                    }
                }
            }
            if (fire is null)
            {
                Thread.Sleep(15);
                continue;
            }
            try
            {
                fire();
            }
            catch (Exception ex)
            {
                Zenrenor.Core.Diagnostics.CrashLog.Write("A shortcut's action failed", ex);
            }
        }
        Marshal.FreeHGlobal(buffer);
    }

    static string? KeysymName(HotkeyKey key) => key switch
    {
        >= HotkeyKey.A and <= HotkeyKey.Z => ((char)('a' + (key - HotkeyKey.A))).ToString(),
        >= HotkeyKey.D0 and <= HotkeyKey.D9 => ((char)('0' + (key - HotkeyKey.D0))).ToString(),
        >= HotkeyKey.NumberPad0 and <= HotkeyKey.NumberPad9 => "KP_" + (key - HotkeyKey.NumberPad0),
        >= HotkeyKey.F1 and <= HotkeyKey.F24 => "F" + (key - HotkeyKey.F1 + 1),
        HotkeyKey.PrintScreen => "Print",
        HotkeyKey.PageUp => "Prior",
        HotkeyKey.PageDown => "Next",
        HotkeyKey.Enter => "Return",
        HotkeyKey.Backspace => "BackSpace",
        HotkeyKey.Space => "space",
        HotkeyKey.None => null,
        _ => key.ToString(),
    };

    public void Dispose()
    {
        _stopping = true;
        _loop.Join(500);
        lock (_gate)
        {
            foreach (var b in _bound.Values)
            {
                Ungrab(b.KeyCode, b.Mask);
            }
            _bound.Clear();
            Xlib.XCloseDisplay(_display);
        }
    }
}
