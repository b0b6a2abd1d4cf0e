using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Zenrenor.App.Services;
using Zenrenor.Capture.Windows;
using Zenrenor.Capture.Windows.Recording;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Recording;
using Zenrenor.Updater;

namespace Zenrenor.Desktop;

/// <summary>
/// Explorer, the Settings app, the registry and the shell, for the shared app.
/// </summary>
internal sealed class WindowsPlatformIntegration : IPlatformIntegration
{
    private const string KeyboardKey = @"Control Panel\Keyboard";
    private const string PrintScreenValue = "PrintScreenKeyForSnippingEnabled";
    private const string MicrophoneConsentKey =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    private readonly WindowsShellIntegration _shell = new();

    private static string? Executable => Environment.ProcessPath;

    public PrintScreenState ReadPrintScreenState()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyboardKey);
            // A missing value says nothing either way, so it is Unknown rather than a guess.
            return key?.GetValue(PrintScreenValue) switch
            {
                int value when value != 0 => PrintScreenState.HeldBySystemTool,
                int => PrintScreenState.AlreadyAvailable,
                _ => PrintScreenState.Unknown,
            };
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return PrintScreenState.Unknown;
        }
    }

    public PlatformActionResult SetPrintScreenReleased(bool released)
    {
        try
        {
            // CreateSubKey opens the key writable and creates it if it is absent.
            using var key = Registry.CurrentUser.CreateSubKey(KeyboardKey, true)
                ?? throw new IOException("The keyboard settings key could not be opened.");
            // 0 releases the key. This matches ReadPrintScreenState, where any nonzero value means
            // the system tool holds it.
            key.SetValue(PrintScreenValue, released ? 0 : 1, RegistryValueKind.DWord);
            // Running programs are told the keyboard settings changed. Hung windows are skipped,
            // and each window gets up to 1000 ms. The reply is not checked, which is why both
            // messages mention signing out.
            SendMessageTimeoutW(HwndBroadcast, WmSettingChange, 0, "Keyboard", SmtoAbortIfHung, 1000, out _);
            return PlatformActionResult.Ok(released
                ? "Print Screen is no longer kept for the Snipping Tool. If it still opens the Snipping Tool, sign out of Windows and back in."
                : "Print Screen is given back to the Snipping Tool. If it does not open it yet, sign out of Windows and back in.");
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            CrashLog.Write("The Print Screen setting could not be changed: " + ex.Message);
            return PlatformActionResult.Fail("Windows did not accept the change. You can change it yourself under Accessibility, then Keyboard, in Settings.");
        }
    }

    /// <summary>
    /// Checking that the path exists first gives a specific message instead of a shell error.
    /// </summary>
    public PlatformActionResult RevealInFileManager(string path) =>
        File.Exists(path) || Directory.Exists(path)
            ? Try(() => _shell.RevealInFileManager(path), "File Explorer could not show that file.")
            : PlatformActionResult.Fail("That file is no longer there.");

    public PlatformActionResult OpenFolder(string folder) =>
        Directory.Exists(folder)
            ? Try(() => _shell.RevealInFileManager(folder), "File Explorer could not open that folder.")
            : PlatformActionResult.Fail("That folder is no longer there.");

    public PlatformActionResult OpenFile(string path) =>
        File.Exists(path)
            ? Try(() => _shell.OpenWithDefaultApplication(path), "Nothing on this computer opens that file.")
            : PlatformActionResult.Fail("That file is no longer there.");

    public PlatformActionResult OpenLink(string url)
    {
        // Only web addresses reach the shell, so a path can never be run through here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            return PlatformActionResult.Fail("Only web addresses can be opened.");
        }
        // AbsoluteUri is the parsed form, so the shell gets exactly what was checked.
        return Try(() => ShellOpen(parsed.AbsoluteUri), "The browser could not be opened.");
    }

    public PlatformActionResult ComposeMessage(string to, string subject, string body)
    {
        var link = MailtoLink.Build(to, subject, body);
        if (link is null)
        {
            return PlatformActionResult.Fail("That is not an email address.");
        }
        // The success text replaces Try's generic "Done." and says that nothing was sent.
        var opened = Try(() => ShellOpen(link), "Your email program could not be opened.");
        return opened.Success
            ? PlatformActionResult.Ok("An email was opened. Nothing has been sent - it is yours to read, change and send.")
            : opened;
    }

    public PlatformActionResult OpenPrintScreenSetting() =>
        Try(() => ShellOpen("ms-settings:easeofaccess-keyboard"),
            "Settings could not be opened. Look for the Print Screen key under Accessibility, then Keyboard.");

    public bool CanUpdateItself =>
        Executable is { } exe && InstallModeDetector.Detect(exe) != InstallMode.Development;

    public PlatformActionResult SetAutomaticUpdates(bool enabled, string? channel = null) =>
        WindowsUpdatePreference.Write(enabled, channel, CrashLog.Write)
            ? PlatformActionResult.Ok(enabled ? "Updates will be checked for automatically." : "Updates will no longer be checked for.")
            : PlatformActionResult.Fail("Windows did not accept the change, so the update setting is as it was.");

    public bool AutomaticUpdatesAnswered() => WindowsUpdatePreference.HasBeenAnswered();

    public PlatformActionResult OpenScreenRecordingSettings() =>
        PlatformActionResult.Fail("Windows does not ask for permission to record the screen, so there is no setting to open.");

    public bool CanOpenAtLogin => Executable is not null;

    /// <summary>
    /// No process path means Unsupported; a registry read error means Unavailable.
    /// </summary>
    public OpenAtLoginState OpenAtLoginStatus() =>
        RunKey() is { } key ? Read(key.Status, OpenAtLoginState.Unavailable) : OpenAtLoginState.Unsupported;

    public OpenAtLoginDefaultCheck CheckOpenAtLoginDefault()
    {
        // Only an installed copy takes the default; a development run is left alone.
        if (RunKey() is not { } key || InstallModeDetector.Detect(Executable!) == InstallMode.Development)
        {
            return OpenAtLoginDefaultCheck.NotApplicable;
        }
        // An unreadable registry reports AlreadyDecided rather than failing.
        return Read(key.CheckDefault, OpenAtLoginDefaultCheck.AlreadyDecided);
    }

    public PlatformActionResult SetOpenAtLogin(bool enabled) =>
        RunKey() is { } key ? key.Set(enabled) : PlatformActionResult.Fail("This copy cannot tell where it is, so it cannot start itself at sign-in.");

    public PlatformActionResult OpenLoginItemsSettings() =>
        Try(() => ShellOpen("ms-settings:startupapps"),
            "Settings could not be opened. Look under Apps, then Startup.");

    public SoundAccess MicrophoneAccess()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(MicrophoneConsentKey);
            // Only an explicit "Deny" counts as refused. A missing key or value counts as allowed.
            return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase)
                ? SoundAccess.NotAllowed
                : SoundAccess.Allowed;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // Registry errors leave the answer Undecided rather than guessing either way.
            return SoundAccess.Undecided;
        }
    }

    /// <summary>Loopback needs no permission on Windows.</summary>
    public SoundAccess SystemAudioAccess() => SoundAccess.Allowed;

    public PlatformActionResult OpenMicrophoneSettings() =>
        Try(() => ShellOpen("ms-settings:privacy-microphone"),
            "Settings could not be opened. Look under Privacy & security, then Microphone.");

    public IAudioSource? OpenMicrophoneLevelCheck(string? deviceId)
    {
        // A refused microphone gives null without opening the device.
        if (MicrophoneAccess() == SoundAccess.NotAllowed)
        {
            return null;
        }
        var source = new WasapiAudioSource(AudioSourceKind.Microphone, null, deviceId);
        try
        {
            source.Start();
            return source;
        }
        catch (Exception ex)
        {
            CrashLog.Write("The microphone level check could not start", ex);
            // A source that fails to start is disposed here, so the caller gets null and owns
            // nothing.
            source.Dispose();
            return null;
        }
    }

    private static RunKeyOpenAtLogin? RunKey() =>
        Executable is { } exe ? new RunKeyOpenAtLogin(new HkcuRunKey(RunKeyOpenAtLogin.ValueName), exe) : null;

    private static T Read<T>(Func<T> read, T whenUnreadable)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return whenUnreadable;
        }
    }

    private static void ShellOpen(string target)
    {
        // Shell execution hands URIs such as ms-settings: and mailto: to their registered handler.
        // Disposing frees only the process handle, and the opened program keeps running. Start may
        // return null, which using allows.
        using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    /// <summary>Any exception becomes the given sentence; its own text goes only to the crash log.</summary>
    private static PlatformActionResult Try(Action action, string whenItFails)
    {
        try
        {
            action();
            return PlatformActionResult.Ok("Done.");
        }
        catch (Exception ex)
        {
            CrashLog.Write(whenItFails + " " + ex.Message);
            return PlatformActionResult.Fail(whenItFails);
        }
    }

    /// <summary>
    /// These are the Win32 HWND_BROADCAST, WM_SETTINGCHANGE and SMTO_ABORTIFHUNG values.
    /// </summary>
    private static readonly IntPtr HwndBroadcast = new(0xFFFF);
    private const uint WmSettingChange = 0x001A;
    private const uint SmtoAbortIfHung = 0x0002;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SendMessageTimeoutW(
        IntPtr window, uint message, UIntPtr wParam, string lParam, uint flags, uint timeout, out UIntPtr result);
}

/// <summary>
/// Windows asks no permission to record the screen.
/// </summary>
internal sealed class WindowsScreenRecordingPermission : Zenrenor.Capture.IScreenRecordingPermission
{
    public string Name => "Screen recording";

    public Zenrenor.Capture.ScreenRecordingPermissionStatus Status => Zenrenor.Capture.ScreenRecordingPermissionStatus.NotRequired;

    /// <summary>
    /// This completes at once with NotRequired, and no prompt is shown.
    /// </summary>
    public Task<Zenrenor.Capture.ScreenRecordingPermissionStatus> RequestAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Status);
}
