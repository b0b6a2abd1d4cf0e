using Zenrenor.Capture.Windows.Backends;
using Zenrenor.Capture.Windows.Native;
using Zenrenor.Core;
using Zenrenor.Core.Diagnostics;

namespace Zenrenor.Capture.Windows;

/// <summary>
/// The Windows capture platform: the GPU backends ahead of the GDI fallback, which is always
/// available.
///
/// <para>
/// The chain is built here, from every backend that probes as usable, not hand-ordered in
/// two places that drift.
/// </para>
/// </summary>
public sealed class WindowsCapturePlatform : IDisposable
{
    internal enum SessionLockState
    {
        Unknown,

        /// <summary>WTS says the session is locked. Authoritative when it is positive.</summary>
        Locked,

        Unlocked,
    }

    /// <summary>
    /// This is the WTS connect-state value compared against in FromSessionInfo.
    /// </summary>
    internal const int WtsDisconnected = 4;

    /// <summary>Offsets into the WTSSessionInfoEx record: the level at 0, then the level-1
    /// data at 8 — SessionId, then the connect state, then the session flags.</summary>
    internal const int SessionStateOffset = 12;

    internal const int SessionFlagsOffset = 16;

    private WindowsCapturePlatform(
        IDisplayTopology topology,
        WindowsWindowEnumerator windows,
        IReadOnlyList<ICaptureBackend> backends,
        ICaptureBackend active,
        Win32HotkeyService hotkeys,
        bool dpiAwarenessApplied)
    {
        Topology = topology;
        Windows = windows;
        AvailableBackends = backends;
        Backend = active;
        Hotkeys = hotkeys;
        DpiAwarenessApplied = dpiAwarenessApplied;
    }

    public IDisplayTopology Topology { get; }

    public WindowsWindowEnumerator Windows { get; }

    public ICaptureBackend Backend { get; }

    /// <summary>
    /// How the backend was chosen and why — set by <see cref="Create"/>, which is the only
    /// place that knows. Empty for a platform assembled some other way.
    /// </summary>
    public string BackendSelection { get; init; } = string.Empty;

    public IReadOnlyList<ICaptureBackend> AvailableBackends { get; }

    public IHotkeyService Hotkeys { get; }

    public bool DpiAwarenessApplied { get; }

    /// <summary>
    /// Why the preferred backend was not used, when a fallback had to stand in — the reason
    /// the recorder could not attribute, shown in place of the symptom.
    /// </summary>
    public string? CaptureFallbackWarning =>
        (Backend as CaptureBackendChain)?.FallbackWarning;

    /// <summary>
    /// Asks Windows for Per Monitor v2 awareness, so coordinates and captured pixels match
    /// each monitor's own scale.
    ///
    /// Returns whether per-monitor awareness is in effect afterwards. The request may be
    /// refused when awareness was already set; the answer then comes from what is in effect.
    /// </summary>
    public static bool EnsureDpiAwareness()
    {
        try
        {
            // Its return value is ignored; success is judged only by the awareness reported
            // afterwards.
            Win32.SetProcessDpiAwarenessContext(Win32.DpiAwarenessContextPerMonitorAwareV2);
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }

        // This reads thread awareness, so the result reflects the calling thread.
        return CurrentDpiAwareness() == DpiAwareness.PerMonitor;
    }

    /// <summary>
    /// Whether the interactive session is locked — the lock screen is up.
    ///
    /// Either signal alone decides it: WTS reporting the session as locked or disconnected,
    /// or the input desktop refusing to open.
    /// </summary>
    public static bool IsSessionLocked()
    {
        return IsLocked(ReadSessionLockState(), InputDesktopOpens());
    }

    internal static bool IsLocked(SessionLockState session, bool inputDesktopOpens)
    {
        // A locked report decides it alone. Unknown or Unlocked defers to the input-desktop probe,
        // so a desktop that fails to open counts as locked.
        return session == SessionLockState.Locked || !inputDesktopOpens;
    }

    internal static SessionLockState FromSessionFlags(int flags)
    {
        return flags switch
        {
            0 /* WTS_SESSIONSTATE_LOCK */ => SessionLockState.Locked,
            1 /* WTS_SESSIONSTATE_UNLOCK */ => SessionLockState.Unlocked,

            // A value this code was never written against. Asserting either way would be a
            // guess flowing into a screen's state, which is the one thing an unknown answer
            // is not allowed to do.
            _ => SessionLockState.Unknown,
        };
    }

    /// <summary>
    /// WTS session info reduced to one answer. A disconnected session is treated as locked:
    /// this app has no way to capture one, and "click the window" over a session nobody can
    /// see is the same wrong claim the lock exists to prevent.
    /// </summary>
    internal static SessionLockState FromSessionInfo(int connectState, int flags)
    {
        // The disconnect check comes first. A disconnected session is Locked whatever its flags
        // say.
        return connectState == WtsDisconnected
            ? SessionLockState.Locked
            : FromSessionFlags(flags);
    }

    internal static SessionLockState ReadSessionLockState()
    {
        return ReadSessionInfo() is { } info
            ? FromSessionInfo(info.ConnectState, info.Flags)
            : SessionLockState.Unknown;
    }

    internal static (int SessionId, int ConnectState, int Flags)? ReadSessionInfo()
    {
        var buffer = nint.Zero;
        uint length = 0;

        try
        {
            if (!Win32.WTSQuerySessionInformation(
                    0 /* WTS_CURRENT_SERVER_HANDLE */,
                    uint.MaxValue /* WTS_CURRENT_SESSION */,
                    25 /* WTSSessionInfoEx */,
                    out buffer,
                    out length)
                || buffer == 0
                || length < SessionFlagsOffset + sizeof(int))
            {
                return null;
            }

            // Only the level-1 record is understood; another level lays its fields out
            // differently.
            if (System.Runtime.InteropServices.Marshal.ReadInt32(buffer, 0) !=
                1 /* level 1 */)
            {
                return null;
            }

            return (
                System.Runtime.InteropServices.Marshal.ReadInt32(buffer, 8),
                System.Runtime.InteropServices.Marshal.ReadInt32(buffer, SessionStateOffset),
                System.Runtime.InteropServices.Marshal.ReadInt32(buffer, SessionFlagsOffset));
        }
        catch (Exception exception)
            when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            // The finally block frees any buffer the API returned, including on the early-return
            // rejection paths.
            if (buffer != 0)
            {
                Win32.WTSFreeMemory(buffer);
            }
        }
    }

    /// <summary>Probes the input desktop with read access only and closes it again.</summary>
    private static bool InputDesktopOpens()
    {
        var desktop = Win32.OpenInputDesktop(0, false, 1 /* DESKTOP_READOBJECTS */);
        if (desktop == 0)
        {
            return false;
        }

        Win32.CloseDesktop(desktop);
        return true;
    }

    /// <summary>The DPI awareness in effect on the calling thread.</summary>
    public static DpiAwareness CurrentDpiAwareness()
    {
        try
        {
            return Win32.GetAwarenessFromDpiAwarenessContext(Win32.GetThreadDpiAwarenessContext()) switch
            {
                2 /* DPI_AWARENESS_PER_MONITOR_AWARE */ => DpiAwareness.PerMonitor,
                1 /* DPI_AWARENESS_SYSTEM_AWARE */ => DpiAwareness.System,
                0 /* DPI_AWARENESS_UNAWARE */ => DpiAwareness.Unaware,
                _ => DpiAwareness.Unknown,
            };
        }
        catch (EntryPointNotFoundException)
        {
            return DpiAwareness.Unknown;
        }
    }

    /// <summary>
    /// Only the exact value "1" disables GPU capture; any other value or no value leaves it on.
    /// </summary>
    internal static bool GpuBackendsEnabled =>
        Environment.GetEnvironmentVariable("ZENRENOR_DISABLE_GPU_CAPTURE") != "1";

    public static WindowsCapturePlatform Create(bool excludeOwnWindows = true)
    {
        var dpiAware = EnsureDpiAwareness();

        var topology = new WindowsDisplayTopology();
        var windows = new WindowsWindowEnumerator();

        // GDI is the backend that always works. The GPU backends sit ahead of it.
        var available = new List<ICaptureBackend> { new GdiCaptureBackend(topology, windows) };

        // ZENRENOR_DISABLE_GPU_CAPTURE=1 pins the chain to GDI.
        if (GpuBackendsEnabled)
        {
            // Inserting at 0 and then 1 gives the order WGC, DXGI, GDI.
            available.Insert(0, new WindowsGraphicsCaptureBackend(topology, windows));
            available.Insert(1, new DesktopDuplicationBackend(topology));
        }

        // WGC preferred, DXGI second, GDI last. What is actually running and why the
        // others were ruled out is recorded rather than left for a bug report to have to
        // reconstruct.
        var choice = Backends.BackendSelection.Choose(available);
        // Only backends that probed usable go into the chain. AvailableBackends still receives the
        // full list, probed or not.
        var usable = choice.Probed.Where(p => p.IsAvailable).Select(p => p.Backend).ToList();

        if (usable.Count == 0)
        {
            throw new InvalidOperationException(
                $"No capture backend is available on this machine. {choice.Describe()}");
        }

        Action<string> log = CrashLog.Write;

        // Own windows are excluded by passing the enumerator's filter; null disables exclusion.
        var backend = new CaptureBackendChain(
            usable,
            log,
            excludeOwnWindows ? windows.ExcludeOwnProcessWindows : null);

        // The hotkey service is created last, so a throw above never starts its pump thread.
        return new WindowsCapturePlatform(
            topology,
            windows,
            available,
            backend,
            new Win32HotkeyService(),
            dpiAware) { BackendSelection = choice.Describe() };
    }

    public void Dispose()
    {
        // The try/finally makes sure the hotkey thread is still stopped when the backend's Dispose
        // throws.
        try
        {
            (Backend as IDisposable)?.Dispose();
        }
        finally
        {
            (Hotkeys as IDisposable)?.Dispose();
        }
    }
}
