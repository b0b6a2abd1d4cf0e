/*
 * Builds a feedback form entirely in code and drives it through a small phase machine. The form
 * holds category toggles, a message box, an optional screenshot and optional version lines.
 * Submission assembles what would be sent from the current controls, and SendAsync hands it to the
 * injected send delegate; the result picks the next phase. SetPhase records the phase and writes
 * the status line, and Refresh then recomputes every button and box from the phase, the text, the
 * cooldown and the picking flag, so any state change should end in a Refresh. The static
 * LastSentAt and Clock carry the cooldown across window instances in one run, and screenshot
 * picking runs asynchronously through PickAsync and AttachAsync.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zenrenor.App.Design;
using Zenrenor.App.Services;
using Zenrenor.App.Views;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Feedback;

namespace Zenrenor.App.Feedback;

/// <summary>
/// Send feedback: one category, one message, version details only when the
/// box is ticked, and a screenshot only when the person has chosen one.
///
/// A failed send keeps the message on the form and offers email instead.
/// </summary>
public sealed class SendFeedbackWindow : Window
{
    /// <summary>
    /// How long after a successful send the button stays off. Long enough that
    /// the second click of a double-click is refused rather than sent. The form
    /// reopens later in the same run, so without this nothing stops a second
    /// identical message.
    /// </summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(30);

    /// <summary>How long the sent sentence stays before the window closes itself.</summary>
    internal static TimeSpan CloseAfterSent { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>When the last message was accepted, this run. Static so a form reopened within <see cref="Cooldown"/> remembers it.</summary>
    internal static DateTimeOffset? LastSentAt { get; set; }

    /// <summary>
    /// Source of the current time for the cooldown; replacing it changes what CoolingDown and the
    /// countdown see without any real waiting.
    /// </summary>
    internal static Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    /// <summary>
    /// Called by Open with each window it shows, after Show and Activate; when null, nothing is
    /// called.
    /// </summary>
    internal static Action<SendFeedbackWindow>? OpenedForTesting { get; set; }

    /// <summary>
    /// Null when there is no direct send; the constructor then starts in EmailOnly and SendAsync
    /// returns at once.
    /// </summary>
    private readonly Func<FeedbackSubmission, CancellationToken, Task<FeedbackResult>>? _send;
    /// <summary>
    /// Takes the message text and the version lines, or null when the box is unticked, and reports
    /// whether an email program accepted them.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>, PlatformActionResult> _email;
    private readonly DualPalette _palette;
    /// <summary>
    /// Cancelled when the window closes; its token is the one handed to the send delegate.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// The three category toggles in the order built; each pill's handler walks this list to untick
    /// the others, so every pill must be added here.
    /// </summary>
    private readonly List<ToggleButton> _pills = [];
    private readonly TextBox _message;
    private readonly TextBlock _counter;
    private readonly CheckBox _attach;
    private readonly Image _thumbnail;
    private readonly Border _shotRow;
    /// <summary>
    /// Returns the chosen file's path, or null when nothing was chosen; defaults to the system
    /// picker.
    /// </summary>
    private readonly Func<Window, Task<string?>> _pickPicture;
    private readonly CheckBox _includeVersion;
    private readonly Border _versionBlock;
    private readonly TextBlock _status;
    private readonly Button _cancel;
    private readonly Button _sendButton;
    private readonly Button _emailInstead;
    private readonly Button _tryAgain;
    /// <summary>
    /// Ticks once a second while a cooldown runs so the countdown and button states move; Refresh
    /// stops it once the cooldown is over.
    /// </summary>
    private readonly DispatcherTimer _cooldownTimer;

    /// <summary>
    /// Starts as Bug, and the Bug pill is built ticked from this value.
    /// </summary>
    private FeedbackCategory _category = FeedbackCategory.Bug;
    /// <summary>
    /// The encoded picture held now; Submission only includes it while the attach box is also
    /// ticked.
    /// </summary>
    private FeedbackPicture? _picture;

    public enum Phase
    {
        /// <summary>The person is writing; the button means Send.</summary>
        Compose,
        /// <summary>The message is in hand; the button is in flight and does nothing.</summary>
        Sending,
        /// <summary>It was sent; one sentence, then the window closes.</summary>
        Sent,
        /// <summary>The send failed. The message stays here.</summary>
        Failed,
        /// <summary>No direct line; the message goes by email only.</summary>
        EmailOnly,
    }

    public SendFeedbackWindow(
        Func<FeedbackSubmission, CancellationToken, Task<FeedbackResult>>? send,
        Func<string, IReadOnlyList<string>, PlatformActionResult> email,
        IReadOnlyList<string> versionLines,
        Func<Window, Task<string?>>? pickPicture = null,
        string? capturesFolder = null)
    {
        // send may be null for the email-only route, but email and versionLines are required.
        ArgumentNullException.ThrowIfNull(email);
        ArgumentNullException.ThrowIfNull(versionLines);

        _send = send;
        _email = email;
        VersionLines = versionLines;
        // A supplied picker replaces the system one; capturesFolder is only used by the default
        // picker.
        _pickPicture = pickPicture ?? (owner => PickWithSystemPickerAsync(owner, capturesFolder));

        Title = "Tell us what's wrong";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _palette = DualPalette.Resolve();
        RequestedThemeVariant = _palette.Variant;
        Background = Tokens.SurfaceBrush;

        // ── Category pills ───────────────────────────────────────────────
        var categories = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each tuple pairs a category with its label; this order is the order on screen and in
        // _pills.
        foreach (var (category, label) in new (FeedbackCategory, string)[]
        {
            (FeedbackCategory.Bug, "Something's broken"),
            (FeedbackCategory.Idea, "An idea"),
            (FeedbackCategory.Like, "I like it"),
        })
        {
            // Pill reads _category for its initial tick, so the field's initializer must have run
            // before this loop.
            var pill = Pill(label, category);
            _pills.Add(pill);
            categories.Children.Add(pill);
        }

        // ── Message ──────────────────────────────────────────────────────
        _message = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 96,
            MaxHeight = 240,
            MaxLength = 8000,
            Watermark = "What happened, and what did you expect?",
            Background = _palette.Field,
            Foreground = _palette.Body,
            BorderBrush = Tokens.BorderBrush,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            FontSize = 12,
        };
        AutomationProperties.SetName(_message, "Your message");
        // Registered on the tunnel route so it runs before the text box's own key handling;
        // marking it handled stops the Return from also becoming a line break.
        _message.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // HasFlag only checks for the send modifier, so pressing Shift as well still sends.
            if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(SendModifier()))
            {
                e.Handled = true;
                // Not awaited; SendAsync guards against repeat and locked states itself and
                // catches failures of the send.
                _ = SendAsync();
            }
        }, RoutingStrategies.Tunnel);

        // Hidden until the message nears the limit; Refresh shows it from 7500 characters on.
        _counter = new TextBlock
        {
            FontSize = 11,
            Foreground = _palette.Faint,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsVisible = false,
        };
        // Every text change reruns Refresh, so Send enables as soon as non-blank text appears and
        // the counter follows the length.
        _message.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                Refresh();
            }
        };

        _attach = new CheckBox
        {
            Content = "Attach a screenshot",
            Foreground = _palette.Body,
            FontSize = 12,
            IsChecked = false,
        };

        _thumbnail = new Image
        {
            Width = 120,
            Height = 68,
            Stretch = Stretch.Uniform,
        };
        AutomationProperties.SetName(_thumbnail, "The screenshot that will be sent");

        var remove = Secondary("Remove");
        // Unticking the box runs its change handler, which detaches the picture.
        remove.Click += (_, _) => _attach.IsChecked = false;
        _shotRow = new Border
        {
            Margin = new Thickness(24, 0, 0, 0),
            IsVisible = false,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new Border
                    {
                        BorderBrush = Tokens.BorderBrush,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Background = _palette.Field,
                        ClipToBounds = true,
                        Child = _thumbnail,
                    },
                    new StackPanel
                    {
                        Spacing = 4,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            remove,
                            new TextBlock
                            {
                                Text = "This exact picture is sent: no file name, nothing else from the file.",
                                FontSize = 11,
                                Foreground = _palette.Faint,
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 260,
                            },
                        },
                    },
                },
            },
        };

        // SetAttach writes the box too; only a person's tick opens the picker,
        // and an untick detaches the picture.
        _attach.IsCheckedChanged += (_, _) =>
        {
            // Writes made through SetAttach arrive here while the flag is up and are ignored, so
            // code setting the box neither opens the picker nor detaches.
            if (_settingAttach)
            {
                return;
            }
            if (_attach.IsChecked == true)
            {
                // Not awaited; PickAsync raises _picking, which locks the box and sending until
                // the picker returns.
                _ = PickAsync();
            }
            else
            {
                Detach();
            }
        };

        // ── Version details: shown, and only sent on the tick ────────────
        _includeVersion = new CheckBox
        {
            Content = "Include version details",
            Foreground = _palette.Body,
            FontSize = 12,
            IsChecked = false,
        };
        // Shows exactly the lines that would be sent, one per line; hidden until the version box
        // is ticked.
        _versionBlock = new Border
        {
            Margin = new Thickness(24, 0, 0, 0),
            Background = _palette.Field,
            BorderBrush = Tokens.BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            IsVisible = false,
            Child = new SelectableTextBlock
            {
                Text = string.Join(Environment.NewLine, versionLines),
                FontFamily = FontFamily.Parse("Menlo,Consolas,Cascadia Mono,monospace"),
                FontSize = 11,
                Foreground = _palette.Muted,
            },
        };
        // Only visibility follows the tick here; Submission and EmailInstead read the box
        // themselves when building what goes out.
        _includeVersion.IsCheckedChanged += (_, _) =>
            _versionBlock.IsVisible = _includeVersion.IsChecked == true;

        // ── Status line and actions ──────────────────────────────────────
        _status = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
        };
        // The polite live setting lets assistive tools announce status changes without
        // interrupting what they are reading.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);

        _cancel = Secondary("Cancel");
        // OnClosing refuses this close while a send is in flight.
        _cancel.Click += (_, _) => Close();
        _sendButton = Primary("Send");
        // Send, Try again and the keyboard shortcut all go through SendAsync, which checks the
        // phase before doing anything.
        _sendButton.Click += (_, _) => _ = SendAsync();
        _emailInstead = Secondary("Send it by email instead");
        _emailInstead.Click += (_, _) => EmailInstead();
        _tryAgain = Primary("Try again");
        _tryAgain.Click += (_, _) => _ = SendAsync();

        // All four actions sit in one row; Refresh shows only those that fit the current phase.
        var cue = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Children = { _cancel, _emailInstead, _tryAgain, _sendButton },
        };

        // "Only what you see here is sent" and the actions share one row.
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 8, 0, 0) };
        bar.Children.Add(new TextBlock
        {
            Text = "Only what you see here is sent. Nothing else leaves this computer.",
            FontSize = 11,
            Foreground = _palette.Faint,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Indexed from the end so it places the note just added, before the actions are appended.
        Grid.SetColumn(bar.Children[^1], 0);
        Grid.SetColumn(cue, 1);
        bar.Children.Add(cue);

        // ── Assembly ─────────────────────────────────────────────────────
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Tell us what's wrong",
                            FontSize = 16,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = _palette.Heading,
                        },
                        new TextBlock
                        {
                            Text = "Goes straight to the people who build ScreenSnip.",
                            FontSize = 12,
                            Foreground = _palette.Muted,
                        },
                    },
                },
                categories,
                new StackPanel
                {
                    Spacing = 4,
                    Children = { _message, _counter },
                },
                _attach,
                _shotRow,
                _includeVersion,
                _versionBlock,
                _status,
                bar,
            },
        };

        // Created stopped; Opened starts it only when a cooldown is already running.
        _cooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _cooldownTimer.Tick += (_, _) => Refresh();

        // A form reopened within the cooldown of an earlier send starts counting down at once.
        Opened += (_, _) =>
        {
            _message.Focus();
            if (CoolingDown)
            {
                _cooldownTimer.Start();
            }
        };
        // _closed tells pending async work not to touch or close the window; the timer stops and
        // the token handed to the send delegate is cancelled.
        Closed += (_, _) =>
        {
            _closed = true;
            _cooldownTimer.Stop();
            _closing.Cancel();
        };

        // Runs last because SetPhase ends in Refresh, which reads every control built above.
        SetPhase(send is null ? Phase.EmailOnly : Phase.Compose);
    }

    /// <summary>
    /// Shows the form for the running shell.
    /// </summary>
    public static SendFeedbackWindow Open(SnapShell shell)
    {
        // The shell supplies the send delegate, email composition, the update channel and the
        // captures folder.
        ArgumentNullException.ThrowIfNull(shell);

        var window = new SendFeedbackWindow(
            shell.SendFeedback,
            (message, lines) => FeedbackLink.Compose(shell, message, lines),
            VersionDetails(shell.Policy.UpdateChannel),
            capturesFolder: shell.EffectiveStorageFolder);
        // Shown without an owner and not modal, so the rest of the app stays usable.
        window.Show();
        window.Activate();
        // Invoked after Show and Activate, so a hook sees a window that is already open.
        OpenedForTesting?.Invoke(window);
        return window;
    }

    /// <summary>
    /// The version lines shown under the box: app version and channel, the
    /// operating system, and the .NET runtime.
    /// </summary>
    public static IReadOnlyList<string> VersionDetails(string? channel)
    {
        // Anything from '+' onward is cut, so "2.4.1+abc123" becomes "2.4.1"; a '+' at index 0 is
        // kept because plus must be above 0.
        var number = AppVersion.Number();
        var plus = number.IndexOf('+', StringComparison.Ordinal);
        if (plus > 0)
        {
            number = number.Substring(0, plus);
        }
        // A null or blank channel reads as "stable"; any other is trimmed.
        var track = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim();
        // On macOS the version comes from Environment.OSVersion; elsewhere the runtime's OS
        // description is used with "Microsoft " removed, so "Microsoft Windows 10.0.22631" gives
        // "Windows 10.0.22631".
        var system = OperatingSystem.IsMacOS()
            ? $"macOS {Environment.OSVersion.Version}"
            : RuntimeInformation.OSDescription.Replace("Microsoft ", string.Empty, StringComparison.Ordinal).Trim();
        // Always three lines in this order: app version with track, operating system, runtime
        // version.
        return [$"ScreenSnip {number} ({track})", system, $".NET {Environment.Version}"];
    }

    /// <summary>
    /// Written only by SetPhase, which also refreshes the controls to match.
    /// </summary>
    public Phase Current { get; private set; }

    public IReadOnlyList<string> VersionLines { get; }
    public FeedbackCategory Category => _category;
    internal TextBox MessageBox => _message;
    internal CheckBox IncludeVersionBox => _includeVersion;
    internal CheckBox AttachBox => _attach;
    /// <summary>
    /// True only when the row is visible and a bitmap is loaded into the thumbnail.
    /// </summary>
    internal bool ShowsThumbnail => _shotRow.IsVisible && _thumbnail.Source is not null;
    public FeedbackPicture? Picture => _picture;
    internal Button SendButton => _sendButton;
    internal Button EmailInsteadButton => _emailInstead;
    internal Button TryAgainButton => _tryAgain;
    internal Button CancelButton => _cancel;
    internal TextBlock StatusLine => _status;
    internal IReadOnlyList<ToggleButton> Pills => _pills;

    /// <summary>
    /// False when nothing was sent this run. With the 30 s cooldown and a send 12 s ago by Clock,
    /// it is true and 18 s remain.
    /// </summary>
    internal bool CoolingDown => LastSentAt is { } at && Clock() - at < Cooldown;

    /// <summary>
    /// The message exactly as it would be sent, built from what the form
    /// currently shows.
    /// </summary>
    public FeedbackSubmission? Submission => FeedbackSubmission.Build(
        _category,
        _message.Text,
        _includeVersion.IsChecked == true ? VersionLines : null,
        _attach.IsChecked == true ? _picture : null);

    internal async Task SendAsync()
    {
        // Refuses while in flight or already sent, without a send delegate, during a cooldown, or
        // while the picker is open. After a Busy reply the phase is EmailOnly but _send is still
        // set, so the shortcut can still try from there.
        if (Current is Phase.Sending or Phase.Sent || _send is null || CoolingDown || _picking)
        {
            return;
        }
        // A null from Build sends nothing and leaves the phase unchanged.
        if (Submission is not { } submission)
        {
            return;     // the button is off until words are here; this is a belt
        }

        // Sending makes the message read-only, locks pills and boxes, and makes OnClosing refuse
        // to close until a result arrives.
        SetPhase(Phase.Sending);
        FeedbackResult result;
        try
        {
            result = await _send(submission, _closing.Token);
        }
        catch (Exception ex)
        {
            // Any exception is logged and treated as an ordinary failure, so the form moves to
            // Failed rather than throwing from an unobserved task.
            CrashLog.Write("Sending feedback failed", ex);
            result = new FeedbackResult(FeedbackOutcome.Failed);
        }

        if (result.Sent)
        {
            // Recorded before the delay so a form reopened meanwhile already sees the cooldown.
            LastSentAt = Clock();
            SetPhase(Phase.Sent, result.Sentence);
            // During the pause Cancel and Send are disabled, but the window can still be closed
            // another way, hence the _closed check before closing.
            await Task.Delay(CloseAfterSent);
            if (!_closed)
            {
                Close();
            }
        }
        else
        {
            // Busy switches to the email route; any other failed outcome goes to Failed with Try
            // again. A sentence from the result replaces the phase's default.
            SetPhase(result.Outcome == FeedbackOutcome.Busy ? Phase.EmailOnly : Phase.Failed, result.Sentence);
        }
    }

    /// <summary>
    /// The offer under a failure, and the way out when there is no direct
    /// line: a person whose send fell over can still send.
    /// </summary>
    private void EmailInstead()
    {
        // Version lines only when ticked, the same rule Submission uses.
        var lines = _includeVersion.IsChecked == true ? VersionLines : null;
        // Null text becomes empty; a picture cannot travel this way, hence the note built below.
        var result = _email(_message.Text ?? string.Empty, lines);
        // Same condition Submission uses for including the picture.
        var carriesShot = _picture is not null && _attach.IsChecked == true;
        var note = carriesShot
            ? " The screenshot isn't in it: attach it to the email yourself."
            : string.Empty;
        // Only the status line changes; the phase stays, so the visible buttons stay as they were.
        Say(
            result.Success
                ? "Your email program has the message. Send it from there." + note
                : "Your computer has no email program set up, so write to help@feedback-desk.example instead.",
            result.Success ? _palette.Good : _palette.Bad);
    }

    /// <summary>
    /// Up for the whole time the picker and the encoding run; Refresh and SendAsync read it to lock
    /// sending and the attach box.
    /// </summary>
    private bool _picking;
    /// <summary>
    /// Set by Closed; async paths check it after each await before touching or closing the window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Up only inside SetAttach, so the box's change handler can tell code writes from a person's
    /// clicks.
    /// </summary>
    private bool _settingAttach;

    private async Task PickAsync()
    {
        // A second tick while the picker is still open is ignored.
        if (_picking)
        {
            return;
        }
        _picking = true;
        // While the picker is up, sending and the box are locked.
        Refresh();
        try
        {
            string? path;
            try
            {
                // A picker error is logged and then handled like a cancel.
                path = await _pickPicture(this);
            }
            catch (Exception ex)
            {
                CrashLog.Write("The picture picker failed", ex);
                path = null;
            }

            // With no path, or a window closed meanwhile, Detach unticks the box so it never stays
            // ticked with nothing held.
            if (string.IsNullOrWhiteSpace(path) || _closed)
            {
                Detach();
                return;
            }
            // _picking stays up through encoding, so sending stays locked until the picture is
            // held or refused.
            await AttachAsync(path);
        }
        finally
        {
            // Cleared in finally so a throw from AttachAsync cannot leave sending locked; Refresh
            // is skipped once the window is closed.
            _picking = false;
            if (!_closed)
            {
                Refresh();
            }
        }
    }

    /// <summary>
    /// Encodes the file, then holds the picture, shows a thumbnail built from its bytes and ticks
    /// the box.
    /// </summary>
    internal async Task AttachAsync(string path)
    {
        FeedbackPicture? picture;
        try
        {
            // Task.Run keeps reading and encoding the file off the UI thread; a null result and an
            // exception both count as unreadable.
            picture = await Task.Run(() => FeedbackPictureEncoder.EncodeFile(path));
        }
        catch (Exception ex)
        {
            CrashLog.Write("A picture for feedback could not be read", ex);
            picture = null;
        }

        if (picture is null)
        {
            // Detach unticks the box and hides the row before the status line explains why.
            Detach();
            Say("That file isn't a picture ScreenSnip can read.", _palette.Bad);
            return;
        }

        // The thumbnail is decoded from the encoded bytes, so it shows the picture that will be
        // sent rather than the file on disk.
        _picture = picture;
        using (var stream = new MemoryStream(picture.Bytes))
        {
            _thumbnail.Source = new Bitmap(stream);
        }
        _shotRow.IsVisible = true;
        // Through SetAttach rather than a plain write, so the tick does not reopen the picker.
        SetAttach(true);
        Refresh();
    }

    /// <summary>Drops the picture: the thumbnail is disposed and the shot row hides.</summary>
    private void Detach()
    {
        _picture = null;
        (_thumbnail.Source as IDisposable)?.Dispose();
        _thumbnail.Source = null;
        _shotRow.IsVisible = false;
        // Through SetAttach so this untick does not re-enter Detach through the change handler.
        SetAttach(false);
        Refresh();
    }

    /// <summary>
    /// The box mirrors what is held. A flag keeps the change handler from
    /// treating this write as a person's tick.
    /// </summary>
    private void SetAttach(bool on)
    {
        // The flag is cleared in finally so a throw from a change handler cannot leave later ticks
        // ignored.
        _settingAttach = true;
        try
        {
            _attach.IsChecked = on;
        }
        finally
        {
            _settingAttach = false;
        }
    }

    /// <summary>
    /// The system picker, starting in the captures folder when it exists and
    /// filtered to images.
    /// </summary>
    private static async Task<string?> PickWithSystemPickerAsync(Window owner, string? capturesFolder)
    {
        var storage = owner.StorageProvider;
        // A blank or missing folder leaves the start location unset, and the picker uses its own
        // default.
        IStorageFolder? start = string.IsNullOrWhiteSpace(capturesFolder) || !Directory.Exists(capturesFolder)
            ? null
            : await storage.TryGetFolderFromPathAsync(capturesFolder);

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a screenshot to send",
            AllowMultiple = false,
            SuggestedStartLocation = start,
            FileTypeFilter = [FilePickerFileTypes.ImageAll],
        });
        // Cancelling gives an empty list and so null; a file with no local path also gives null.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closing mid-flight would orphan a send whose result nobody hears.
        if (Current == Phase.Sending)
        {
            // Cancelling the close leaves the window open; the attempt is dropped, not queued for
            // after the send.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    // ── State ────────────────────────────────────────────────────────────

    private void SetPhase(Phase phase, string? sentence = null)
    {
        Current = phase;

        switch (phase)
        {
            case Phase.Compose:
                _status.IsVisible = false;
                break;
            case Phase.Sending:
                // "Sending…" lives on the button itself; no second waiting line.
                _status.IsVisible = false;
                break;
            case Phase.Sent:
                // In each branch a sentence passed in overrides the default one.
                Say(sentence ?? "Sent. Thank you, we read every one.", _palette.Good);
                break;
            case Phase.Failed:
                Say(sentence ?? "It didn't send. Your message is still here.", _palette.Bad);
                break;
            case Phase.EmailOnly:
                Say(sentence ?? "This copy of ScreenSnip can't send feedback directly, so it goes by email instead.",
                    _palette.Faint);
                break;
        }

        // Every phase change ends in Refresh so buttons and boxes follow the new phase.
        Refresh();
    }

    /// <summary>
    /// The status line holds one sentence at a time; each call replaces the text and colour.
    /// </summary>
    private void Say(string sentence, IBrush tone)
    {
        _status.Text = sentence;
        _status.Foreground = tone;
        _status.IsVisible = true;
    }

    private void Refresh()
    {
        // At 7,600 characters the counter shows "7,600 / 8,000" in the current culture's grouping;
        // below 7500 it hides.
        var length = _message.Text?.Length ?? 0;
        _counter.IsVisible = length >= 7500;
        _counter.Text = $"{length:N0} / {8000:N0}";

        var hasWords = !string.IsNullOrWhiteSpace(_message.Text);
        var coolingDown = CoolingDown;
        // Stops the timer once the cooldown has ended, so Tick stops calling Refresh.
        if (!coolingDown)
        {
            _cooldownTimer.Stop();
        }

        // Cancel hides in Failed, where Email instead and Try again take its place, and is
        // disabled while Sending or Sent.
        _cancel.IsVisible = Current != Phase.Failed;
        _cancel.IsEnabled = Current is not (Phase.Sending or Phase.Sent);
        _sendButton.IsVisible = Current is Phase.Compose or Phase.Sending or Phase.Sent;
        // Send enables only in Compose with non-blank text, no cooldown and no open picker; in
        // Sending and Sent it stays visible but disabled, reading "Sending…" while in flight.
        _sendButton.IsEnabled = Current == Phase.Compose && hasWords && !coolingDown && !_picking;
        _sendButton.Content = Current == Phase.Sending ? "Sending…" : "Send";
        _emailInstead.IsVisible = Current is Phase.Failed or Phase.EmailOnly;
        // Email instead needs only words; it ignores the cooldown and the picker.
        _emailInstead.IsEnabled = hasWords;
        _tryAgain.IsVisible = Current == Phase.Failed;
        _tryAgain.IsEnabled = hasWords && !coolingDown && !_picking;

        ToolTip.SetTip(_sendButton, coolingDown ? "Just sent one. You can send another in a few seconds." : null);

        // With a 30 s cooldown and 12.4 s elapsed, 17.6 s remain, the ceiling gives 18 and the
        // line reads "18 s"; Math.Max keeps it from showing 0.
        if (Current == Phase.Compose && coolingDown && hasWords)
        {
            var remaining = Cooldown - (Clock() - LastSentAt!.Value);
            Say($"Thanks, we got your last message. You can send another in {Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds))} s.",
                _palette.Faint);
        }
        else if (Current == Phase.Compose)
        {
            _status.IsVisible = false;
        }

        foreach (var pill in _pills)
        {
            // Categories can change in every phase except Sending and Sent.
            pill.IsEnabled = Current is Phase.Compose or Phase.Failed or Phase.EmailOnly;
        }
        _message.IsReadOnly = Current is Phase.Sending or Phase.Sent;
        _includeVersion.IsEnabled = Current is Phase.Compose or Phase.Failed or Phase.EmailOnly;
        // The is pattern is tested first and && !_picking applies to the whole, so the box also
        // locks while the picker is up.
        _attach.IsEnabled = Current is Phase.Compose or Phase.Failed or Phase.EmailOnly && !_picking;
    }

    private ToggleButton Pill(string label, FeedbackCategory category)
    {
        var pill = new ToggleButton
        {
            Content = label,
            IsChecked = category == _category,
            FontSize = 12,
            Padding = new Thickness(12, 4),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            Foreground = _palette.Body,
        };
        AutomationProperties.SetName(pill, label);
        Paint(pill);

        // Ticking a pill unticks the others through their own handlers; unticking the held
        // category is reversed at once.
        pill.IsCheckedChanged += (_, _) =>
        {
            if (pill.IsChecked == true)
            {
                _category = category;
                // Each untick here fires that pill's handler, but _category has already moved, so
                // its else branch does not tick it again.
                foreach (var other in _pills.Where(p => p != pill))
                {
                    other.IsChecked = false;
                }
            }
            else if (_category == category)
            {
                // This pill cannot switch itself off: one category is always held.
                pill.IsChecked = true;
            }
            // Runs for every pill whose tick changes, so each border follows its own state.
            Paint(pill);
        };
        return pill;
    }

    /// <summary>
    /// Accent border for the held category, the plain border for the rest.
    /// </summary>
    private static void Paint(ToggleButton pill)
        => pill.BorderBrush = pill.IsChecked == true ? Tokens.AccentBrush : Tokens.BorderBrush;

    /// <summary>
    /// Instance method because it reads _palette, so it can only be used after the palette is
    /// resolved in the constructor.
    /// </summary>
    private Button Secondary(string label)
    {
        var button = new Button
        {
            Content = label,
            FontSize = 12,
            Padding = new Thickness(16, 8),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = Tokens.BorderBrush,
            Background = Tokens.SurfaceRaisedBrush,
            Foreground = _palette.Body,
        };
        return button;
    }

    /// <summary>
    /// Static: its colours come from Tokens alone, not from the resolved palette.
    /// </summary>
    private static Button Primary(string label)
    {
        return new Button
        {
            Content = label,
            FontSize = 12,
            Padding = new Thickness(16, 8),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            Background = Tokens.AccentBrush,
            Foreground = Tokens.TextOnAccentBrush,
        };
    }

    /// <summary>
    /// Cmd-Return on a Mac, Ctrl-Return everywhere else. On a multi-line box
    /// plain Return belongs to the cursor.
    /// </summary>
    private static KeyModifiers SendModifier()
        => OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
}
