using Zenrenor.App.Views;
using Zenrenor.Capture;

namespace Zenrenor.App.Services;

/// <summary>
/// Everything a platform host hands in before the app starts, read back as
/// <see cref="SnapApplication.Startup"/>.
/// </summary>
public sealed class SnapStartup : SnapServices
{
    /// <summary>Null where the platform has no global hotkeys; the shortcuts then stay unbound.</summary>
    public IHotkeyService? Hotkeys { get; init; }

    /// <summary>The shell is live, but nothing system-wide starts: no hotkeys, tray or warm capture path.</summary>
    public bool DiagnosticMode { get; init; }

    /// <summary>The launch asked for the editor rather than the widget.</summary>
    public bool OpenEditorBecauseAsked { get; init; }

    /// <summary>Called once, when the bar has first opened.</summary>
    public Action<CaptureBarWindow>? OnBarReady { get; init; }
}
