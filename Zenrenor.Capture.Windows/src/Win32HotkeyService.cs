using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Native;
using Zenrenor.Core;
using Zenrenor.Core.Input;

namespace Zenrenor.Capture.Windows;

/// <summary>
/// System-wide shortcuts through <c>RegisterHotKey</c>.
///
/// <para>
/// Win32 delivers <c>WM_HOTKEY</c> only to the thread that registered it, and only while
/// that thread is pumping messages. So a service owns its own STA thread: it registers,
/// pumps, and runs callbacks posted to it. Nothing else touches these calls, which is what
/// makes <c>UnregisterHotKey</c> meaningful — it must run on the registering thread.
/// </para>
///
/// <para>
/// Conflicts are decided by <c>RegisterHotKey</c> itself rather than guessed: if another
/// process holds the combination the call fails and the failure is reported as such. None
/// is pre-empted here.
/// </para>
/// </summary>
public sealed class Win32HotkeyService : IHotkeyService, IDisposable
{
    const uint WmNull = 0x0000;
    const uint WmHotkey = 0x0312;

    /// <summary>
    /// The first id handed out is 2, because Interlocked.Increment returns the new value. Zero
    /// stays free to mean "no native registration".
    /// </summary>
    int _nextId = 1;

    /// <summary>
    /// Keyed by action id with ordinal comparison, so each action holds at most one registration,
    /// whatever its status.
    /// </summary>
    readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only entries that own a live native id; WM_HOTKEY is resolved through this map, so
    /// rejected entries never fire.
    /// </summary>
    readonly ConcurrentDictionary<int, Entry> _byId = new();

    readonly Thread _pumpThread;
    readonly ManualResetEventSlim _ready = new(false);
    readonly BlockingCollection<Action> _pumpWork = new();

    uint _threadId;
    volatile bool _disposed;

    public Win32HotkeyService()
    {
        _pumpThread = new Thread(RunPump)
        {
            IsBackground = true,
            Name = "ScreenSnip hotkeys",
        };
        _pumpThread.SetApartmentState(ApartmentState.STA);
        _pumpThread.Start();

        // Wait for the pump to come up so a registration made immediately after this
        // constructor is not racing a thread that does not exist yet.
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    public IReadOnlyCollection<HotkeyRegistration> Registrations =>
        _entries.Values.Select(e => e.Registration).ToList();

    public HotkeyRegistration Register(string actionId, Hotkey hotkey, Action callback)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A re-register replaces the old binding first, so the sibling check below never compares
        // an action against its own previous hotkey.
        Unregister(actionId);

        // A second running copy registering the same combination would not fail: two
        // applications can genuinely own the same WM_HOTKEY id on a thread each. So a
        // portable copy would either steal the installed copy's shortcuts or flip from
        // "registered" to "held by another application" depending on start order, and the
        // screen that explains the state would be wrong about which case it is.
        if (AppPaths.IsRedirected)
        {
            return Store(
                new HotkeyRegistration
                {
                    ActionId = actionId,
                    Hotkey = hotkey,
                    Status = HotkeyStatus.Unavailable,
                    Detail = "This copy runs against a scratch data folder, so it leaves the machine's " +
                             "shortcuts to the installed copy.",
                },
                callback,
                nativeId: 0);
        }

        if (hotkey.Key == HotkeyKey.None)
        {
            return Store(
                new HotkeyRegistration
                {
                    ActionId = actionId,
                    Hotkey = hotkey,
                    Status = HotkeyStatus.Invalid,
                    Detail = "No key was chosen.",
                },
                callback,
                nativeId: 0);
        }

        if (IsReservedBySystem(hotkey))
        {
            return Store(
                new HotkeyRegistration
                {
                    ActionId = actionId,
                    Hotkey = hotkey,
                    Status = HotkeyStatus.ReservedBySystem,
                    Detail = "Windows keeps this combination for itself and will not hand it over.",
                },
                callback,
                nativeId: 0);
        }

        // A clash with another ScreenSnip action is caught before going to the OS, because
        // RegisterHotKey would otherwise succeed for both and only one would ever fire.
        var sibling = _entries.Values.FirstOrDefault(e =>
            e.Registration.Hotkey == hotkey && e.Registration.ActionId != actionId && e.Registration.IsActive);
        if (sibling is not null)
        {
            return Store(
                new HotkeyRegistration
                {
                    ActionId = actionId,
                    Hotkey = hotkey,
                    Status = HotkeyStatus.Conflict,
                    Detail = $"Already used by \"{sibling.Registration.ActionId}\".",
                },
                callback,
                nativeId: 0);
        }

        // The id is taken before the pump call and is not reused if registration fails, so ids
        // only grow.
        var nativeId = Interlocked.Increment(ref _nextId);
        var (ok, error) = InvokeOnPump(() => Win32.RegisterHotKey(
            0,
            nativeId,
            ToNativeModifiers(hotkey.Modifiers),
            ToVirtualKey(hotkey.Key)));

        if (!ok)
        {
            // A timed-out pump call comes back with error -1 and is reported as Invalid with that
            // code.
            if (error == -1)
            {
                // The queued registration may still run later; a release queued behind it undoes
                // it, and ids are never reused, so this touches nothing else.
                _pumpWork.Add(() => Win32.UnregisterHotKey(0, nativeId));
                Win32.PostThreadMessageW(_threadId, WmNull, 0, 0);
            }

            var status = error == Win32.ErrorHotkeyAlreadyRegistered
                ? HotkeyStatus.HeldByAnotherApplication
                : HotkeyStatus.Invalid;
            var detail = error == Win32.ErrorHotkeyAlreadyRegistered
                ? "Another running application is already using this combination."
                : $"Windows refused the shortcut (code {error}).";

            return Store(
                new HotkeyRegistration
                {
                    ActionId = actionId,
                    Hotkey = hotkey,
                    Status = status,
                    Detail = detail,
                },
                callback,
                nativeId: 0);
        }

        return Store(
            new HotkeyRegistration
            {
                ActionId = actionId,
                Hotkey = hotkey,
                Status = HotkeyStatus.Registered,
            },
            callback,
            nativeId);
    }

    public void Unregister(string actionId)
    {
        if (!_entries.TryRemove(actionId, out var entry))
        {
            return;
        }

        // Entries rejected before reaching the OS carry id 0 and hold nothing to release.
        if (entry.NativeId == 0)
        {
            return;
        }

        // The id is dropped from the lookup before unregistering, so a WM_HOTKEY still queued for
        // it finds no entry and is ignored.
        _byId.TryRemove(entry.NativeId, out _);

        InvokeOnPump(() => Win32.UnregisterHotKey(0, entry.NativeId));
    }

    HotkeyRegistration Store(HotkeyRegistration registration, Action callback, int nativeId)
    {
        var entry = new Entry(registration, callback, nativeId);
        _entries[registration.ActionId] = entry;
        if (nativeId != 0)
        {
            _byId[nativeId] = entry;
        }

        return registration;
    }

    // The OS keeps a handful of combinations for itself (Win+L locks the machine, Win+Tab
    // opens Task View). Registering one "succeeds" but the key never arrives, which is a
    // worse failure than a clean refusal.
    static bool IsReservedBySystem(Hotkey hotkey)
    {
        // Win+D (show the desktop) and Win+L (lock) are kept by Windows itself.
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Win) &&
            hotkey.Key is HotkeyKey.D or HotkeyKey.L)
        {
            return true;
        }

        // This matches only when the modifiers are exactly Ctrl+Alt. Adding Shift or Win makes it
        // a regular combination.
        if (hotkey.Modifiers == (HotkeyModifiers.Control | HotkeyModifiers.Alt) &&
            hotkey.Key == HotkeyKey.Delete)
        {
            return true;
        }

        return false;
    }

    // ----- message pump ---------------------------------------------------------------
    void RunPump()
    {
        // The thread id must be set before _ready is released. Every PostThreadMessageW below
        // targets it, and it stays 0 if the constructor wait times out.
        _threadId = Win32.GetCurrentThreadId();

        // Posting to itself makes Windows create this thread's message queue before anyone
        // else posts to it.
        Win32.PostThreadMessageW(_threadId, WmNull, 0, 0);
        _ready.Set();

        while (!_disposed)
        {
            // GetMessageW returns 0 for WM_QUIT and -1 on failure; both end the loop.
            if (Win32.GetMessageW(out var message, 0, 0, 0) <= 0)
            {
                break;
            }

            if (message.Message == WmHotkey)
            {
                // For WM_HOTKEY, WParam carries the id given to RegisterHotKey.
                var id = (int)message.WParam;
                if (_byId.TryGetValue(id, out var entry))
                {
                    try
                    {
                        // Callbacks run on the pump thread. A slow callback delays later hotkeys
                        // and any queued registration work.
                        entry.Callback();
                    }
                    catch (Exception exception)
                    {
                        entry.LastError = exception;
                        Console.Error.WriteLine(
                            $"Shortcut \"{entry.Registration.ActionId}\" is registered but its " +
                            $"action threw: {exception.GetType().Name}: {exception.Message}");
                    }
                }
            }

            // Queued work is drained after every message, including the WM_NULL wakeups posted by
            // InvokeOnPump, so registration calls run on this thread.
            while (_pumpWork.TryTake(out var work))
            {
                try
                {
                    work();
                }
                catch (Exception)
                {
                    // The caller waiting on this work times out and reports the failure.
                }
            }

            Win32.TranslateMessage(ref message);
            Win32.DispatchMessageW(ref message);
        }
    }

    (bool Ok, int Error) InvokeOnPump(Func<bool> action)
    {
        // The event is never disposed; each call allocates a new one.
        var done = new ManualResetEventSlim(false);
        var ok = false;
        var error = 0;

        _pumpWork.Add(() =>
        {
            // The last Win32 error is read right after the call, on the same thread, before
            // anything else can overwrite it.
            ok = action();
            error = ok ? 0 : Marshal.GetLastWin32Error();
            done.Set();
        });

        // Wakes GetMessage so the queued work runs now rather than at the next message.
        Win32.PostThreadMessageW(_threadId, WmNull, 0, 0);

        // After a timeout the closure can still run later and register the key, but the caller has
        // already been told it failed; Register queues a matching release behind it.
        if (!done.Wait(TimeSpan.FromSeconds(3)))
        {
            return (false, -1);
        }

        return (ok, error);
    }

    static uint ToNativeModifiers(HotkeyModifiers modifiers)
    {
        uint native = 0;

        if (modifiers.HasFlag(HotkeyModifiers.Alt))
        {
            native |= 0x0001; // MOD_ALT
        }

        if (modifiers.HasFlag(HotkeyModifiers.Control))
        {
            native |= 0x0002; // MOD_CONTROL
        }

        if (modifiers.HasFlag(HotkeyModifiers.Shift))
        {
            native |= 0x0004; // MOD_SHIFT
        }

        if (modifiers.HasFlag(HotkeyModifiers.Win))
        {
            native |= 0x0008; // MOD_WIN
        }

        // MOD_NOREPEAT: holding the combination fires once, not on every auto-repeat.
        native |= 0x4000;
        return native;
    }

    internal static uint ToVirtualKey(HotkeyKey key) => key switch
    {
        >= HotkeyKey.A and <= HotkeyKey.Z => 0x41u + (uint)(key - HotkeyKey.A),
        >= HotkeyKey.D0 and <= HotkeyKey.D9 => 0x30u + (uint)(key - HotkeyKey.D0),
        >= HotkeyKey.F1 and <= HotkeyKey.F12 => 0x70u + (uint)(key - HotkeyKey.F1),
        HotkeyKey.PrintScreen => 0x2Cu,
        HotkeyKey.Insert => 0x2Du,
        HotkeyKey.Delete => 0x2Eu,
        HotkeyKey.Home => 0x24u,
        HotkeyKey.End => 0x23u,
        HotkeyKey.PageUp => 0x21u,
        HotkeyKey.PageDown => 0x22u,
        HotkeyKey.Space => 0x20u,
        HotkeyKey.Escape => 0x1Bu,
        _ => 0u,
    };

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This is set before WM_QUIT is posted, so the loop exits even if another message wakes it
        // first.
        _disposed = true;

        // Unblocks GetMessage so the thread sees _disposed and exits, rather than leaving a
        // background thread parked in the kernel.
        Win32.PostThreadMessageW(_threadId, Win32.WmQuit, 0, 0);

        // Join is bounded. If the thread is still inside a callback after two seconds, the
        // collections are disposed while it may still use them.
        _pumpThread.Join(TimeSpan.FromSeconds(2));
        _pumpWork.Dispose();
        _ready.Dispose();
    }

    sealed record Entry(HotkeyRegistration Registration, Action Callback, int NativeId)
    {
        public Exception? LastError { get; set; }
    }
}
