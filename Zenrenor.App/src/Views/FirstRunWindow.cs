/*
 * Builds a fixed-size setup window that walks a new user through a sequence of pages shown one at
 * a time in a Carousel, with Back, Next and Skip buttons in a footer. The constructor decides
 * which pages apply from the shell's platform, policy, permission and settings state, and it
 * builds each page's controls in that order. The page names and page contents come from the same
 * list, so an index means the same page in both. Choices made on the pages are written through the
 * shell's settings or platform calls as soon as they are made. Closing the window by any route
 * marks first run as completed.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zenrenor.App.Design;
using Zenrenor.App.Services;
using Zenrenor.Capture;
using Zenrenor.Core.Input;
using Zenrenor.Core.Presets;

namespace Zenrenor.App.Views;

/// <summary>
/// Shown once, the first time ScreenSnip runs.
/// </summary>
public sealed class FirstRunWindow : Window
{
    /// <summary>
    /// Public so callers can find a page in StepNames by name; each of these is also the label
    /// given to its page when the constructor adds it.
    /// </summary>
    public const string RecordingNoticeStepName = "What a recording contains";
    public const string TranscriptionStepName = "Speech to text";
    public const string UpdatesStepName = "Staying up to date";
    public const string CrashReportsStepName = "If it ever crashes";
    public const string ScreenRecordingStepName = "Permission to see your screen";

    /// <summary>
    /// Source of every service the pages use: platform calls, policy, settings, presets, shortcut
    /// checks and the screen-recording permission.
    /// </summary>
    private readonly SnapShell _shell;
    /// <summary>
    /// Holds one control per included page; its SelectedIndex is the current page, and it indexes
    /// _stepNames in step with it.
    /// </summary>
    private readonly Carousel _steps;
    /// <summary>
    /// Footer text of the form "Step n of m — name", rewritten by UpdateStepLabel after each move.
    /// </summary>
    private readonly TextBlock _stepLabel;
    private readonly Button _back;
    private readonly Button _next;
    /// <summary>
    /// Shows the storage folder in use; ChooseFolderAsync replaces its text after a successful
    /// pick.
    /// </summary>
    private readonly TextBlock _storagePath;
    /// <summary>
    /// Status line for the Print Screen page, written by RefreshPrintScreen and by
    /// ReleasePrintScreen.
    /// </summary>
    private readonly TextBlock _printScreenState;
    /// <summary>
    /// Made visible only while the key is held by the system tool; it is hidden again after any
    /// release attempt.
    /// </summary>
    private readonly Button _printScreenAction;
    /// <summary>
    /// Status line for the screen-recording page, written by RefreshScreenRecording and after a
    /// request or a Settings attempt.
    /// </summary>
    private readonly TextBlock _screenRecordingState;
    private readonly Button _screenRecordingAsk;
    private readonly Button _screenRecordingSettings;
    /// <summary>
    /// Resolved once in the constructor, so these colours stay as they were when the window opened;
    /// the Tokens brushes used on some buttons are what follow later appearance changes.
    /// </summary>
    private readonly DualPalette _palette;
    /// <summary>
    /// Created with the window so UpdatesStep only configures it; it stays off until the user turns
    /// it on.
    /// </summary>
    private readonly ToggleSwitch _updatesSwitch = new ToggleSwitch
    {
        [Avalonia.Automation.AutomationProperties.NameProperty] = "Keep MITERIO Snap up to date automatically",
    };
    /// <summary>
    /// Shows the outcome of the last updates choice, taken from the platform call's message.
    /// </summary>
    private readonly TextBlock _updatesState = new TextBlock();
    /// <summary>
    /// Created with the window so CrashReportsStep only configures it; it starts off.
    /// </summary>
    private readonly ToggleSwitch _crashSwitch = new ToggleSwitch
    {
        [Avalonia.Automation.AutomationProperties.NameProperty] = "Tell us when MITERIO Snap crashes",
    };
    private readonly TextBlock _crashState = new TextBlock();
    /// <summary>
    /// Starts hidden; RefreshStorageWarning shows it only when the current folder produces a
    /// finding.
    /// </summary>
    private readonly TextBlock _storageWarning = new TextBlock
    {
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false,
    };
    /// <summary>
    /// Page names in display order, matching the Carousel's items index for index; it is fixed once
    /// the constructor finishes.
    /// </summary>
    private readonly string[] _stepNames;

    public FirstRunWindow(SnapShell shell)
    {
        _shell = shell;
        Title = "Welcome to ScreenSnip";
        Width = 620;
        Height = 480;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Resolving the palette first matters, because every control below takes its colours from
        // it.
        _palette = DualPalette.Resolve();
        RequestedThemeVariant = _palette.Variant;
        Background = _palette.Page;

        // Starts with the folder the shell already uses, which may come from policy or settings.
        _storagePath = new TextBlock
        {
            Text = _shell.EffectiveStorageFolder,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Body,
        };

        _printScreenState = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Body,
        };
        _printScreenAction = new Button { Padding = new Avalonia.Thickness(12, 8) };
        _printScreenAction.Classes.Add("primary");
        // A click never re-reads the state first; it tries the release and reports whatever the
        // platform returns.
        _printScreenAction.Click += (_, _) => ReleasePrintScreen();

        _screenRecordingState = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Body,
        };
        // AccentBrush is a DynamicResource, which is what makes this follow
        // the operating system's appearance instead of staying the way the
        // window opened.
        _screenRecordingAsk = new Button
        {
            Content = "Ask macOS for permission", // what the system's dialog calls granting
            Padding = new Avalonia.Thickness(18, 8),
            CornerRadius = new Avalonia.CornerRadius(8),
            Background = Design.Tokens.AccentBrush,
            Foreground = Design.Tokens.TextOnAccentBrush,
            BorderThickness = new Avalonia.Thickness(0),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
        };
        // Handled asynchronously so the window keeps responding while the system prompt is open.
        _screenRecordingAsk.Click += async (_, _) => await AskForScreenRecordingAsync();
        _screenRecordingSettings = new Button
        {
            Content = "Open System Settings",
            Padding = new Avalonia.Thickness(14, 8),
        };
        // Names are set for assistive technology so each button is announced by the same text it
        // shows.
        Avalonia.Automation.AutomationProperties.SetName(_screenRecordingSettings, "Open System Settings");
        Avalonia.Automation.AutomationProperties.SetName(_screenRecordingAsk, "Ask macOS for permission");
        // Opening Settings does not change the permission, so on success the text only tells the
        // user what to do next, and on failure it shows the platform's own message.
        _screenRecordingSettings.Click += (_, _) =>
        {
            PlatformActionResult result = _shell.Platform.OpenScreenRecordingSettings();
            _screenRecordingState.Text = result.Success
                ? "System Settings is open. Turn ScreenSnip on under Screen Recording, then quit and reopen ScreenSnip — macOS only applies the change to an application that restarts."
                : result.Message;
        };

        // Trimming is set because the label shares the footer row with three buttons and long page
        // names must not push them off.
        _stepLabel = new TextBlock
        {
            FontSize = 12,
            Foreground = _palette.Faint,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };

        // Order of addition is the order of the pages; anything added here must be added together
        // with its name.
        var steps = new List<(string Name, Control Content)>();
        // Before anything that needs the screen, so the person is asked while
        // there is somewhere sensible to point it.
        if (ScreenRecordingStepApplies(_shell.ScreenRecording.Status))
        {
            steps.Add((ScreenRecordingStepName, ScreenRecordingStep()));
        }
        // When policy manages the Print Screen key, the page is left out because the user has
        // nothing to change.
        if (!_shell.Policy.PrintScreenIsManaged)
        {
            steps.Add(("The Print Screen key", PrintScreenStep()));
        }
        // These four pages are added on every run, so the list never has fewer than four entries
        // and the clamps in GoToStep and Move always have a valid range.
        steps.Add(("Where captures go", StorageStep()));
        steps.Add(("Your main shortcut", ShortcutStep()));
        steps.Add((RecordingNoticeStepName, RecordingNoticeStep()));
        // The transcription page appears only when the shell has a transcriber available.
        if (_shell.RecordingEditing?.Transcribe is not null)
        {
            steps.Add((TranscriptionStepName, TranscriptionStep()));
        }

        // Opt-in and off by default, so nobody has to ask for them here.
        if (_shell.Platform.CanUpdateItself
            && !_shell.Policy.UpdatesLockedByPolicy
            && !_shell.Platform.AutomaticUpdatesAnswered())
        {
            steps.Add((UpdatesStepName, UpdatesStep()));
        }

        // Off by default too, and said so explicitly rather than left to be
        // assumed: this is permission to send something somewhere.
        if (!_shell.Settings.Current.CrashReportsAnswered)
        {
            steps.Add((CrashReportsStepName, CrashReportsStep()));
        }

        // Always last, so Next on this page reads "Finish" and closes the window.
        steps.Add(("Taking your first capture", FirstCaptureStep()));

        // Names and contents are projected from the same list, which keeps _stepNames[i]
        // describing the Carousel's item i.
        _stepNames = steps.Select(s => s.Name).ToArray();
        _steps = new Carousel { ItemsSource = steps.Select(s => s.Content).ToArray(), SelectedIndex = 0 };

        // Disabled at start because the first page has nothing before it; UpdateStepLabel
        // re-enables it afterwards.
        _back = new Button { Content = "Back", IsEnabled = false, Padding = new Avalonia.Thickness(16, 8) };
        // Move(-1) on the first page stays at index 0 because of the Math.Max clamp.
        _back.Click += (_, _) => Move(-1);

        // AccentBrush, not one fixed blue: this button has to follow the theme
        // like every other primary control.
        _next = new Button
        {
            Content = "Next",
            Padding = new Avalonia.Thickness(18, 8),
            CornerRadius = new Avalonia.CornerRadius(8),
            Background = Design.Tokens.AccentBrush,
            Foreground = Design.Tokens.TextOnAccentBrush,
            BorderThickness = new Avalonia.Thickness(0),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
        };
        // On the last page Move(1) reaches an index past the end and closes the window instead.
        _next.Click += (_, _) => Move(1);

        var skip = new Button
        {
            Content = "Skip — the defaults are fine",
            Padding = new Avalonia.Thickness(12, 8),
            Background = Avalonia.Media.Brushes.Transparent,
            Foreground = _palette.Faint,
        };
        // Skip closes at once; OnClosed still records first run as completed, and any choices
        // already made stay saved.
        skip.Click += (_, _) => Finish();

        // Column 0 is star-sized, so it takes the width left after the three Auto columns and the
        // label trims there instead of squeezing the buttons.
        var footer = new Grid
        {
            Margin = new Avalonia.Thickness(24, 12),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
        };
        _stepLabel.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        footer.Children.Add(_stepLabel);
        Grid.SetColumn(_stepLabel, 0);
        footer.Children.Add(skip);
        Grid.SetColumn(skip, 1);
        skip.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        skip.Margin = new Avalonia.Thickness(12, 0, 12, 0);
        footer.Children.Add(_back);
        Grid.SetColumn(_back, 2);
        _back.Margin = new Avalonia.Thickness(0, 0, 8, 0);
        footer.Children.Add(_next);
        Grid.SetColumn(_next, 3);

        // The header and footer are docked first; the last child added, the bordered Carousel,
        // fills the space left between them.
        var root = new DockPanel();
        var header = Header();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // Added last on purpose, because a DockPanel stretches its last child over the remaining
        // area.
        root.Children.Add(new Avalonia.Controls.Border { Padding = new Avalonia.Thickness(24, 16), Child = _steps });
        Content = root;

        // Runs after every control exists so the status texts and button visibility match the
        // current system state before the window is shown.
        RefreshPrintScreen();
        RefreshScreenRecording();
        // Needs _steps and _stepNames in place, so it comes after both are built.
        UpdateStepLabel();
    }

    /// <summary>
    /// Title band above the pages; it does not change as the user moves between them.
    /// </summary>
    private Control Header()
    {
        return new Avalonia.Controls.Border
        {
            Background = _palette.Panel,
            Padding = new Avalonia.Thickness(24, 18),
            Child = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new TextBlock
                    {
                        Text = "ScreenSnip is ready to use",
                        FontSize = 20,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = _palette.Heading,
                    },
                    new TextBlock
                    {
                        Text = "The Print Screen key first, then a few things you can change later in Settings.",
                        FontSize = 12,
                        Foreground = _palette.Muted,
                    },
                },
            },
        };
    }

    /// <summary>
    /// True only for NotDetermined and Denied; Granted and any other status leave the page out,
    /// since there is nothing to ask for or restore. Being static, it can be checked without
    /// building a window.
    /// </summary>
    public static bool ScreenRecordingStepApplies(ScreenRecordingPermissionStatus status) =>
        status is ScreenRecordingPermissionStatus.NotDetermined or ScreenRecordingPermissionStatus.Denied;

    /// <summary>
    /// A step of its own, for the same reason PrintScreenStep is one:
    /// a refused permission does not look like an error, so it has to be
    /// explained before the first capture rather than after it.
    /// </summary>
    private Control ScreenRecordingStep()
    {
        const string explanation = "macOS will not let any application see the screen until you allow it, and it asks only once — " +
            "so if that prompt is dismissed, there is no second one. Worse, a refusal does not look like an error here: every capture " +
            "would quietly come out as your wallpaper with all your windows missing.";

        var content = new StackPanel { Spacing = 12 };
        // The status line comes first, so the user reads the current state before the buttons that
        // change it.
        content.Children.Add(_screenRecordingState);

        // The prompt comes FIRST and is the obvious button, because the system's
        // dialog is the normal path; the Settings button is the path for someone
        // who already refused it, and has to read as what it is.
        content.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Children = { _screenRecordingAsk, _screenRecordingSettings },
        });

        content.Children.Add(new Avalonia.Controls.Border
        {
            Background = _palette.Panel,
            BorderBrush = Tokens.BorderBrush,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(12),
            Padding = new Avalonia.Thickness(16, 12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Exactly what this allows",
                        FontSize = 12,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = _palette.Heading,
                    },
                    new TextBlock
                    {
                        Text =
                            "ScreenSnip can read what is on your displays when you ask it to take a capture. " +
                            "Nothing is captured on its own, nothing is sent anywhere, and the permission is listed under " +
                            "Privacy & Security, then Screen Recording, in System Settings — where you can withdraw it at any time.",
                        FontSize = 12,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground = _palette.Muted,
                    },
                },
            },
        });

        // The heading is the same text as ScreenRecordingStepName, written out here.
        return Step("Permission to see your screen", explanation, content);
    }

    /// <summary>
    /// Maps the current status onto the page: the Ask button shows only for NotDetermined, the
    /// Settings button only for Denied, and both are hidden for Granted and for any other status.
    /// </summary>
    private void RefreshScreenRecording()
    {
        switch (_shell.ScreenRecording.Status)
        {
            case ScreenRecordingPermissionStatus.NotDetermined:
                _screenRecordingState.Text =
                    "macOS has not asked yet. Pressing the button below brings up its prompt.";
                _screenRecordingAsk.IsVisible = true;
                _screenRecordingSettings.IsVisible = false;
                break;
            case ScreenRecordingPermissionStatus.Denied:
                _screenRecordingState.Text =
                    "Screen recording is currently turned off for ScreenSnip, so captures cannot work. " +
                    "macOS will not ask again — turn it on in System Settings, then quit and reopen ScreenSnip.";
                _screenRecordingAsk.IsVisible = false;
                _screenRecordingSettings.IsVisible = true;
                break;
            case ScreenRecordingPermissionStatus.Granted:
                _screenRecordingState.Text = "ScreenSnip is allowed to see the screen. Nothing to do here.";
                _screenRecordingAsk.IsVisible = false;
                _screenRecordingSettings.IsVisible = false;
                break;
            // Any status not named above falls here, and neither button is offered.
            default:
                _screenRecordingState.Text = "This system does not ask for permission to capture the screen.";
                _screenRecordingAsk.IsVisible = false;
                _screenRecordingSettings.IsVisible = false;
                break;
        }
    }

    /// <summary>
    /// Requests the permission through the shell, then redraws the page from the status it now
    /// reports.
    /// </summary>
    private async Task AskForScreenRecordingAsync()
    {
        // Disabled during the await so a second click cannot start a second request while the
        // system prompt is open.
        _screenRecordingAsk.IsEnabled = false;
        try
        {
            ScreenRecordingPermissionStatus result = await _shell.ScreenRecording.RequestAsync();
            // Refreshing first sets the buttons for the new status; the Granted branch below then
            // replaces only the text.
            RefreshScreenRecording();
            if (result == ScreenRecordingPermissionStatus.Granted)
            {
                // Said here too, not only in Settings: macOS reads this
                // permission when a process STARTS, so the copy that asked for
                // it cannot use it.
                _screenRecordingState.Text =
                    "Allowed. Quit and reopen ScreenSnip once — macOS only applies a new screen recording permission to an application that restarts.";
            }
        }
        finally
        {
            // Re-enabled in finally, so the button works again even if the request throws; after a
            // grant it is hidden anyway.
            _screenRecordingAsk.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the Windows Print Screen setting and shows the action only when the system tool holds
    /// the key. An unreadable setting falls to the default case, which offers no action.
    /// </summary>
    private void RefreshPrintScreen()
    {
        PrintScreenState state = _shell.Platform.ReadPrintScreenState();
        switch (state)
        {
            case PrintScreenState.AlreadyAvailable:
                _printScreenState.Text = "Print Screen is already free for ScreenSnip to use. Nothing to do here.";
                _printScreenAction.IsVisible = false;
                break;
            case PrintScreenState.HeldBySystemTool:
                _printScreenState.Text = "Print Screen currently opens the Snipping Tool.";
                _printScreenAction.Content = "Let ScreenSnip use Print Screen";
                _printScreenAction.IsEnabled = true;
                _printScreenAction.IsVisible = true;
                break;
            default:
                _printScreenState.Text =
                    "That Windows setting could not be read, so nothing has been changed. " +
                    "You can check it yourself under Accessibility, then Keyboard, in Windows Settings.";
                _printScreenAction.IsVisible = false;
                break;
        }
    }

    /// <summary>
    /// Asks the platform to free the key. Only a successful change is recorded in settings as
    /// PrintScreenReleasedByUs, so that flag stays false when nothing was changed.
    /// </summary>
    private void ReleasePrintScreen()
    {
        PlatformActionResult result = _shell.Platform.SetPrintScreenReleased(true);
        if (result.Success)
        {
            _shell.Settings.Update(current => current with { PrintScreenReleasedByUs = true });
        }
        // The platform's message is shown in both outcomes, and the button is hidden so the same
        // attempt is not repeated from here.
        _printScreenState.Text = result.Message;
        _printScreenAction.IsVisible = false;
    }

    /// <summary>
    /// Lets the user pick a capture folder and saves it. Every early return leaves settings and the
    /// shown path untouched.
    /// </summary>
    private async Task ChooseFolderAsync()
    {
        // A folder fixed and locked by policy wins even if this method is reached; the page also
        // disables its button in that case.
        if (_shell.Policy is { StorageFolder: not null, StorageFolderLocked: true })
        {
            return;
        }

        IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Where should captures be saved?", AllowMultiple = false });
        // A cancelled picker returns an empty list.
        if (folders.Count == 0)
        {
            return;
        }

        // Only the first folder is used, which is also the only one possible with AllowMultiple
        // off. Folders without a local file-system path yield null and are ignored.
        string? path = folders[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The settings write comes before the refresh so the warning below is worked out for the
        // folder now in use.
        _shell.Settings.Update(current => current with { StorageFolder = path });
        _storagePath.Text = path;
        RefreshStorageWarning();
    }

    /// <summary>
    /// A storage folder inside something that is already synchronised.
    /// Warned here rather than silently accepted.
    /// </summary>
    private void RefreshStorageWarning()
    {
        // The colour is reset on every refresh, so it does not depend on how the control was set
        // up.
        _storageWarning.Foreground = _palette.Muted;
        Core.Captures.SharedFolderWarning.Finding? found =
            Core.Captures.SharedFolderWarning.For(_shell.EffectiveStorageFolder);
        // A null finding hides the warning and empties its text; a finding shows its sentence.
        _storageWarning.IsVisible = found is not null;
        _storageWarning.Text = found?.Sentence ?? string.Empty;
    }

    /// <summary>
    /// Read-only view of the page names in display order, matching the indexes GoToStep takes.
    /// </summary>
    public IReadOnlyList<string> StepNames => _stepNames;

    /// <summary>
    /// Jumps straight to a page. The index is clamped into range, so with 6 pages, GoToStep(9)
    /// lands on index 5 and GoToStep(-2) on index 0.
    /// </summary>
    public void GoToStep(int index)
    {
        _steps.SelectedIndex = Math.Clamp(index, 0, _stepNames.Length - 1);
        UpdateStepLabel();
    }

    /// <summary>
    /// Steps forward or back by the given amount. A target at or past the end closes the window:
    /// with 5 pages, Next on index 4 gives 5, which is not below 5, so Finish runs. A negative
    /// target clamps to 0.
    /// </summary>
    private void Move(int by)
    {
        int next = _steps.SelectedIndex + by;
        if (next >= _stepNames.Length)
        {
            Finish();
            return;
        }
        _steps.SelectedIndex = Math.Max(0, next);
        UpdateStepLabel();
    }

    /// <summary>
    /// Keeps the footer in line with the current page; call it after every change to SelectedIndex.
    /// </summary>
    private void UpdateStepLabel()
    {
        int index = _steps.SelectedIndex;
        // Shows a 1-based position: index 2 of 6 pages reads "Step 3 of 6 — " followed by that
        // page's name.
        _stepLabel.Text = $"Step {index + 1} of {_stepNames.Length} — {_stepNames[index]}";
        _back.IsEnabled = index > 0;
        // The Next button reads "Finish" only on the last page, which is where Move closes the
        // window.
        _next.Content = index == _stepNames.Length - 1 ? "Finish" : "Next";
    }

    /// <summary>
    /// Text-only page; the constructor includes it only when a transcriber exists.
    /// </summary>
    private Control TranscriptionStep()
    {
        const string explanation = "Record something with sound, and ScreenSnip can turn what was said into text you can read, " +
                                   "search and copy.";

        var content = new StackPanel { Spacing = 12 };
        foreach (string line in new[]
                 {
                     explanation,
                     "It happens on this computer. The audio is not uploaded and no account is needed. Everything it needs was installed with the product.",
                     "You will find it when you stop a recording: press \"Transcribe this recording\" in the window that opens.",
                     "Any single recording can be marked \"Never transcribe this recording\", which also deletes a transcript it already has.",
                 })
        {
            content.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 13,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = _palette.Body,
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = "Nothing you record or say leaves this computer.",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = _palette.Muted,
        });
        return Step("Recordings can write themselves down", "You do not have to type up a call to be able to search it later.", content);
    }

    /// <summary>
    /// Sets up the shared updates switch and its status text, then wraps them with an explanation
    /// panel.
    /// </summary>
    private Control UpdatesStep()
    {
        _updatesSwitch.OffContent = "Do not check for updates";
        _updatesSwitch.OnContent = "Check for updates";
        // The initial off state is set before the handler is attached, so setting this default
        // does not call the platform.
        _updatesSwitch.IsChecked = false;
        _updatesState.FontSize = 12;
        _updatesState.TextWrapping = TextWrapping.Wrap;
        _updatesState.Foreground = _palette.Muted;
        _updatesState.Text = "Off. This copy will not contact anything.";
        // Each later toggle writes the choice through the platform at once; nothing waits for the
        // window to close.
        _updatesSwitch.IsCheckedChanged += (_, _) => ApplyUpdatesChoice();

        var explanation = new StackPanel { Spacing = 8 };
        foreach (string line in new[]
                 {
                     "It asks the MITERIO download server whether there is a newer version. The only thing it sends is which version you already have.",
                     "An update is installed only if it is signed by a key built into this program, so nothing else can put code on your computer this way.",
                     "It never interrupts you. When a new version is ready you are told, and it installs when you close ScreenSnip or when you press Update now.",
                 })
        {
            explanation.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 12,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = _palette.Body,
            });
        }

        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                _updatesSwitch,
                _updatesState,
                new Avalonia.Controls.Border
                {
                    Background = _palette.Panel,
                    BorderBrush = Design.Tokens.BorderBrush,
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(12),
                    Padding = new Avalonia.Thickness(12),
                    Child = explanation,
                },
            },
        };

        return Step(
            UpdatesStepName,
            "Nothing is checked, downloaded or sent anywhere unless you switch this on. You can change it later in Settings.",
            content);
    }

    /// <summary>
    /// Applies the switch's value using the update channel from policy. An unset switch counts as
    /// off.
    /// </summary>
    private void ApplyUpdatesChoice()
    {
        bool wanted = _updatesSwitch.IsChecked ?? false;
        PlatformActionResult result = _shell.Platform.SetAutomaticUpdates(wanted, _shell.Policy.UpdateChannel);
        _updatesState.Text = result.Message;

        // If the setting could not be written, the switch shows what is
        // actually true rather than what was pressed.
        if (!result.Success)
        {
            _updatesSwitch.IsChecked = false;
        }
    }

    /// <summary>
    /// Same layout and order as UpdatesStep, but the choice is saved in the app's own settings
    /// instead of through the platform.
    /// </summary>
    private Control CrashReportsStep()
    {
        _crashSwitch.OffContent = "Do not send crash reports";
        _crashSwitch.OnContent = "Send crash reports";
        // Set before the handler is attached, so this default records no answer; only a real
        // toggle marks the question as answered.
        _crashSwitch.IsChecked = false;
        _crashState.FontSize = 12;
        _crashState.TextWrapping = TextWrapping.Wrap;
        _crashState.Foreground = _palette.Muted;
        _crashState.Text = "Off. Crash reports stay on this computer.";
        _crashSwitch.IsCheckedChanged += (_, _) => ApplyCrashReportsChoice();

        var explanation = new StackPanel { Spacing = 8 };
        foreach (string line in new[]
                 {
                     "A report is the name of the error and the list of our own function names it came from - for example \"NullReferenceException\" and the twenty steps inside ScreenSnip that led to it.",
                     "Never a picture, never a file or folder name, never a window title, never anything read off your screen. The report is built from those two things and cannot hold anything else.",
                     "It is sent the next time you open ScreenSnip, not while it is failing - so the crashes that take the whole program down are the ones we finally hear about.",
                 })
        {
            explanation.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 12,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = _palette.Body,
            });
        }

        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                _crashSwitch,
                _crashState,
                new Avalonia.Controls.Border
                {
                    Background = _palette.Panel,
                    BorderBrush = Design.Tokens.BorderBrush,
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(12),
                    Padding = new Avalonia.Thickness(12),
                    Child = explanation,
                },
            },
        };

        return Step(
            CrashReportsStepName,
            "Nothing is sent unless you switch this on. You can change it later in Settings.",
            content);
    }

    /// <summary>
    /// Saves the choice and the fact that it was answered in one settings update, then updates the
    /// status text to match.
    /// </summary>
    private void ApplyCrashReportsChoice()
    {
        // An unset switch is taken as off.
        bool wanted = _crashSwitch.IsChecked ?? false;
        _shell.Settings.Update(current => current with
        {
            SendCrashReports = wanted,

            // Said out loud, so a choice to leave it off is recorded as a
            // choice rather than being indistinguishable from not having
            // reached this step.
            CrashReportsAnswered = true,
        });
        _crashState.Text = wanted
            ? "On. If ScreenSnip crashes, the name of the error and where it happened are sent the next time you open it."
            : "Off. Crash reports stay on this computer.";
    }

    // Said before anything is recorded, because the people on a call with
    // you cannot see this window.
    private Control RecordingNoticeStep()
    {
        const string explanation =
            "The people on a call with you cannot see this window, so it is worth knowing exactly what a recording can contain.";
        string[] contents =
        {
            "Your screen, or just the region you choose.",
            "System sound, if you switch it on.",
            "Your microphone, if you switch it on.",
            "Your webcam, if you switch the bubble on.",
            "A written transcript of everything spoken in the recording, if you switch transcription on.",
        };
        // Each entry gets a bullet and a space in front and wraps inside the panel.
        var list = new StackPanel { Spacing = 5 };
        foreach (string line in contents)
        {
            list.Children.Add(new TextBlock
            {
                Text = "•  " + line,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = _palette.Body,
            });
        }
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new Avalonia.Controls.Border
        {
            Background = _palette.Panel,
            BorderBrush = Design.Tokens.BorderBrush,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(12),
            Padding = new Avalonia.Thickness(12),
            Child = list,
        });
        content.Children.Add(new TextBlock
        {
            Text =
                "The recording and the transcript are both produced on this computer and stay on it. Nothing is uploaded. " +
                "Recording other people can require their consent, and in some Australian states that is the law rather than a courtesy.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Muted,
        });
        return Step(RecordingNoticeStepName, explanation, content);
    }

    /// <summary>
    /// Shows the folder in use, any warning for it, and a button to change it. A folder locked by
    /// policy disables the button and adds a note.
    /// </summary>
    private Control StorageStep()
    {
        var chooseFolder = new Button
        {
            Content = "Choose a different folder…",
            Padding = new Avalonia.Thickness(14, 8),
        };
        // The handler awaits the picker, so the window stays responsive while it is open.
        chooseFolder.Click += async (_, _) => await ChooseFolderAsync();

        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new Avalonia.Controls.Border
                {
                    Background = _palette.Panel,
                    BorderBrush = Design.Tokens.BorderBrush,
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(12),
                    Padding = new Avalonia.Thickness(12),
                    Child = _storagePath,
                },
                _storageWarning,
                chooseFolder,
            },
        };
        // Worked out once as the page is built, so a warning for the starting folder shows without
        // the user having to pick anything.
        RefreshStorageWarning();
        // Same test as in ChooseFolderAsync: the folder must be set and locked by policy for the
        // button to be disabled.
        if (_shell.Policy is { StorageFolder: not null, StorageFolderLocked: true })
        {
            chooseFolder.IsEnabled = false;
            content.Children.Add(new TextBlock
            {
                Text = "Managed by your organisation.",
                FontSize = 12,
                Foreground = _palette.Muted,
            });
        }

        return Step(
            "Where should captures be saved?",
            "Captures are saved as ordinary PNG files in folders by year and month. They stay openable in any image viewer, and they stay behind if you ever remove this application.",
            content);
    }

    /// <summary>
    /// Describes how to take a capture, naming the main preset's shortcut as it stands when the
    /// window is built.
    /// </summary>
    private Control FirstCaptureStep()
    {
        // The preset with Id "all-in-one" is used when present; otherwise the first preset stands
        // in. ShortcutStep picks the same way.
        Hotkey? hotkey = (_shell.Presets.FirstOrDefault(p => p.Id == "all-in-one") ?? _shell.Presets[0]).Hotkey;
        // A null hotkey and an empty hotkey both give null here, which selects the text pointing
        // to the notification area icon.
        string? shortcut = hotkey is { IsEmpty: false } set ? set.ToString() : null;
        string first = shortcut is null
            ? "You have not set a capture shortcut, so use the ScreenSnip icon in the notification area and choose Capture now."
            : "Press " + shortcut + " anywhere in Windows, then drag a box around what you want.";

        var content = new StackPanel { Spacing = 12 };
        foreach (string line in new[]
                 {
                     first,
                     "The editor opens over your capture with the Arrow already in your hand. Point at something, or pick another tool from the row along the top.",
                     "It is already saved. You do not have to do anything to keep it.",
                     "Everything you capture is in the library, and you can search it by the words INSIDE the pictures. Open it from the notification area icon, or with Ctrl+Shift+G.",
                 })
        {
            content.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 13,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = _palette.Body,
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = "Nothing you capture leaves this computer.",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = _palette.Muted,
        });
        return Step("Taking your first capture", "Four things, and then you know how to use this.", content);
    }

    /// <summary>
    /// Lets the user change the main preset's shortcut, checks each new combination and saves the
    /// accepted ones into the presets.
    /// </summary>
    private Control ShortcutStep()
    {
        CapturePreset primary = _shell.Presets.FirstOrDefault(p => p.Id == "all-in-one") ?? _shell.Presets[0];
        // A preset with no hotkey starts the box at the default Hotkey value.
        var box = new HotkeyBox(primary.Hotkey.GetValueOrDefault());
        Avalonia.Automation.AutomationProperties.SetName(box, "Main capture shortcut");
        box.HotkeyChanged += (_, hotkey) =>
        {
            // Each combination is checked against the other shortcuts before anything is saved; a
            // refused one shows its reason and changes nothing.
            ShortcutCheck check = _shell.Shortcuts.Check(primary.Id, hotkey);
            if (!check.IsAllowed)
            {
                // A fixed message stands in when the check gives no reason.
                box.ShowProblem(check.Reason ?? "That shortcut cannot be used.");
                return;
            }

            // Rebuilds the whole preset list, replacing only the primary preset; an empty hotkey
            // is stored as null, which clears the shortcut.
            List<CapturePreset> presets = _shell.Presets
                .Select(p => p.Id == primary.Id ? p with { Hotkey = hotkey.IsEmpty ? null : hotkey } : p)
                .ToList();
            _shell.Settings.Update(current => current with { Presets = presets });

            // The first run does not hold the running program's own
            // registrations, so it asks the one that already holds them to
            // rebind rather than registering the shortcut a second time.
            RebindShortcuts?.Invoke();
        };

        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                box,
                new TextBlock
                {
                    Text = "Every action in ScreenSnip has its own shortcut, and each one can be rebound.",
                    FontSize = 12,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = _palette.Faint,
                },
            },
        };

        return Step("Your main shortcut", $"\"{primary.Name}\" is the one most people use. Press a combination to change it, or leave it as it is. Every other shortcut can be changed in Settings.", content);
    }

    /// <summary>
    /// Explains the Print Screen setting and hosts the shared status line and action button that
    /// RefreshPrintScreen and ReleasePrintScreen update.
    /// </summary>
    private Control PrintScreenStep()
    {
        const string explanation =
            "On Windows 11 the Print Screen key opens the Snipping Tool. While it does, no other application " +
            "ever sees that key — so a Print Screen shortcut here would look like it was set up and then never work.";

        var content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                _printScreenState,
                _printScreenAction,
                new Avalonia.Controls.Border
                {
                    Background = _palette.Panel,
                    BorderBrush = Design.Tokens.BorderBrush,
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(12),
                    Padding = new Avalonia.Thickness(12),
                    Child = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Exactly what this changes",
                                FontSize = 12,
                                FontWeight = FontWeight.SemiBold,
                                Foreground = _palette.Heading,
                            },
                            new TextBlock
                            {
                                Text =
                                    "It turns off the Windows setting \"Use the Print screen key to open screen capture\" — the same switch " +
                                    "found under Accessibility, then Keyboard, in Windows Settings. It applies to your account only, needs no " +
                                    "administrator rights, and takes effect straight away. Settings has a button to put it back exactly as it was.",
                                FontSize = 12,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                Foreground = _palette.Muted,
                            },
                        },
                    },
                },
            },
        };

        return Step("The Print Screen key", explanation, content);
    }

    /// <summary>
    /// Common page layout: a heading, a wrapped explanation, then the page's own content stacked
    /// below.
    /// </summary>
    private Control Step(string heading, string explanation, Control content)
    {
        return new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = heading,
                    FontSize = 17,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = _palette.Heading,
                },
                new TextBlock
                {
                    Text = explanation,
                    FontSize = 13,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = _palette.Muted,
                },
                content,
            },
        };
    }

    /// <summary>
    /// Set by the code that opens this window; when null, saved shortcut changes are not applied to
    /// the running program's registrations from here.
    /// </summary>
    public Action? RebindShortcuts { get; set; }

    /// <summary>
    /// Finish, Skip, Next on the last page and the window's own close button all end here, so the
    /// completion record is written however the window closes.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Whether the person took the tour or dismissed it, this runs once.
        _shell.Settings.Update(current => current with
        {
            FirstRunCompleted = true,

            // A brand-new install has nothing to announce - it is starting at
            // what is in the About list anyway.
            LastAcknowledgedVersion = ReleaseNotes.CurrentVersion,
        });
        // The settings are saved before the base class finishes closing.
        base.OnClosed(e);
    }

    /// <summary>
    /// Closing is the only work, so OnClosed does all the recording.
    /// </summary>
    private void Finish() => Close();
}
