/*
 * Lists, filters and describes the desktop's windows for capture, and keeps this process's own
 * windows out of both hit-testing and captured pixels. Top-level and owned windows come from
 * EnumWindows, pass through visibility, cloak, size and own-window checks, and are turned into
 * CapturableWindow records with bounds, title and process details. ExcludeOwnWindow,
 * ReadmitOwnWindow and ExcludeOwnProcessWindows fill two handle sets that IsOwnWindow reads, and
 * also set each window's display affinity. The class also makes windows click-through, watches
 * left clicks with a low-level mouse hook, and pins a window to every virtual desktop through
 * shell COM services.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Native;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Geometry;

namespace Zenrenor.Capture.Windows;

/// <summary>Win32-backed <see cref="IWindowEnumerator"/> (user32 EnumWindows / GDI window capture).</summary>
public sealed class WindowsWindowEnumerator : IWindowEnumerator, IWindowLifetime
{
    /// <summary>
    /// The windows Zenrenor owns itself. They are kept out of hit-testing and capture, unless readmitted.
    /// </summary>
    private readonly HashSet<nint> _ownWindows = new();
    /// <summary>
    /// Handles taken back into capture. ExcludeOwnProcessWindows skips them, so a later sweep does
    /// not hide them again. Both sets are guarded by the lock on _ownWindows.
    /// </summary>
    private readonly HashSet<nint> _readmitted = new();

    /// <inheritdoc/>
    public bool Exists(nint windowHandle) => windowHandle != 0 && Win32.IsWindow(windowHandle);

    /// <inheritdoc/>
    public bool IsMinimised(nint windowHandle) => windowHandle != 0 && Win32.IsIconic(windowHandle);

    /// <inheritdoc/>
    public void ExcludeOwnWindow(nint hwnd)
    {
        if (hwnd == 0)
        {
            return;
        }

        // Adding and removing under one lock keeps a handle from sitting in both sets. An explicit
        // exclude overrides an earlier readmission.
        lock (_ownWindows)
        {
            _ownWindows.Add(hwnd);
            _readmitted.Remove(hwnd);
        }

        // The handle stays in the set even if the affinity call fails, so hit-testing still skips
        // it. Only the pixels would still show the window, and that is logged.
        if (!Win32.SetWindowDisplayAffinity(hwnd, Win32.WdaExcludeFromCapture))
        {
            CrashLog.Write($"Capture exclusion failed (Windows error {Marshal.GetLastWin32Error()}).");
        }
    }

    /// <inheritdoc/>
    public void ReadmitOwnWindow(nint hwnd)
    {
        if (hwnd == 0)
        {
            return;
        }

        // Recording the readmission here stops the next ExcludeOwnProcessWindows sweep from hiding
        // this window again.
        lock (_ownWindows)
        {
            _ownWindows.Remove(hwnd);
            _readmitted.Add(hwnd);
        }

        // WDA_NONE, so the window comes back into captures.
        Win32.SetWindowDisplayAffinity(hwnd, Win32.WdaNone);
    }

    /// <inheritdoc/>
    public void SetClickThrough(nint hwnd)
    {
        if (hwnd == 0)
        {
            return;
        }

        const int GwlExstyle = -20;
        const int WsExLayered = 0x80000;
        // Read-modify-write keeps the existing extended styles. Adding layered plus transparent
        // lets mouse input fall through to whatever lies beneath.
        var style = Win32.GetWindowLongW(hwnd, GwlExstyle);
        Win32.SetWindowLongW(hwnd, GwlExstyle, style | WsExLayered | Win32.WsExTransparent);
    }

    /// <inheritdoc/>
    public IDisposable WatchLeftClicks(Action<int, int> onLeftButtonDown)
    {
        ArgumentNullException.ThrowIfNull(onLeftButtonDown);
        // The hook is installed in the constructor; disposing the returned object removes it.
        return new LeftClickWatch(onLeftButtonDown);
    }

    /// <inheritdoc/>
    public bool IsRecordingControlVisible(nint hwnd)
    {
        if (hwnd == 0 || !Win32.IsWindowVisible(hwnd))
        {
            return false;
        }

        // A cloaked window is hidden by DWM even while it reports itself visible.
        return Win32.DwmGetWindowAttribute(hwnd, Win32.DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked == 0;
    }

    /// <inheritdoc/>
    public bool IsExcludedFromCapture(nint hwnd)
    {
        // A failed affinity query counts as not excluded.
        return hwnd != 0
            && Win32.GetWindowDisplayAffinity(hwnd, out var affinity)
            && affinity == Win32.WdaExcludeFromCapture;
    }

    /// <inheritdoc/>
    public bool PinToAllVirtualDesktops(nint hwnd)
    {
        if (hwnd == 0)
        {
            return false;
        }

        // Declared outside the try so the outer finally can release whichever COM objects were
        // obtained before a failure.
        IShellServiceProvider? serviceProvider = null;
        IApplicationViewCollection? collection = null;
        IVirtualDesktopPinnedApps? pinned = null;
        try
        {
            serviceProvider = (IShellServiceProvider)Activator.CreateInstance(
                Type.GetTypeFromCLSID(VirtualDesktopGuids.ClsidImmersiveShell)!)!;

            var viewCollectionId = typeof(IApplicationViewCollection).GUID;
            // The interface GUID serves as both the service id and the interface id for this
            // query.
            collection = (IApplicationViewCollection)serviceProvider.QueryService(ref viewCollectionId, ref viewCollectionId);

            var pinnedAppsId = VirtualDesktopGuids.ClsidVirtualDesktopPinnedApps;
            var interfaceId = typeof(IVirtualDesktopPinnedApps).GUID;
            pinned = (IVirtualDesktopPinnedApps)serviceProvider.QueryService(ref pinnedAppsId, ref interfaceId);

            // A failing HRESULT throws into the catch below, which logs it and returns false.
            Marshal.ThrowExceptionForHR(collection.GetViewForHwnd(hwnd, out var view));
            if (view == 0)
            {
                throw new InvalidOperationException("Shell returned no application view.");
            }

            try
            {
                // PinView's own outcome is not checked; the second IsViewPinned is what decides
                // success.
                if (!pinned.IsViewPinned(view))
                {
                    pinned.PinView(view);
                }

                if (!pinned.IsViewPinned(view))
                {
                    throw new InvalidOperationException("Shell did not pin the recording controls.");
                }
            }
            finally
            {
                // The view is released even when the pin check throws.
                Marshal.Release(view);
            }

            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Write("Could not pin a window to all virtual desktops", ex);
            return false;
        }
        finally
        {
            if (pinned is not null) Marshal.ReleaseComObject(pinned);
            if (collection is not null) Marshal.ReleaseComObject(collection);
            if (serviceProvider is not null) Marshal.ReleaseComObject(serviceProvider);
        }
    }

    /// <inheritdoc/>
    public void ExcludeOwnProcessWindows(nint captureTarget = 0)
    {
        var ownProcessId = (uint)Environment.ProcessId;
        Win32.EnumWindows((hwnd, _) =>
        {
            // The capture target stays capturable even if this process owns it. The default of
            // zero matches no enumerated window, so every own window is swept.
            if (hwnd == captureTarget)
            {
                return true;
            }

            Win32.GetWindowThreadProcessId(hwnd, out var processId);
            if (processId != ownProcessId)
            {
                return true;
            }

            bool readmitted;
            // The check and the add happen under one lock, so a concurrent ReadmitOwnWindow cannot
            // slip in between them.
            lock (_ownWindows)
            {
                readmitted = _readmitted.Contains(hwnd);
                if (!readmitted)
                {
                    _ownWindows.Add(hwnd);
                }
            }

            if (!readmitted)
            {
                // Unlike ExcludeOwnWindow, a failure here is neither checked nor logged.
                Win32.SetWindowDisplayAffinity(hwnd, Win32.WdaExcludeFromCapture);
            }

            return true;
        }, 0);
    }

    /// <inheritdoc/>
    public IReadOnlyList<CapturableWindow> GetTopLevelWindows()
    {
        var results = new List<CapturableWindow>();
        // The callback runs synchronously and returns true to keep enumerating, so results is
        // complete once EnumWindows returns.
        Win32.EnumWindows((hwnd, _) =>
        {
            if (IsCapturable(hwnd))
            {
                results.Add(Describe(hwnd));
            }

            return true;
        }, 0);
        return results;
    }

    /// <inheritdoc/>
    public IReadOnlyList<CapturableWindow> GetOwnedWindows(nint owner)
    {
        var results = new List<CapturableWindow>();
        // A zero owner yields an empty list without enumerating anything.
        if (owner == 0)
        {
            return results;
        }

        Win32.EnumWindows((hwnd, _) =>
        {
            // Owned windows skip IsCapturable's tool-window test, so popups and menus with that
            // style are still listed.
            if (hwnd != owner && IsOwnedBy(hwnd, owner) && IsVisibleOwnedWindow(hwnd))
            {
                results.Add(Describe(hwnd));
            }

            return true;
        }, 0);
        return results;
    }

    /// <inheritdoc/>
    public bool BlocksCapture(nint window)
    {
        // Unlike IsExcludedFromCapture, monitor-only affinity also counts as blocking here.
        return window != 0
            && Win32.GetWindowDisplayAffinity(window, out var affinity)
            && affinity is Win32.WdaMonitor or Win32.WdaExcludeFromCapture;
    }

    // Walks the owner chain a bounded number of steps.
    private static bool IsOwnedBy(nint hwnd, nint owner)
    {
        var candidate = hwnd;
        // Follows at most 16 owner links. For example, a dialog owned by a popup that the owner
        // owns matches on step two. Longer chains return false.
        for (var step = 0; step < 16; step++)
        {
            candidate = Win32.GetWindow(candidate, Win32.GwOwner);
            if (candidate == 0)
            {
                return false;
            }

            if (candidate == owner)
            {
                return true;
            }
        }

        return false;
    }

    private bool IsVisibleOwnedWindow(nint hwnd)
    {
        if (!Win32.IsWindowVisible(hwnd) || Win32.IsIconic(hwnd))
        {
            return false;
        }

        if (IsOwnWindow(hwnd))
        {
            return false;
        }

        if (Win32.DwmGetWindowAttribute(hwnd, Win32.DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0)
        {
            return false;
        }

        // Size is measured without the shadow and must be at least 2 by 2 pixels.
        var bounds = GdiCaptureBackend.WindowBounds(hwnd, includeShadow: false);
        return bounds.Width > 1 && bounds.Height > 1;
    }

    /// <inheritdoc/>
    public CapturableWindow? WindowAt(int x, int y)
    {
        var hwnd = Win32.WindowFromPoint(new Win32.Point(x, y));
        if (hwnd == 0)
        {
            return null;
        }

        // WindowFromPoint can return a child window, so its root is described instead. If
        // GetAncestor gives zero, the original handle is kept.
        var root = Win32.GetAncestor(hwnd, Win32.GaRoot);
        if (root != 0)
        {
            hwnd = root;
        }

        return IsCapturable(hwnd) ? Describe(hwnd) : null;
    }

    /// <inheritdoc/>
    public CapturableWindow? ElementAt(int x, int y)
    {
        var hwnd = Win32.WindowFromPoint(new Win32.Point(x, y));
        // Only the own-window test applies here. A child that is hidden, cloaked or a tool window
        // is still returned.
        if (hwnd == 0 || IsOwnWindow(hwnd))
        {
            return null;
        }

        // WindowFromPoint resolves the deepest child window under the pointer.
        return Describe(hwnd) with { IsUiElement = true, ElementType = GetClassName(hwnd) };
    }

    /// <inheritdoc/>
    public CapturableWindow? GetForegroundWindow()
    {
        var hwnd = Win32.GetForegroundWindow();
        return hwnd != 0 && IsCapturable(hwnd) ? Describe(hwnd) : null;
    }

    private bool IsOwnWindow(nint hwnd)
    {
        var root = Win32.GetAncestor(hwnd, Win32.GaRoot);
        lock (_ownWindows)
        {
            // Matching on the root as well means child windows of an excluded window also count as
            // own.
            return _ownWindows.Contains(hwnd) || root != 0 && _ownWindows.Contains(root);
        }
    }

    private bool IsCapturable(nint hwnd)
    {
        if (hwnd == 0 || !Win32.IsWindowVisible(hwnd) || Win32.IsIconic(hwnd))
        {
            return false;
        }

        if (IsOwnWindow(hwnd))
        {
            return false;
        }

        if (Win32.DwmGetWindowAttribute(hwnd, Win32.DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0)
        {
            return false;
        }

        // Tool windows are left out of the top-level lists.
        if ((Win32.GetWindowLongW(hwnd, Win32.GwlExStyle) & Win32.WsExToolWindow) != 0)
        {
            return false;
        }

        var bounds = GdiCaptureBackend.WindowBounds(hwnd, includeShadow: false);
        return bounds.Width > 1 && bounds.Height > 1;
    }

    private static CapturableWindow Describe(nint hwnd)
    {
        // The rectangle that includes the shadow goes to Bounds. The shadowless one goes to
        // VisibleBounds, falling back to the shadow rectangle when it is empty.
        var visible = GdiCaptureBackend.WindowBounds(hwnd, includeShadow: true);
        var full = GdiCaptureBackend.WindowBounds(hwnd, includeShadow: false);

        string? processName = null;
        string? executablePath = null;
        try
        {
            Win32.GetWindowThreadProcessId(hwnd, out var processId);
            // A zero process id is skipped, and any failure leaves both process fields null
            // instead of failing the description.
            if (processId != 0)
            {
                using var process = Process.GetProcessById((int)processId);
                processName = process.ProcessName;
                executablePath = process.MainModule?.FileName;
            }
        }
        catch (Exception)
        {
            // The process may exit, or deny queries, between enumerate and inspect.
        }

        return new CapturableWindow
        {
            Handle = hwnd,
            Bounds = visible,
            VisibleBounds = full.IsEmpty ? visible : full,
            Title = GetWindowTitle(hwnd),
            ProcessName = processName,
            ExecutablePath = executablePath,
        };
    }

    private static string? GetWindowTitle(nint hwnd)
    {
        // Longer titles are cut to what GetWindowTextW copies into the 512-character buffer, which
        // reserves one slot for the terminator.
        var buffer = new char[512];
        var length = Win32.GetWindowTextW(hwnd, buffer, buffer.Length);
        return length <= 0 ? null : new string(buffer, 0, length);
    }

    private static string? GetClassName(nint hwnd)
    {
        var buffer = new char[256];
        var length = Win32.GetClassNameW(hwnd, buffer, buffer.Length);
        return length <= 0 ? null : new string(buffer, 0, length);
    }

    private sealed class LeftClickWatch : IDisposable
    {
        private readonly Action<int, int> _onLeftButtonDown;
        private readonly Win32.LowLevelMouseProc _proc;
        private nint _hook;

        public LeftClickWatch(Action<int, int> onLeftButtonDown)
        {
            _onLeftButtonDown = onLeftButtonDown;
            // Keeping the delegate in a field stops it from being garbage collected while the
            // native hook still calls it.
            _proc = HookProc;

            using var module = Process.GetCurrentProcess().MainModule;
            // With no main module the hook is registered with a zero module handle.
            var instance = module is null ? nint.Zero : Win32.GetModuleHandle(module.ModuleName);
            _hook = Win32.SetWindowsHookExW(Win32.WhMouseLl, _proc, instance, 0);
        }

        private nint HookProc(int nCode, nint wParam, nint lParam)
        {
            // Never swallow the event: the application underneath still needs its own click. Observe only.
            if (nCode >= 0 && wParam == Win32.WmLButtonDown)
            {
                try
                {
                    var info = Marshal.PtrToStructure<Win32.MsllHookStruct>(lParam);
                    _onLeftButtonDown(info.Point.X, info.Point.Y);
                }
                catch
                {
                    // A failing callback must not interfere with the click that triggered it.
                }
            }

            // Every event, observed or not, is passed on to the next hook.
            return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            // Clearing the field first makes a second Dispose a no-op.
            var hook = _hook;
            _hook = 0;
            if (hook != 0)
            {
                Win32.UnhookWindowsHookEx(hook);
            }
        }
    }
}
