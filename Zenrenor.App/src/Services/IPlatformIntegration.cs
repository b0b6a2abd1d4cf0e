using Zenrenor.Core.Recording;

namespace Zenrenor.App.Services;

/// <summary>
/// The few bits of the operating system the app reaches for through an
/// injected seam rather than calling into them directly (ARCHITECTURE.md §5):
/// whether Print Screen still belongs to the system, opening an outcome in
/// the file manager, starting itself at login, and the system settings the
/// person may need to visit.
///
/// The SAME posture as <c>ICaptureEngine</c>: one interface, one
/// implementation per platform, and an "unsupported" implementation so an
/// unported platform builds and runs rather than refusing to start. The seam
/// exists for two reasons. Calling <c>Process.Start("xdg-open", path)</c> or
/// <c>explorer.exe /select,</c> inline in a view makes the action untestable,
/// and every action here must be able to report plainly when it did not happen.
/// </summary>
public interface IPlatformIntegration
{
    /// <summary>
    /// Whether <c>PrintScreenSymbolicHotKey</c> is enabled — i.e. whether
    /// Print Screen currently belongs to a screenshot tool rather than to
    /// us. <c>Unknown</c> is returned where the value could not be read or
    /// did not say — a caller showing a status must be able to tell "off"
    /// from "could not tell", because claiming off when the system did not
    /// say so is the exact lie ARCHITECTURE.md §5 refuses.
    /// </summary>
    PrintScreenState ReadPrintScreenState();

    /// <summary>
    /// Sets <c>PrintScreenSymbolicHotKey</c> and tells the system the change
    /// has been made. A failure is a <c>Fail</c> with the words to show —
    /// this is the one setting that does not apply live, so it must say so
    /// when it will not.
    /// </summary>
    PlatformActionResult SetPrintScreenReleased(bool released);

    /// <summary>
    /// Shows an outcome in the platform's file manager selected rather than
    /// opening the file. The copy "One copy went to your Desktop" is not
    /// enough on its own — <see cref="RevealInFileManager"/> is what lets
    /// the person following it verify.
    /// </summary>
    PlatformActionResult RevealInFileManager(string path);

    /// <summary>Opens a folder in the file manager.</summary>
    PlatformActionResult OpenFolder(string folder);

    /// <summary>
    /// Opens a file with whatever the system has for it. A PDF goes to the
    /// person's reader, a scroll composite to their image viewer.
    /// </summary>
    PlatformActionResult OpenFile(string path);

    /// <summary>
    /// Opens a web address in the person's web browser. A non-web address is
    /// refused rather than handed over: this seam opens <i>addresses</i>, and
    /// a path that has drifted into it must not become a file the system then
    /// runs.
    /// </summary>
    PlatformActionResult OpenLink(string url);

    /// <summary>
    /// Sets the update channel, and turns automatic downloads on or off. The
    /// channel is the stable word rather than a version's shape. Where the
    /// updater does not exist, a <c>Fail</c> says so.
    /// </summary>
    PlatformActionResult SetAutomaticUpdates(bool enabled, string? channel = null);

    /// <summary>
    /// Whether the person has given an answer before — whether the updater's
    /// own startup configuration now exists, in either direction.
    /// </summary>
    bool AutomaticUpdatesAnswered();

    /// <summary>
    /// Opens the system's Screen Recording privacy panel — the place where the
    /// person can turn a withdrawn permission back on.
    /// </summary>
    PlatformActionResult OpenScreenRecordingSettings();

    /// <summary>
    /// Opens a new message to <paramref name="to"/> with a subject and body already
    /// in it, ready to send — and never sends it: the person reads it, edits it,
    /// and decides, exactly as if they had opened a new message themselves.
    /// </summary>
    /// <remarks>
    /// <para>The one place the app asks the operating system to <i>send</i>, and
    /// it sends nothing. A tray that assumes Outlook is installed, or a bare
    /// <c>mailto:</c> that assumes a default client, is not acceptable —
    /// <i>offer the choice and check that it landed</i>. A <c>Fail</c> is a
    /// correction, and every caller shows its words unchanged.</para>
    ///
    /// <para>The base method is the refusal of a build that cannot mail at all;
    /// platform implementations that can hand over a <c>mailto:</c> override it.</para>
    /// </remarks>
    PlatformActionResult ComposeMessage(string to, string subject, string body)
        => PlatformActionResult.Fail("This version cannot open your email program.");

    /// <summary>
    /// Opens the system's own setting for the Print Screen key.
    /// </summary>
    /// <remarks>
    /// <para>A failure returns the sentence the caller shows, not the launch
    /// error — so every caller must check before it says the panel is open.
    /// The base method names the setting rather than promising a surface no
    /// platform used, and never reports success.</para>
    /// </remarks>
    PlatformActionResult OpenPrintScreenSetting()
        => PlatformActionResult.Fail("This version cannot open that system setting. Look for the Print Screen key under Accessibility, then Keyboard, in your system settings.");

    /// <summary>
    /// Whether this build can update itself. A build with no updater deployed
    /// answers false, so the menu hides "Check for updates" rather than
    /// offering something nothing behind it is ready to do.
    /// </summary>
    bool CanUpdateItself => true;

    /// <summary>
    /// Reads whether the startup entry this build writes is still the one the
    /// system has enabled. Always <see cref="OpenAtLoginState.Unsupported"/>
    /// on the unsupported implementation, which is what makes the control
    /// read "unavailable" rather than pretending to toggle.
    /// </summary>
    OpenAtLoginState OpenAtLoginStatus() => OpenAtLoginState.Unsupported;

    /// <summary>
    /// Whether this build starts itself at login, in a sense the person can
    /// take to the system's own settings and verify. A build that cannot
    /// answer that honestly does not offer the control.
    /// </summary>
    bool CanOpenAtLogin => false;

    /// <summary>
    /// Writes — or removes, when <paramref name="enabled"/> is false — the
    /// startup entry this build owns. Returns the failure sentence the
    /// settings page shows verbatim rather than throwing, because "described
    /// not performed" (ARCHITECTURE.md §5) is as true of a write that can be
    /// refused as of a write that never happens. The unsupported
    /// implementation says so rather than reporting success.
    /// </summary>
    PlatformActionResult SetOpenAtLogin(bool enabled)
        => PlatformActionResult.Fail("This version cannot start itself at login.");

    /// <summary>
    /// Reads whether the one-time "open at login, default on" application has
    /// already been decided — by this app, or by the person. <see
    /// cref="OpenAtLoginDefaultCheck.AlreadyDecided"/> means hands off, which
    /// is how a second copy of the default entry is structurally impossible.
    /// </summary>
    OpenAtLoginDefaultCheck CheckOpenAtLoginDefault() => OpenAtLoginDefaultCheck.NotApplicable;

    /// <summary>
    /// Opens the system pane where the person may change a login item's
    /// setting — Background Items under Login Items &amp; Extensions on
    /// macOS.
    /// </summary>
    PlatformActionResult OpenLoginItemsSettings()
        => PlatformActionResult.Fail("This version cannot open that system setting.");

    /// <summary>Where the system stands on the microphone — denied, granted, or not yet decided.</summary>
    SoundAccess MicrophoneAccess() => SoundAccess.Allowed;

    /// <summary>Where the system stands on system audio.</summary>
    SoundAccess SystemAudioAccess() => SoundAccess.Allowed;

    /// <summary>
    /// Opens the system pane where microphone access can change, so a refused
    /// question can actually take the person somewhere.
    /// </summary>
    PlatformActionResult OpenMicrophoneSettings()
        => PlatformActionResult.Fail("This version cannot open that system setting.");

    /// <summary>
    /// The open-when-there-is-a-signal test the settings page runs when
    /// someone picks which microphone sound comes from. Null where this
    /// build cannot open any device — the page then lists nothing rather than
    /// pretending to test.
    /// </summary>
    IAudioSource? OpenMicrophoneLevelCheck(string? deviceId) => null;
}

/// <summary>
/// The outcome of an action that can be refused or fail, so the person gets
/// the same "here is what happened" for every one of them.
/// 操作の「何が起きたか」を表す record。
/// </summary>
/// <param name="Success">成功したかどうか。 / Whether it worked.</param>
/// <param name="Message">
/// The statement itself, already in words someone can read unchanged. For a
/// failure this names the lack, the cause and the way out, which is what the
/// settings page shows verbatim rather than the exception.
/// 文面そのもの。失敗時は原因と対処を含む読める文。
/// </param>
public sealed record PlatformActionResult(bool Success, string Message)
{
    /// <summary>成功した結果を作る。 / Builds a successful result.</summary>
    public static PlatformActionResult Ok(string message) => new(true, message);

    /// <summary>失敗した結果を作る。 / Builds a failed result.</summary>
    public static PlatformActionResult Fail(string message) => new(false, message);
}

/// <summary>
/// What someone sees when there is no platform implementation — showing the
/// lack rather than hiding the feature (ARCHITECTURE.md §5). A disabled
/// button with no words is the sentence nobody wrote.
/// </summary>
public sealed class UnsupportedPlatformIntegration : IPlatformIntegration
{
    /// <inheritdoc />
    public PrintScreenState ReadPrintScreenState() => PrintScreenState.Unknown;

    /// <inheritdoc />
    public PlatformActionResult SetPrintScreenReleased(bool released) =>
        PlatformActionResult.Fail("This version cannot change that system setting.");

    /// <inheritdoc />
    public PlatformActionResult RevealInFileManager(string path) =>
        PlatformActionResult.Fail("This version cannot open the file manager.");

    /// <inheritdoc />
    public PlatformActionResult OpenFolder(string folder) =>
        PlatformActionResult.Fail("This version cannot open the file manager.");

    /// <inheritdoc />
    public PlatformActionResult OpenFile(string path) =>
        PlatformActionResult.Fail("This version cannot open files.");

    /// <inheritdoc />
    public PlatformActionResult OpenLink(string url) =>
        PlatformActionResult.Fail("This version cannot open a web page.");

    /// <inheritdoc />
    public PlatformActionResult SetAutomaticUpdates(bool enabled, string? channel = null) =>
        PlatformActionResult.Fail("This version cannot change the update setting.");

    /// <inheritdoc />
    public bool AutomaticUpdatesAnswered() => false;

    /// <inheritdoc />
    public PlatformActionResult OpenScreenRecordingSettings() =>
        PlatformActionResult.Fail("This version cannot open the system's privacy settings.");
}
