/*
 * Builds a tabbed settings window whose controls start from the shell's current settings and write
 * each change straight back through Save, which passes a record-transforming function to the
 * settings store and shows any failure in the banner notice. The constructor creates every section
 * up front and stacks them as six scrollable pages in one panel. Page and sidebar button are kept
 * in parallel arrays that SelectTab walks together. Preset and shortcut edits rebuild the whole
 * preset list, then Rebind re-registers shortcuts and rebuilds the bar, so changes apply without a
 * restart. Organisation policy read from the shell disables or hides locked controls, and platform
 * calls report back through result objects whose messages go to Notify.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Zenrenor.App.Services;
using Zenrenor.App.Design;
using Zenrenor.App.Feedback;
using Zenrenor.Capture;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Input;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Storage;
using Zenrenor.Core.Recording;
using Zenrenor.App.Settings;

namespace Zenrenor.App.Views;

/// <summary>
/// Every setting the application stores.
/// <para>
/// Changes write straight through. There is no Save button because there is nothing to save.
/// </para>
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Source of the settings store, the policy, the platform services, the presets and the
    /// shortcuts. Every section reads it while being built, and every change is written back
    /// through it.
    /// </summary>
    private readonly SnapShell _shell;
    /// <summary>
    /// Container for one row per preset. RefreshPresets clears and refills it after every preset
    /// change rather than patching rows.
    /// </summary>
    private readonly StackPanel _presetList;
    /// <summary>
    /// Container for one row per bound shortcut. RefreshShortcuts refills it after rebinding so
    /// that warnings reflect the latest registration.
    /// </summary>
    private readonly StackPanel _shortcutList;
    /// <summary>
    /// Shows the effective storage folder. ChooseFolderAsync overwrites its text with the newly
    /// saved path.
    /// </summary>
    private readonly TextBlock _storagePath;
    /// <summary>
    /// Nullable because StorageSection creates it, not the constructor. RefreshStorageWarning
    /// returns early until that has happened.
    /// </summary>
    private SelectableTextBlock? _storageWarning;
    /// <summary>
    /// Created in the constructor so RefreshPrintScreen can rewrite this text and the action button
    /// after every toggle.
    /// </summary>
    private readonly TextBlock _printScreenState;
    /// <summary>
    /// One button whose caption and enabled state are reset by RefreshPrintScreen: it either
    /// releases the key or gives it back, depending on what the system reports.
    /// </summary>
    private readonly Button _printScreenAction;
    /// <summary>
    /// The single message line in the banner. Each Notify call replaces its text and colour, so
    /// only the latest message is shown.
    /// </summary>
    private readonly TextBlock _notice;
    /// <summary>
    /// The rolling-buffer fields live on the window because the section builder, the one-second
    /// refresh and the toggle handler all read or write them.
    /// </summary>
    private readonly TextBlock _bufferState;
    private readonly Button _bufferAction;
    /// <summary>
    /// Must be ticked before the buffer can be switched on. It is unticked again after a successful
    /// start.
    /// </summary>
    private readonly CheckBox _bufferAccept;
    /// <summary>Held in a field so the timer that keeps the readout live can be stopped when the window closes.</summary>
    private readonly DispatcherTimer? _bufferReadout;

    /// <summary>
    /// Parallel to _tabButtons: index n of each array belongs to the same tab, in the order of the
    /// tabs table built in the constructor.
    /// </summary>
    private readonly ScrollViewer[] _tabPages;
    private readonly Button[] _tabButtons;

    /// <summary>The address "Get the latest version" sends you to when this copy cannot update itself - the public download page, not the update feed.</summary>
    internal const string LatestDownloadPage = "https://www.product.example/#download";

    /// <summary>
    /// Builds the whole window at once. The palette is resolved first because the helper builders
    /// read _palette, and the shared fields are created before the sections that place them.
    /// </summary>
    public SettingsWindow(SnapShell shell)
    {
        _shell = shell;
        Title = "ScreenSnip — Settings";
        // Opening size is 1040 by 720, and it cannot be shrunk below 800 by 520.
        Width = 1040;
        MinWidth = 800;
        MinHeight = 520;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Must run before any Body, Caption or Section call, since those read _palette for their
        // brushes.
        _palette = DualPalette.Resolve();
        RequestedThemeVariant = _palette.Variant;
        Background = _palette.Page;

        _presetList = new StackPanel { Spacing = 6 };
        _shortcutList = new StackPanel { Spacing = 4 };
        // Shows the effective folder at build time, which can differ from the saved setting when a
        // chosen folder only takes effect after a restart.
        _storagePath = Body(_shell.EffectiveStorageFolder);
        _printScreenState = Body(string.Empty);
        _printScreenAction = new Button { Padding = new Thickness(12, 6) };
        // The same button either releases Print Screen or gives it back. TogglePrintScreen decides
        // which from the live system state.
        _printScreenAction.Click += (_, _) => TogglePrintScreen();

        // Hidden until the first Notify. Its colour is reset on each message, so this starting
        // brush only matters before then.
        _notice = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Good,
            IsVisible = false,
            Margin = new Thickness(0, 4, 0, 0)
        };

        _bufferState = Body(string.Empty);
        _bufferAccept = new CheckBox { Content = "I understand what this keeps." };
        _bufferAction = new Button { Padding = new Thickness(12, 6) };
        // ToggleRollingBuffer re-checks availability and policy itself, so a click that somehow
        // arrives while the feature is unavailable does nothing.
        _bufferAction.Click += (_, _) => ToggleRollingBuffer();
        AutomationProperties.SetName(_bufferAccept, "I understand what the rolling buffer keeps");
        // Re-running the refresh on tick or untick is what enables or disables the action button,
        // because its enabled state depends on this box while the buffer is off.
        _bufferAccept.IsCheckedChanged += (_, _) => RefreshRollingBuffer();

        // Grouped the way people look for settings, instead of one page running for ever.
        var captureSections = new List<Control>();
        // Null when the platform needs no screen-recording permission, in which case the section
        // is simply left out of the Capture page.
        var screenSection = ScreenRecordingSection();
        if (screenSection is not null)
        {
            captureSections.Add(screenSection);
        }
        // This order is the top-to-bottom order on the Capture page, after the permission section
        // when it exists.
        captureSections.AddRange(new Control[]
        {
            StorageSection(),
            CursorSection(),
            TimelapseSection(),
            RecordingAudioSection(),
            WebcamSection(),
            PresetSection(),
            WatermarkPresetSection(),
            PrintScreenSection()
        });

        var generalSections = new List<Control> { AppearanceSection(), BarSection() };
        // Null when the platform cannot start the app at login, so the General page then holds
        // only appearance and bar settings.
        var loginSection = OpenAtLoginSection();
        if (loginSection is not null)
        {
            generalSections.Add(loginSection);
        }

        // Each entry becomes one sidebar button and one page. The array position is the tab index
        // used by SelectTab, and entry 0 is the page shown on open.
        var tabs = new (string Label, Control[] Sections)[]
        {
            ("General", generalSections.ToArray()),
            ("Capture", captureSections.ToArray()),
            ("Shortcuts", new Control[] { ShortcutSection() }),
            ("Privacy & Data", new Control[] { PrivacySection(), RollingBufferSection() }),
            ("Advanced", new Control[] { AdvancedSection(), DiagnosticsSection() }),
            ("About", new Control[] { AboutSection() })
        };

        // Sized from the tabs table so the loop below fills every slot before SelectTab or
        // ScrollToEnd can run.
        _tabPages = new ScrollViewer[tabs.Length];
        _tabButtons = new Button[tabs.Length];

        var navigation = new StackPanel { Spacing = 4 };
        var content = new Panel();

        for (var index = 0; index < tabs.Length; index++)
        {
            // A fresh copy for each pass, because the click lambda would otherwise capture the
            // shared loop variable and see its final value, tabs.Length, for every button.
            var pageIndex = index;

            var page = new StackPanel { Margin = new Thickness(24, 16), Spacing = 16 };
            foreach (var section in tabs[index].Sections)
            {
                page.Children.Add(section);
            }

            // All pages sit in one Panel on top of each other, so visibility alone decides which
            // one shows. Only page 0 starts visible.
            var scroller = new ScrollViewer { Content = page, IsVisible = index == 0 };
            _tabPages[index] = scroller;
            content.Children.Add(scroller);

            // The starting highlight must match the styling SelectTab applies, so the first button
            // starts with the accent background, heading colour and semibold weight.
            var button = new Button
            {
                Content = tabs[index].Label,
                Padding = new Thickness(16, 8),
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                Background = index == 0 ? Tokens.AccentSoftBrush : Brushes.Transparent,
                Foreground = index == 0 ? _palette.Heading : _palette.Muted,
                FontWeight = index == 0 ? FontWeight.SemiBold : FontWeight.Normal
            };
            AutomationProperties.SetName(button, "Settings tab: " + tabs[index].Label);
            button.Click += (_, _) => SelectTab(pageIndex);
            _tabButtons[index] = button;
            navigation.Children.Add(button);
        }

        // Fixed 184-pixel navigation column with a right-hand border separating it from the pages.
        var sidebar = new Border
        {
            Width = 184,
            Padding = new Thickness(12, 16),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Background = _palette.Panel,
            BorderBrush = Tokens.BorderBrush,
            Child = navigation
        };

        var banner = Banner();

        // The DockPanel gives the last child, the page stack, whatever space the banner and the
        // sidebar leave.
        var layout = new DockPanel();
        layout.Children.Add(banner);
        layout.Children.Add(sidebar);
        layout.Children.Add(content);
        Content = layout;

        // Dock positions are attached properties, so setting them after the children were added
        // still takes effect on layout.
        DockPanel.SetDock(banner, Dock.Top);
        DockPanel.SetDock(sidebar, Dock.Left);

        // Fills the lists and status texts now that every section exists. Before this the preset
        // and shortcut containers are empty and the Print Screen text is blank.
        RefreshPresets();
        RefreshShortcuts();
        RefreshPrintScreen();
        RefreshRollingBuffer();

        // The same two conditions that RefreshRollingBuffer checks, so the timer only exists when
        // a refresh would actually update something.
        if (_shell.RollingBuffer is not null && _shell.Policy.RollingBufferAllowed)
        {
            // Once a second, so the held seconds, frame count and size stay current while the
            // window is open.
            _bufferReadout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _bufferReadout.Tick += (_, _) => RefreshRollingBuffer();
            _bufferReadout.Start();
            // Stops the timer when the window closes, so it does not keep ticking against a closed
            // window.
            Closed += (_, _) => _bufferReadout.Stop();
        }
    }

    /// <summary>
    /// Shows the page at index and hides the rest, restyling every button so exactly one carries
    /// the selected look. An index outside the array hides every page.
    /// </summary>
    private void SelectTab(int index)
    {
        for (var tab = 0; tab < _tabPages.Length; tab++)
        {
            _tabPages[tab].IsVisible = tab == index;
            _tabButtons[tab].Background = tab == index ? Tokens.AccentSoftBrush : Brushes.Transparent;
            _tabButtons[tab].Foreground = tab == index ? _palette.Heading : _palette.Muted;
            _tabButtons[tab].FontWeight = tab == index ? FontWeight.SemiBold : FontWeight.Normal;
        }
    }

    /// <summary>
    /// Scrolls every settings page to its end. Harmless when a page already fits.
    /// </summary>
    public void ScrollToEnd()
    {
        // Hidden pages are scrolled too, so whichever tab is chosen next also opens at its end.
        foreach (var scroller in _tabPages)
        {
            scroller.ScrollToEnd();
        }
    }

    // Resolved once, at construction, because this window is built fresh each time it opens.
    private readonly DualPalette _palette;

    /// <summary>
    /// Puts the shared notice under the title, outside the page stack, so a message stays visible
    /// whichever tab is showing.
    /// </summary>
    private Control Banner()
    {
        return new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = _palette.Panel,
            BorderBrush = Tokens.BorderBrush,
            Padding = new Thickness(24, 16),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = "Settings", FontSize = 22, FontWeight = FontWeight.SemiBold, Foreground = _palette.Heading },
                    new TextBlock { Text = "Changes are saved as you make them.", FontSize = 12, Foreground = _palette.Muted },
                    _notice
                }
            }
        };
    }

    // ------------------------------------------------------------------
    // Sections
    // ------------------------------------------------------------------

    private Control StorageSection()
    {
        var choose = new Button { Content = "Change folder…", Padding = new Thickness(12, 6) };
        // Async so the folder picker does not block the UI thread.
        choose.Click += async (_, _) => await ChooseFolderAsync();

        var open = new Button { Content = "Open folder", Padding = new Thickness(12, 6) };
        // Opens the effective folder, which is the one captures currently go to, not necessarily
        // the one last chosen.
        open.Click += (_, _) => _shell.Platform.OpenFolder(_shell.EffectiveStorageFolder);

        // Selectable so the warning sentence can be copied. It starts hidden and
        // RefreshStorageWarning shows it when there is a finding.
        _storageWarning = new SelectableTextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = _palette.Muted, IsVisible = false };

        var foot = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                _storagePath,
                _storageWarning,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { choose, open } }
            }
        };
        // Runs after the warning block exists; calling it earlier would hit the null check and do
        // nothing.
        RefreshStorageWarning();

        // Only a folder that policy both sets and locks disables changing it. Open folder still
        // works, and ChooseFolderAsync repeats the same check.
        if (_shell.Policy is { StorageFolder: not null, StorageFolderLocked: true })
        {
            choose.IsEnabled = false;
            foot.Children.Add(ManagedNote());
        }

        return Section(
            "Where captures are saved",
            "Captures are ordinary PNG files in dated folders, so they stay openable even if this application is removed.",
            foot);
    }

    private Control AppearanceSection()
    {
        // The item order must match the numeric values of ThemePreference, because the stored
        // value is used directly as the index and the index is cast back on change. For example,
        // Dark is item 2 and maps to value 2.
        var theme = new ComboBox
        {
            ItemsSource = new[] { "Follow Windows", "Light", "Dark" },
            SelectedIndex = (int)_shell.Settings.Current.Theme,
            MinWidth = 200
        };
        AutomationProperties.SetName(theme, "Theme");
        theme.SelectionChanged += (_, _) =>
        {
            // Index -1 means nothing is selected, so there is nothing to save.
            if (theme.SelectedIndex < 0)
            {
                return;
            }

            var chosen = (ThemePreference)theme.SelectedIndex;
            // Saved first, then applied live, so the running app switches theme without a restart.
            Save(current => current with { Theme = chosen });
            ThemeSwitch.Apply(chosen);
        };

        // Same index-to-enum contract as the theme box, here against ThemePalette.
        var palette = new ComboBox
        {
            ItemsSource = new[] { "Navy", "Botanical green", "Classic" },
            SelectedIndex = (int)_shell.Settings.Current.Palette,
            MinWidth = 200
        };
        AutomationProperties.SetName(palette, "Colour scheme");
        palette.SelectionChanged += (_, _) =>
        {
            if (palette.SelectedIndex < 0)
            {
                return;
            }

            var chosen = (ThemePalette)palette.SelectedIndex;
            Save(current => current with { Palette = chosen });
            // Applied immediately after saving, like the theme.
            PaletteSwitch.Apply(chosen);
        };

        var countdown = new CheckBox
        {
            Content = "Show a countdown on screen before a delayed capture",
            IsChecked = _shell.Settings.Current.ShowCountdown
        };
        countdown.IsCheckedChanged += (_, _) => Save(current => current with { ShowCountdown = countdown.IsChecked == true });

        return Section("Appearance", null, new StackPanel
        {
            Spacing = 10,
            Children = { Labelled("Theme", theme), Labelled("Colour scheme", palette), countdown }
        });
    }

    private Control CursorSection()
    {
        // Greyed out at build time when the pointer is not included, since a ring around a pointer
        // that is not drawn has nothing to surround.
        var highlight = new CheckBox
        {
            Content = "Draw a ring around it, so it can be found",
            IsChecked = _shell.Settings.Current.HighlightCursor,
            IsEnabled = _shell.Settings.Current.IncludeCursor
        };

        var cursor = new CheckBox
        {
            Content = "Include the mouse pointer in captures",
            IsChecked = _shell.Settings.Current.IncludeCursor
        };
        // Turning the pointer off disables the ring box but leaves its stored value alone, so the
        // ring setting survives being switched off and back on.
        cursor.IsCheckedChanged += (_, _) =>
        {
            var on = cursor.IsChecked == true;
            highlight.IsEnabled = on;
            Save(current => current with { IncludeCursor = on });
        };

        highlight.IsCheckedChanged += (_, _) => Save(current => current with { HighlightCursor = highlight.IsChecked == true });

        AutomationProperties.SetName(cursor, "Include the mouse pointer in captures");
        AutomationProperties.SetName(highlight, "Draw a ring around the pointer");

        return Section(
            "Mouse pointer",
            "A pointer composited into a large screenshot is twenty pixels of grey on a page of grey. The ring is what stops you having to draw an arrow pointing at your own cursor.",
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    cursor,
                    new StackPanel
                    {
                        Margin = new Thickness(22, 0, 0, 0),
                        Children = { highlight }
                    }
                }
            });
    }

    /// <summary>
    /// Timelapse has no on/off switch of its own — starting one is done from the capture bar, not a
    /// setting — so this section only holds the values a started timelapse is built from. They
    /// autosave as soon as anything changes.
    /// </summary>
    private Control TimelapseSection()
    {
        // Read once at build time. Later saves copy from the stored record, not from this
        // snapshot.
        var timelapse = _shell.Settings.Current.Timelapse;

        // Interval from 1 second to 3600 seconds, an hour, in steps of 1.
        var interval = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 3600,
            Increment = 1,
            Value = (decimal)timelapse.IntervalSeconds,
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // Frame limit from 1 to 20,000 shots, stepping by 25.
        var frames = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 20_000,
            Increment = 25,
            Value = timelapse.MaxFrames,
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // Duration limit from 1 minute to 720 minutes, twelve hours, stepping by 5.
        var minutes = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 720,
            Increment = 5,
            Value = timelapse.MaxMinutes,
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var immediately = new CheckBox
        {
            Content = "Take the first shot straight away",
            IsChecked = timelapse.CaptureImmediately
        };

        // Writes all four values together whenever any one changes, reading each control's current
        // value. An emptied box falls back: interval 5, frames 500, minutes 60, so clearing the
        // interval box stores 5 seconds.
        void Commit()
        {
            Save(current => current with
            {
                Timelapse = current.Timelapse with
                {
                    IntervalSeconds = (double)(interval.Value ?? 5),
                    MaxFrames = (int)(frames.Value ?? 500),
                    MaxMinutes = (int)(minutes.Value ?? 60),
                    CaptureImmediately = immediately.IsChecked == true
                }
            });
        }

        // Each of the four controls commits through the same function, so the stored record never
        // mixes old and new values from this section.
        interval.ValueChanged += (_, _) => Commit();
        frames.ValueChanged += (_, _) => Commit();
        minutes.ValueChanged += (_, _) => Commit();
        immediately.IsCheckedChanged += (_, _) => Commit();

        AutomationProperties.SetName(interval, "Seconds between shots");
        AutomationProperties.SetName(frames, "Stop after this many shots");
        AutomationProperties.SetName(minutes, "Stop after this many minutes");

        return Section(
            "Timelapse",
            "Takes a shot on a schedule. Both limits stop it on their own, and it will not keep going if the disk is running low. Start one from the capture bar; nothing on this page starts it.",
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    Labelled("Seconds between shots", interval),
                    Labelled("Stop after this many shots", frames),
                    Labelled("Stop after this many minutes", minutes),
                    immediately
                }
            });
    }

    private Control RecordingAudioSection()
    {
        var systemAudio = new CheckBox
        {
            Content = "Record system sound",
            IsChecked = _shell.Settings.Current.CaptureSystemAudio
        };
        systemAudio.IsCheckedChanged += (_, _) => Save(current => current with { CaptureSystemAudio = systemAudio.IsChecked == true });

        var microphone = new CheckBox
        {
            Content = "Record microphone",
            IsChecked = _shell.Settings.Current.CaptureMicrophone
        };
        microphone.IsCheckedChanged += (_, _) => Save(current => current with { CaptureMicrophone = microphone.IsChecked == true });

        // The stored value is clamped into the box's range before display, so a stored 2000 shows
        // as 1440 and a stored 0 as 1.
        var maxMinutes = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 1440,
            Value = Math.Clamp(_shell.Settings.Current.RecordingMaxMinutes, 1, 1440)
        };
        // An emptied box stores 60 minutes.
        maxMinutes.ValueChanged += (_, _) => Save(current => current with { RecordingMaxMinutes = (int)(maxMinutes.Value ?? 60) });

        return Section(
            "Recording audio and safety",
            "A level meter appears on the recording toolbar for whichever of these is on, so a wrong device or a muted mic is obvious before you stop and check the file.",
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    systemAudio,
                    microphone,
                    Labelled("Automatically stop after minutes (including pauses)", maxMinutes)
                }
            });
    }

    private Control WebcamSection()
    {
        // Shells without a webcam enumerator leave the delegate null. That case yields an empty
        // list here and is told apart from "no cameras" just below.
        var devices = _shell.EnumerateWebcamDevices?.Invoke() ?? Array.Empty<WebcamDevice>();

        var webcam = new CheckBox
        {
            Content = "Show a webcam bubble while recording, and include it in the recording",
            IsChecked = _shell.Settings.Current.CaptureWebcam
        };

        var section = new StackPanel { Spacing = 10, Children = { webcam } };

        // Three outcomes: no enumerator, which disables the box with a build message; enumerator
        // but no devices, which disables it with a plug-in hint; or devices, which adds a picker.
        // The stored value is left unchanged in every case.
        if (_shell.EnumerateWebcamDevices is null)
        {
            webcam.IsEnabled = false;
            section.Children.Add(Body("This build cannot see any cameras."));
        }
        else if (devices.Count == 0)
        {
            webcam.IsEnabled = false;
            section.Children.Add(Body("No webcam was found. Plug one in and reopen Settings."));
        }
        else
        {
            section.Children.Add(BuildWebcamDevicePicker(devices));
        }

        // Shape and size pickers are added whatever the camera outcome, so they can be set before
        // a camera is present.
        section.Children.Add(BuildWebcamShapePicker());
        section.Children.Add(BuildWebcamSizePicker());

        webcam.IsCheckedChanged += (_, _) => Save(current => current with { CaptureWebcam = webcam.IsChecked == true });
        AutomationProperties.SetName(webcam, "Include webcam in recordings");

        return Section(
            "Webcam",
            "A small preview appears on screen while you record, wherever you last dragged or snapped it, and is captured as part of the recording. Right-click it while recording to snap it to a corner.",
            section);
    }

    private Control BuildWebcamShapePicker()
    {
        // Item order must match WebcamBubbleShape's values, because the setting is used as the
        // index and the index is cast back.
        var shapes = new[] { "Circle", "Square" };
        var combo = new ComboBox
        {
            ItemsSource = shapes,
            SelectedIndex = (int)_shell.Settings.Current.BubbleShape,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 160
        };
        AutomationProperties.SetName(combo, "Webcam bubble shape");
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex < 0)
            {
                return;
            }
            var chosen = (WebcamBubbleShape)combo.SelectedIndex;
            Save(current => current with { BubbleShape = chosen });
        };
        return Labelled("Bubble shape", combo);
    }

    private Control BuildWebcamSizePicker()
    {
        // Item order must match WebcamBubbleSize's values, for the same reason as the shape
        // picker.
        var sizes = new[] { "Small", "Medium", "Large" };
        var combo = new ComboBox
        {
            ItemsSource = sizes,
            SelectedIndex = (int)_shell.Settings.Current.BubbleSize,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 160
        };
        AutomationProperties.SetName(combo, "Webcam bubble size");
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex < 0)
            {
                return;
            }
            var chosen = (WebcamBubbleSize)combo.SelectedIndex;
            Save(current => current with { BubbleSize = chosen });
        };
        return Labelled("Bubble size", combo);
    }

    /// <summary>
    /// Combo index 0 is the default entry and index n+1 is devices[n]. For devices A and B with B
    /// saved, FindIndex gives 1 and the combo shows index 2. A saved id that matches no device
    /// falls back to index 0.
    /// </summary>
    private Control BuildWebcamDevicePicker(IReadOnlyList<WebcamDevice> devices)
    {
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 220 };

        // Index 0 means "no specific device".
        var items = new List<string> { "First available (default)" };
        items.AddRange(devices.Select(d => d.Name));
        combo.ItemsSource = items;

        var selectedId = _shell.Settings.Current.WebcamDeviceId;
        var selectedIndex = devices.ToList().FindIndex(d => d.Id == selectedId);
        combo.SelectedIndex = selectedId is null || selectedIndex < 0 ? 0 : selectedIndex + 1;

        AutomationProperties.SetName(combo, "Webcam device");
        AutomationProperties.SetHelpText(combo, "Which camera to include in the recording.");

        combo.SelectionChanged += (_, _) =>
        {
            // The reverse mapping: index 0, or -1 with nothing selected, stores null, and index n
            // stores devices[n-1].Id.
            var chosen = combo.SelectedIndex <= 0 ? null : devices[combo.SelectedIndex - 1].Id;
            Save(current => current with { WebcamDeviceId = chosen });
        };

        return combo;
    }

    private Control BarSection()
    {
        // Snapshot of the bar settings used only for initial values. Handlers copy from the stored
        // record.
        var bar = _shell.Settings.Current.Bar;

        // Item order must match DockEdge's values. Item 0 is the free-floating position.
        var edge = new ComboBox
        {
            ItemsSource = new[] { "Anywhere I put it", "Left edge", "Top edge", "Right edge", "Bottom edge" },
            SelectedIndex = (int)bar.Edge,
            MinWidth = 200
        };
        AutomationProperties.SetName(edge, "Where the capture bar sits");
        edge.SelectionChanged += (_, _) =>
        {
            if (edge.SelectedIndex < 0)
            {
                return;
            }

            var chosen = (DockEdge)edge.SelectedIndex;
            Save(current => current with { Bar = current.Bar with { Edge = chosen } });
        };

        var autoHide = new CheckBox
        {
            Content = "Hide the bar to a thin sliver until I move the pointer to it",
            IsChecked = bar.AutoHide
        };

        // Both delays use DelayBox, 0 to 60,000 ms. Each writes into a copy of the bar record so
        // other bar fields are kept.
        var collapseDelay = DelayBox(bar.CollapseDelayMilliseconds,
            value => Save(current => current with { Bar = current.Bar with { CollapseDelayMilliseconds = value } }));

        var expandDelay = DelayBox(bar.ExpandDelayMilliseconds,
            value => Save(current => current with { Bar = current.Bar with { ExpandDelayMilliseconds = value } }));

        // The delay rows are greyed out while auto-hide is off, matching the handler below.
        var delays = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(24, 0, 0, 0),
            IsEnabled = bar.AutoHide,
            Children =
            {
                Labelled("Wait before hiding (ms)", collapseDelay),
                Labelled("Wait before opening (ms)", expandDelay)
            }
        };

        // Toggles the delay rows' enabled state in step with the box, then saves only the AutoHide
        // flag.
        autoHide.IsCheckedChanged += (_, _) =>
        {
            var on = autoHide.IsChecked == true;
            delays.IsEnabled = on;
            Save(current => current with { Bar = current.Bar with { AutoHide = on } });
        };

        var keepOnScreen = new CheckBox
        {
            Content = "Keep the widget on screen after the application starts",
            IsChecked = bar.KeepWidgetOnScreen
        };
        AutomationProperties.SetName(keepOnScreen, "Keep the widget on screen after the application starts");

        var keepOnScreenNote = new TextBlock
        {
            Text = "Capture shortcuts keep working when the widget is hidden. Use the tray icon or Ctrl+Shift+X to bring it back.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            Margin = new Thickness(24, 0, 0, 0)
        };

        keepOnScreen.IsCheckedChanged += (_, _) =>
        {
            var on = keepOnScreen.IsChecked == true;
            Save(current => current with { Bar = current.Bar with { KeepWidgetOnScreen = on } });
        };

        // Items come from WidgetFaces.All and the stored face is normalised before its index is
        // looked up. If the normalised face is not in the list, IndexOf gives -1 and nothing is
        // selected.
        var face = new ComboBox
        {
            ItemsSource = WidgetFaces.All.Select(WidgetFaces.NameOf).ToArray(),
            SelectedIndex = WidgetFaces.All.ToList().IndexOf(WidgetFaces.Normalise(_shell.Settings.Current.WidgetFace)),
            MinWidth = 200
        };
        AutomationProperties.SetName(face, "What the widget looks like");

        // The description is taken from the stored face, not the normalised one, at build time;
        // the handler below replaces it on each change.
        var faceNote = new TextBlock
        {
            Text = WidgetFaces.DescriptionOf(_shell.Settings.Current.WidgetFace),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            Margin = new Thickness(24, 0, 0, 0)
        };

        face.SelectionChanged += (_, _) =>
        {
            if (face.SelectedIndex < 0)
            {
                return;
            }
            // Selection index maps straight back into WidgetFaces.All, the list that supplied the
            // items.
            var chosen = WidgetFaces.All[face.SelectedIndex];
            faceNote.Text = WidgetFaces.DescriptionOf(chosen);
            Save(current => current with { WidgetFace = chosen });
        };

        return Section(
            "The capture bar",
            "The bar remembers where you leave it. Drag it near an edge to dock it there.",
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    Labelled("What it looks like", face),
                    faceNote,
                    keepOnScreen,
                    keepOnScreenNote,
                    Labelled("Position", edge),
                    autoHide,
                    delays
                }
            });
    }

    private Control PresetSection()
    {
        // Appends a preset with a generated id, then rebuilds the rows and rebinds.
        var add = new Button { Content = "Add a preset", Padding = new Thickness(12, 6) };
        add.Click += (_, _) => AddPreset();

        var defaults = new Button { Content = "Restore the defaults", Padding = new Thickness(12, 6) };
        defaults.Click += (_, _) =>
        {
            // Stores a null preset list. The rows are then rebuilt from _shell.Presets, whatever
            // that yields for null, and shortcuts are rebound.
            Save(current => current with { Presets = null });
            RefreshPresets();
            Rebind();
            Notify("The preset list is back to the shipped defaults.");
        };

        return Section(
            "Presets",
            "A preset bundles a capture mode, where the result goes, and its own shortcut.",
            new StackPanel
            {
                Spacing = 12,
                Children = { _presetList, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { add, defaults } } }
            });
    }

    private Control WatermarkPresetSection()
    {
        // Snapshot used only for initial values. Every handler copies from the stored watermark
        // record so the other fields are kept.
        var watermark = _shell.Settings.Current.Watermark;

        var enabled = new CheckBox
        {
            Content = "Stamp a watermark onto every capture automatically",
            IsChecked = watermark.Enabled
        };
        AutomationProperties.SetName(enabled, "Stamp a watermark onto every capture automatically");
        enabled.IsCheckedChanged += (_, _) =>
            Save(current => current with { Watermark = current.Watermark with { Enabled = enabled.IsChecked == true } });

        var text = new TextBox
        {
            Text = watermark.Text,
            Watermark = "CONFIDENTIAL, DRAFT, or your own words",
        };
        AutomationProperties.SetName(text, "Watermark words");
        // Saves on every keystroke. A null text is stored as an empty string.
        text.TextChanged += (_, _) =>
            Save(current => current with { Watermark = current.Watermark with { Text = text.Text ?? string.Empty } });

        // Same wording rule as ApplyPicture, applied once for the stored path.
        var pictureNote = Body(string.IsNullOrWhiteSpace(watermark.ImagePath)
            ? "No picture chosen. The words above are what gets stamped."
            : $"Using \"{Path.GetFileName(watermark.ImagePath)}\" as the watermark.");

        var choose = new Button { Content = "Choose an image…" };
        AutomationProperties.SetName(choose, "Choose a watermark image for every capture");

        var remove = new Button { Content = "Remove picture, use words instead" };
        AutomationProperties.SetName(remove, "Remove the automatic watermark picture");

        // Keeps the note and the two buttons consistent with a path: with no path, Choose shows
        // and Remove hides; with one, the reverse. Exactly one of the two buttons is visible.
        void ApplyPicture(string? path)
        {
            pictureNote.Text = string.IsNullOrWhiteSpace(path)
                ? "No picture chosen. The words above are what gets stamped."
                : $"Using \"{Path.GetFileName(path)}\" as the watermark.";
            choose.IsVisible = string.IsNullOrWhiteSpace(path);
            remove.IsVisible = !choose.IsVisible;
        }

        // Initial visibility follows the same rule as ApplyPicture, from the stored path.
        choose.IsVisible = string.IsNullOrWhiteSpace(watermark.ImagePath);
        remove.IsVisible = !choose.IsVisible;

        choose.Click += async (_, _) =>
        {
            // Without a top level there is no storage provider, so the click does nothing.
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (provider is null)
            {
                return;
            }
            var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose a watermark image",
                AllowMultiple = false,
                FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
            });
            // A cancelled picker gives zero files, and a file with no local path gives null. Both
            // end in the early return below with nothing saved.
            var path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            // Saved before the display is updated, so the note shows the new file name even if
            // saving fails.
            Save(current => current with { Watermark = current.Watermark with { ImagePath = path } });
            ApplyPicture(path);
        };

        remove.Click += (_, _) =>
        {
            Save(current => current with { Watermark = current.Watermark with { ImagePath = null } });
            ApplyPicture(null);
        };

        // The slider works in percent and the setting in a fraction: stored 0.3 shows as 30, and
        // moving to 50 saves 0.5. The range is 5 to 100 percent.
        var opacity = new Slider { Minimum = 5, Maximum = 100, Value = watermark.Opacity * 100, Width = 220 };
        AutomationProperties.SetName(opacity, "Watermark opacity");
        opacity.ValueChanged += (_, _) =>
            Save(current => current with { Watermark = current.Watermark with { Opacity = (float)(opacity.Value / 100.0) } });

        // Scale is stored as shown, between a quarter and four times.
        var size = new Slider { Minimum = 0.25, Maximum = 4.0, Value = watermark.Scale, Width = 220 };
        AutomationProperties.SetName(size, "Watermark size");
        size.ValueChanged += (_, _) =>
            Save(current => current with { Watermark = current.Watermark with { Scale = (float)size.Value } });

        // Rotation in degrees from -90 to 90, stored as shown.
        var rotation = new Slider { Minimum = -90, Maximum = 90, Value = watermark.Angle, Width = 220 };
        AutomationProperties.SetName(rotation, "Watermark rotation");
        rotation.ValueChanged += (_, _) =>
            Save(current => current with { Watermark = current.Watermark with { Angle = (float)rotation.Value } });

        return Section(
            "Watermark every capture",
            "Off unless you turn it on. Once it is on, every screenshot you take gets "
            + "the same words or picture stamped on it automatically, so a set of captures looks like a set.",
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    enabled,
                    Labelled("Words", text),
                    pictureNote,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { choose, remove } },
                    Labelled("Opacity", opacity),
                    Labelled("Size", size),
                    Labelled("Rotation", rotation)
                }
            });
    }

    private Control ShortcutSection()
    {
        // Item order must match ShortcutCaptureMode's values, because the index is cast straight
        // to the enum on change.
        var mode = new ComboBox
        {
            ItemsSource = new[] { "Take a screenshot", "Start a recording" },
            SelectedIndex = (int)_shell.Settings.Current.ShortcutMode,
            MinWidth = 200
        };
        AutomationProperties.SetName(mode, "What the main capture shortcut does");
        mode.SelectionChanged += (_, _) =>
        {
            if (mode.SelectedIndex < 0)
            {
                return;
            }

            Save(current => current with { ShortcutMode = (ShortcutCaptureMode)mode.SelectedIndex });
        };

        return Section(
            "Shortcuts",
            "A shortcut that could not be registered is marked here rather than failing silently.",
            new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    Labelled("The main capture key", mode),
                    Body("Video also has keys of its own — Shift+F9 to start, pause or resume, and Shift+F10 to stop — so this only changes the main key. On a build that cannot record, the main key still takes a screenshot rather than doing nothing."),
                    _shortcutList
                }
            });
    }

    /// <summary>
    /// Returns one of three layouts: a not-available note when the shell has no buffer, a disabled
    /// managed layout when policy forbids it, or the disclosure, acceptance box and controls.
    /// </summary>
    private Control RollingBufferSection()
    {
        var rolling = _shell.RollingBuffer;

        if (rolling is null)
        {
            return Section(
                "The rolling buffer",
                "This build has no way to hold recent frames, so there is nothing to switch on.",
                Body("Not available."));
        }

        // RefreshRollingBuffer returns early in this case, so the button and state are set here
        // once and never change while the window is open.
        if (!_shell.Policy.RollingBufferAllowed)
        {
            _bufferAction.Content = "Turn it on";
            _bufferAction.IsEnabled = false;
            _bufferState.Text = "Off. Nothing is being held.";

            return Section(
                "The rolling buffer",
                "Holds the last few seconds of your screen in memory so you can save something you did not think to capture.",
                new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new DockPanel { Children = { DockLeft(_bufferAction), _bufferState } },
                        ManagedNote()
                    }
                });
        }

        var buffer = rolling.Buffer;
        // Window length from the buffer options, printed with no decimals in the explanation.
        var seconds = buffer.Options.Window.TotalSeconds;

        return Section(
            "The rolling buffer",
            $"Holds the last {seconds:F0} seconds of your screen in memory so you can save "
            + "something you did not think to capture. Off unless you switch it on.",
            new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new Border
                    {
                        // The disclosure gets a bad-colour left edge so it reads as a warning
                        // before the acceptance box.
                        Background = _palette.Panel,
                        BorderBrush = _palette.Bad,
                        BorderThickness = new Thickness(3, 0, 0, 0),
                        CornerRadius = new CornerRadius(2, 8, 8, 2),
                        Padding = new Thickness(14, 12),
                        Child = new SelectableTextBlock
                        {
                            Text = buffer.Disclosure,
                            FontSize = 12,
                            LineHeight = 19,
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = _palette.Body
                        }
                    },
                    _bufferAccept,
                    new DockPanel { Children = { DockLeft(_bufferAction), _bufferState } },
                    Body("Ctrl+Shift+B saves whatever is being held into your captures folder. Switching this off, quitting, or restarting erases it.")
                }
            });
    }

    /// <summary>
    /// Rewrites the button and the state line from the buffer's live state. It does nothing when
    /// the buffer is absent or disallowed, because RollingBufferSection fixed those texts itself.
    /// </summary>
    private void RefreshRollingBuffer()
    {
        var rolling = _shell.RollingBuffer;

        if (rolling is null)
        {
            return;
        }

        if (!_shell.Policy.RollingBufferAllowed)
        {
            return;
        }

        var running = rolling.IsRunning;
        _bufferAction.Content = running ? "Turn it off" : "Turn it on";
        // While running, the button always works so the buffer can be turned off. While off, it
        // works only once the acceptance box is ticked.
        _bufferAction.IsEnabled = running || _bufferAccept.IsChecked == true;
        // The acceptance box is only offered while the buffer is off, since it gates turning it
        // on.
        _bufferAccept.IsVisible = !running;

        if (!running)
        {
            // When it has been on before, the state line adds the last local date it was switched
            // on, formatted day, short month, year.
            var lastAccepted = _shell.Settings.Current.RollingBuffer.LastAcceptedUtc;
            _bufferState.Text = lastAccepted.HasValue
                ? $"Off. Nothing is being held. Last switched on {lastAccepted.Value.ToLocalTime():d MMM yyyy}."
                : "Off. Nothing is being held.";
            return;
        }

        var buffer = rolling.Buffer;
        var age = buffer.OldestFrameAge;
        var frames = buffer.FrameCount;

        // With frames held, shows age in whole seconds, frame count and megabytes; for example 28
        // seconds, 840 frames and the size. Zero frames shows that nothing is held yet.
        _bufferState.Text = frames != 0
            ? $"On — holding {age.TotalSeconds:F0} seconds, {frames} frames, {RollingBufferReadout.Megabytes(buffer.BytesHeld)}."
            : "On. Nothing held yet.";
    }

    /// <summary>
    /// Turns the buffer off, or on after checking acceptance. Each branch records the result in
    /// settings and refreshes the readout.
    /// </summary>
    private void ToggleRollingBuffer()
    {
        var rolling = _shell.RollingBuffer;

        if (rolling is null)
        {
            return;
        }

        if (!_shell.Policy.RollingBufferAllowed)
        {
            return;
        }

        // Stopping clears the saved on-at-exit flag and leaves the last-accepted date in place.
        if (rolling.IsRunning)
        {
            rolling.Stop();
            Save(current => current with { RollingBuffer = current.RollingBuffer with { WasOnAtExit = false } });
            RefreshRollingBuffer();
            Notify("The rolling buffer is off and everything it was holding has been erased.");
            return;
        }

        // A second guard behind the disabled button: without the tick it refuses and says why.
        if (_bufferAccept.IsChecked != true)
        {
            Notify("Tick the box above first, so it is clear what this keeps.", success: false);
            return;
        }

        // Start is given the disclosure text and returns a problem sentence on failure or null on
        // success. On failure nothing is saved.
        var problem = rolling.Start(rolling.Buffer.Disclosure);
        if (problem is not null)
        {
            Notify(problem, success: false);
            RefreshRollingBuffer();
            return;
        }

        // Replaces the whole buffer settings record with a new one holding only the on flag and
        // the acceptance time, so any other fields take their defaults.
        Save(current => current with
        {
            RollingBuffer = new RollingBufferSettings { WasOnAtExit = true, LastAcceptedUtc = DateTimeOffset.UtcNow }
        });
        // Unticked so that the next time the buffer is off, turning it on asks for acceptance
        // again.
        _bufferAccept.IsChecked = false;
        RefreshRollingBuffer();
        Notify($"The rolling buffer is on. Press Ctrl+Shift+B to save the last {rolling.Buffer.Options.Window.TotalSeconds:F0} seconds.");
    }

    /// <summary>
    /// Every preset, with everything about it editable in place.
    /// </summary>
    private void RefreshPresets()
    {
        // Rows are rebuilt from the shell's current presets. Each row captures its own preset
        // record, so rebuilding after every change keeps those captured values current.
        _presetList.Children.Clear();
        foreach (var preset in _shell.Presets)
        {
            _presetList.Children.Add(PresetRow(preset));
        }
    }

    /// <summary>
    /// One editable card per preset. Every handler writes through UpdatePreset by id, which saves,
    /// rebuilds all rows and rebinds.
    /// </summary>
    private Control PresetRow(CapturePreset preset)
    {
        var name = new TextBox { Text = preset.Name, MinWidth = 180 };
        AutomationProperties.SetName(name, "Name of the " + preset.Name + " preset");
        // Commits on losing focus, not on each keystroke. A blank or unchanged name is not saved.
        name.LostFocus += (_, _) =>
        {
            var text = name.Text?.Trim();
            if (!string.IsNullOrEmpty(text) && text != preset.Name)
            {
                UpdatePreset(preset.Id, p => p with { Name = text });
            }
        };

        var modes = Enum.GetValues<CaptureMode>().Distinct().ToArray();
        // The items are the raw enum values, in enum order, each value once though some have two
        // names, so the combo shows the name ToString gives, the one the library stores.
        var mode = new ComboBox { ItemsSource = modes, SelectedItem = preset.Mode, MinWidth = 150 };
        // Writes only when the chosen mode differs from the one this row was built from.
        mode.SelectionChanged += (_, _) =>
        {
            if (mode.SelectedItem is CaptureMode chosen && chosen != preset.Mode)
            {
                UpdatePreset(preset.Id, p => p with { Mode = chosen });
            }
        };

        var destinations = new[] { "Save to file", "Copy", "Edit", "Email", "Print", "Export" };
        // Items 0 to 5 pair with File, Clipboard, editing, Email, Print and Export. Any
        // destination not listed, the toolbar included, starts on the editing item at index 2.
        var initialDestinationIndex = preset.Destination switch
        {
            CaptureDestination.File => 0,
            CaptureDestination.Clipboard => 1,
            CaptureDestination.Email => 3,
            CaptureDestination.Print => 4,
            CaptureDestination.Export => 5,
            _ => 2
        };
        var destination = new ComboBox { ItemsSource = destinations, SelectedIndex = initialDestinationIndex, MinWidth = 150 };
        destination.SelectionChanged += (_, _) =>
        {
            if (destination.SelectedIndex == initialDestinationIndex)
            {
                return;
            }

            // Index 2, and anything else not listed, maps to the capture toolbar destination. For
            // example, picking Email, index 3, stores CaptureDestination.Email.
            var chosen = destination.SelectedIndex switch
            {
                0 => CaptureDestination.File,
                1 => CaptureDestination.Clipboard,
                3 => CaptureDestination.Email,
                4 => CaptureDestination.Print,
                5 => CaptureDestination.Export,
                _ => CaptureDestination.CaptureToolbar
            };
            if (chosen != preset.Destination)
            {
                UpdatePreset(preset.Id, p => p with { Destination = chosen });
            }
        };

        // Delay in seconds through the shared DelayBox, which allows 0 to 60,000.
        var delay = DelayBox(preset.DelaySeconds, value => UpdatePreset(preset.Id, p => p with { DelaySeconds = value }));

        var onBar = new CheckBox { Content = "On the toolbar", IsChecked = preset.ShowOnBar };
        // Saves the on-bar flag straight from the box.
        onBar.IsCheckedChanged += (_, _) => UpdatePreset(preset.Id, p => p with { ShowOnBar = onBar.IsChecked == true });

        // The placeholder lists every token name in braces, separated by spaces, built from
        // FilenameTemplate.Tokens.
        var template = new TextBox { Text = preset.FilenameTemplate, Watermark = FilenameTemplate.Tokens.Select(t => $"{{{t.Name}}}").Aggregate((a, b) => a + " " + b) };
        template.LostFocus += (_, _) =>
        {
            // A blank pattern is replaced with the date, time and app default and written back
            // into the box, so the box never stays empty after losing focus.
            var text = template.Text?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                text = "{date}_{time}_{app}";
            }
            template.Text = text;
            if (text != preset.FilenameTemplate)
            {
                UpdatePreset(preset.Id, p => p with { FilenameTemplate = text });
            }
        };
        // Hovering the box shows the token help built by FilenameTemplateHelp.
        ToolTip.SetTip(template, FilenameTemplateHelp());
        AutomationProperties.SetName(template, "Filename pattern for " + preset.Name);

        var duplicate = new Button { Content = "Duplicate", Padding = new Thickness(10, 4) };
        // DuplicatePreset inserts the copy right after this preset.
        duplicate.Click += (_, _) => DuplicatePreset(preset);

        var delete = new Button { Content = "Delete", Padding = new Thickness(10, 4) };
        // DeletePreset refuses when this is the only preset.
        delete.Click += (_, _) => DeletePreset(preset);

        return new Border
        {
            Background = _palette.Panel,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { Caption("Name"), name }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { Caption("Records a"), mode, Caption("and sends it to"), destination }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { Caption("after a"), delay, Caption("second delay.") }
                    },
                    onBar,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { Caption("Save as"), template, duplicate, delete }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Plain text rather than a technical listing, so the box explains itself.
    /// </summary>
    private static string FilenameTemplateHelp()
    {
        // One line per token, giving the braced name, its description and an example.
        var lines = FilenameTemplate.Tokens.Select(t => $"{{{t.Name}}}  {t.Description} (e.g. {t.Example})");
        return "Anything outside the braces is kept as typed.\n\n" + string.Join('\n', lines);
    }

    /// <summary>
    /// Rebuilds the shortcut rows from what the shortcut service reports as bound, or one
    /// explanatory line when global shortcuts are unavailable.
    /// </summary>
    private void RefreshShortcuts()
    {
        _shortcutList.Children.Clear();

        if (!_shell.Shortcuts.IsAvailable)
        {
            _shortcutList.Children.Add(Body("Global shortcuts are not available in this build."));
            return;
        }

        foreach (var bound in _shell.Shortcuts.Bound)
        {
            _shortcutList.Children.Add(ShortcutRow(bound));
        }
    }

    /// <summary>
    /// One shortcut, its capture box, and — where applicable — the warning beneath it.
    /// </summary>
    private Control ShortcutRow(BoundShortcut bound)
    {
        // Starts from the currently bound hotkey and raises HotkeyChanged when the user records a
        // new one.
        var capture = new HotkeyBox(bound.Hotkey);
        AutomationProperties.SetName(capture, "Shortcut for " + bound.Name);

        // Each new key is checked against this shortcut's id first. A refused key shows its reason
        // in the box and is not saved; an allowed one is saved and rebound.
        capture.HotkeyChanged += (_, hotkey) =>
        {
            var check = _shell.Shortcuts.Check(bound.Id, hotkey);

            if (!check.IsAllowed)
            {
                capture.ShowProblem(check.Reason);
                return;
            }

            SaveShortcut(bound.Id, hotkey);
        };

        // An empty warning hides the warning line below.
        var warning = bound.Warning();
        // Only shown for a shortcut that was refused because Print Screen belongs to the system.
        var openSettings = new Button
        {
            Content = "Open Windows keyboard settings",
            Padding = new Thickness(12, 6),
            IsVisible = bound.IsPrintScreenRefused,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(openSettings, "Open Windows keyboard settings for the Print Screen key");
        openSettings.Click += (_, _) =>
        {
            // The platform result's message and success flag go straight to the banner.
            var result = _shell.Platform.OpenPrintScreenSetting();
            Notify(result.Message, result.Success);
        };

        return new Border
        {
            Background = _palette.Panel,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new DockPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = bound.Name, Width = 208, Margin = new Thickness(0, 0, 8, 0), TextWrapping = TextWrapping.Wrap, Foreground = _palette.Heading, VerticalAlignment = VerticalAlignment.Center },
                            capture
                        }
                    },
                    new TextBlock
                    {
                        Text = warning,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        IsVisible = warning.Length > 0,
                        Foreground = _palette.Warn
                    },
                    openSettings
                }
            }
        };
    }

    private Control PrintScreenSection()
    {
        var content = new StackPanel { Spacing = 10, Children = { _printScreenState, _printScreenAction } };

        // When policy manages Print Screen the action button is hidden, and TogglePrintScreen also
        // returns early.
        if (_shell.Policy.PrintScreenIsManaged)
        {
            _printScreenAction.IsVisible = false;
            content.Children.Add(ManagedNote());
        }

        return Section(
            "The Print Screen key",
            "Windows 11 gives Print Screen to the Snipping Tool. While it does, no other application can use that key — including this one.",
            content);
    }

    /// <summary>
    /// Policy comes first: if it fixes the takeover either way, the text states that and the button
    /// is disabled. Otherwise the live system state is read and decides the text, the caption and
    /// whether the button works.
    /// </summary>
    private void RefreshPrintScreen()
    {
        var takeover = _shell.Policy.PrintScreenTakeover;

        if (takeover.HasValue)
        {
            _printScreenState.Text = takeover.Value
                ? "Print Screen is set up for ScreenSnip on this machine."
                : "Print Screen stays with Windows on this machine.";
            _printScreenAction.IsEnabled = false;
            return;
        }

        var state = _shell.Platform.ReadPrintScreenState();

        // The key being free offers giving it back only when this app released it. If it was free
        // for another reason, the button stays disabled.
        if (state == PrintScreenState.Free)
        {
            _printScreenState.Text = _shell.Settings.Current.PrintScreenReleasedByUs
                ? "ScreenSnip turned off Windows' Print Screen shortcut. You can put it back."
                : "Print Screen is free for ScreenSnip to use.";
            _printScreenAction.Content = "Give Print Screen back to Windows";
            _printScreenAction.IsEnabled = _shell.Settings.Current.PrintScreenReleasedByUs;
            return;
        }

        // The system tool holds the key, so the button offers to release it.
        if (state == PrintScreenState.HeldBySystemTool)
        {
            _printScreenState.Text = "Right now Print Screen opens the Snipping Tool, so ScreenSnip never sees it.";
            _printScreenAction.Content = "Let ScreenSnip use Print Screen";
            _printScreenAction.IsEnabled = true;
            return;
        }

        // Any other state means the setting could not be read; the button is disabled.
        _printScreenState.Text = "That Windows setting could not be read. You can change it yourself under Accessibility, then Keyboard, in Windows Settings.";
        _printScreenAction.IsEnabled = false;
        _printScreenAction.Content = "Unavailable";
    }

    private Control AboutSection()
    {
        // Version text depends on the update channel from policy.
        var version = new SelectableTextBlock
        {
            Text = AppVersion.Display(_shell.Policy.UpdateChannel),
            FontSize = 13,
            Foreground = _palette.Body
        };

        var updatesLocked = _shell.Policy.UpdatesLockedByPolicy;
        var canUpdate = _shell.Platform.CanUpdateItself;

        // A copy that cannot update itself shows unchecked and disabled. Policy can lock the box,
        // disabling it while keeping its state.
        var updatesSwitch = new CheckBox
        {
            Content = "Check for updates automatically",
            FontSize = 13,
            IsChecked = canUpdate && _shell.Policy.UpdatesEnabled,
            IsEnabled = canUpdate && !updatesLocked
        };

        // What the updater can see, so the wording can never claim otherwise.
        var updates = new SelectableTextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = _palette.Muted };

        // Rebuilds the full updates explanation from the box state, the feed address, the channel
        // and the lock. Any message just returned by the platform goes in front.
        void ShowUpdates(string? justSaid = null)
        {
            if (!canUpdate)
            {
                updates.Text = "This version cannot update itself yet, so it checks nothing and contacts nothing. A newer version has to be installed by hand.";
                return;
            }

            var on = updatesSwitch.IsChecked == true;
            // An empty or missing feed address is reported as nowhere instead of printing a blank.
            var feedAddress = _shell.Policy.UpdateFeedAddress is { Length: > 0 } address ? address : "nowhere - no update address is configured";

            updates.Text = (justSaid is { Length: > 0 } ? justSaid + " " : string.Empty)
                + (on
                    ? $"This copy checks {feedAddress} for a newer version, on the {_shell.Policy.UpdateChannel} "
                      + "channel. The only thing it sends is which version you have. "
                    : "This copy checks nothing and contacts nothing. ")
                + (updatesLocked ? "Your organisation has set this and it cannot be changed here. " : string.Empty)
                + "There are two channels: stable, which is what everybody gets, and beta, which is opt-in and arrives ahead "
                + "of general release. An update is only ever applied if it is signed by a key built into this program, "
                + "and it never interrupts you - it installs when you close ScreenSnip, or when you press Update now.";
        }

        ShowUpdates();

        updatesSwitch.IsCheckedChanged += (_, _) =>
        {
            var on = updatesSwitch.IsChecked == true;
            // The platform applies the setting with the current channel. A failed attempt leaves
            // the box unchecked and shows the platform's message.
            var result = _shell.Platform.SetAutomaticUpdates(on, _shell.Policy.UpdateChannel);

            if (!result.Success)
            {
                updatesSwitch.IsChecked = false;
            }

            ShowUpdates(result.Message);
        };

        // Only where this copy cannot update itself.
        Button? latest = null;
        // The download-page button only exists where the copy cannot update itself.
        if (!canUpdate)
        {
            latest = new Button
            {
                Name = "GetLatestVersion",
                Content = "Get the latest version...",
                Padding = new Thickness(12, 6)
            };
            latest.Click += (_, _) =>
            {
                // When the browser cannot be opened, the banner carries the address instead.
                if (!_shell.Platform.OpenLink(LatestDownloadPage).Success)
                {
                    Notify("Your browser could not be opened. The download is at https://www.product.example/#download", success: false);
                }
            };
        }

        var sendFeedback = new Button
        {
            Content = "Tell us what is wrong...",
            Padding = new Thickness(12, 6)
        };
        // Opens the feedback form for this shell; nothing is sent from here.
        sendFeedback.Click += (_, _) => SendFeedbackWindow.Open(_shell);

        var feedback = new TextBlock
        {
            Text = "This opens a short form. Only what you write in it is sent, and only when you press Send. "
                 + "You can send it by email instead from there.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Muted
        };

        var direct = new SelectableTextBlock
        {
            Text = "Or write to us yourself: help@product.example",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Muted
        };

        // Shown only where the organisation has this copy write a status file.
        SelectableTextBlock? fleetNote = null;
        // A policy-set folder adds a note naming it, so the user can see where the status file
        // goes.
        var fleetFolder = _shell.Policy.FleetBeaconFolder;
        if (fleetFolder is not null)
        {
            fleetNote = new SelectableTextBlock
            {
                Text = $"Your organisation has this copy write one small status file a day to {fleetFolder} - the computer name, your user name, this version, the update channel, how many crash reports this machine holds, how many captures you have taken, and whether the last update was installed or refused. Never a capture itself, never what any of them were of, and nothing outside your organisation's own network.",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = _palette.Muted
            };
        }

        var diagnostics = new Button { Content = "Save diagnostic bundle...", Padding = new Thickness(12, 6) };
        // Async so the save picker does not block the UI thread.
        diagnostics.Click += async (_, _) => await SaveDiagnosticBundleAsync();

        var diagnosticsNote = new TextBlock
        {
            Text = "Nothing is sent anywhere. The file is saved where you choose, for you to hand to support "
                 + "yourself. It holds this version information, your settings file and any crash reports - never a capture.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Muted
        };

        // Fixed order: version, update switch and text, then the optional download button, fleet
        // note and editor-capture option, then diagnostics and feedback.
        var panel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                version,
                updatesSwitch,
                updates
            }
        };

        if (latest is not null)
        {
            panel.Children.Add(latest);
        }

        if (fleetNote is not null)
        {
            panel.Children.Add(fleetNote);
        }

        // Offered only where CaptureExclusion reports it available for this shell.
        if (CaptureExclusion.EditorCaptureAvailable(_shell))
        {
            var editorCapture = new CheckBox
            {
                Content = "Allow capturing the editor (beta)",
                IsChecked = _shell.Settings.Current.AllowEditorCapture
            };
            AutomationProperties.SetName(editorCapture, "Allow capturing the editor (beta)");
            editorCapture.IsCheckedChanged += (_, _) => Save(current => current with
            {
                AllowEditorCapture = editorCapture.IsChecked == true
            });

            panel.Children.Add(editorCapture);
            panel.Children.Add(new TextBlock
            {
                Text = "Include editor windows in screenshots and screen recordings, to report bugs. "
                     + "Takes effect immediately; other ScreenSnip windows stay excluded.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = _palette.Muted
            });
        }

        panel.Children.Add(diagnostics);
        panel.Children.Add(diagnosticsNote);
        panel.Children.Add(sendFeedback);
        panel.Children.Add(feedback);
        panel.Children.Add(direct);

        return Section("This version", null, panel);
    }

    /// <summary>
    /// Writes the diagnostic bundle where the user asks for it.
    /// </summary>
    private async Task SaveDiagnosticBundleAsync()
    {
        // Suggested name and zip filter come from the bundle helper. A cancelled picker returns
        // null.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the diagnostic bundle",
            SuggestedFileName = DiagnosticBundle.SuggestedFileName(),
            DefaultExtension = "zip",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Zip archive") { Patterns = new[] { "*.zip" } }
            }
        });

        // A cancelled picker or a location with no local path ends here with no message.
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Only file-system and permission errors are caught and reported; any other exception
        // leaves this method.
        try
        {
            await SupportFile.SaveAsync(_shell, path);
            Notify($"Saved {Path.GetFileName(path)}. Nothing was sent anywhere.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Notify($"The bundle could not be written: {error.Message}", success: false);
        }
    }

    /// <summary>
    /// Whether a capture is scanned before it is copied, emailed, printed or exported, and whether
    /// crash reports are sent. When the organisation locks the scan, it stays on.
    /// </summary>
    private Control PrivacySection()
    {
        // With the gate locked by policy the box shows checked and disabled, whatever the stored
        // setting says.
        var locked = _shell.Policy.PiiGateLocked;

        var scan = new CheckBox
        {
            Content = "Scan every capture for sensitive information before it leaves this PC",
            FontSize = 13,
            IsChecked = locked || _shell.Settings.Current.ScanBeforeSharingEnabled,
            IsEnabled = !locked
        };

        // No handler is attached when locked, so the stored setting is never changed from here in
        // that case.
        if (!locked)
        {
            scan.IsCheckedChanged += (_, _) => Save(current => current with
            {
                ScanBeforeSharingEnabled = scan.IsChecked == true
            });
        }

        // Adds the managed note under the box only when locked.
        Control scanRow = locked
            ? new StackPanel { Spacing = 4, Children = { scan, ManagedNote() } }
            : scan;

        var crashes = new CheckBox
        {
            Content = "Tell us when ScreenSnip crashes",
            FontSize = 13,
            IsChecked = _shell.Settings.Current.SendCrashReports
        };
        // Saving either answer also records that the question was answered.
        crashes.IsCheckedChanged += (_, _) => Save(current => current with
        {
            SendCrashReports = crashes.IsChecked == true,
            CrashReportsAnswered = true
        });

        return Section("Privacy", null, new StackPanel
        {
            Spacing = 16,
            Children =
            {
                scanRow,

                new Border
                {
                    Background = _palette.Panel,
                    BorderBrush = new SolidColorBrush(Tokens.Accent),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    CornerRadius = new CornerRadius(2, 8, 8, 2),
                    Padding = new Thickness(16, 12),
                    Child = new SelectableTextBlock
                    {
                        Text = "Checks the clipboard, an export, a drag-and-drop, and any destination "
                             + "such as email or print for tax file numbers, card numbers and similar, and "
                             + "stops to ask before any of it goes out. This does not turn off Smart Redact in "
                             + "the editor's Image menu, which stays available either way — it turns off the "
                             + "automatic check that runs everywhere else. With it off, a sensitive value can "
                             + "leave this computer without anyone having looked at it first.",
                        FontSize = 13,
                        LineHeight = 21,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = _palette.Body
                    }
                },

                crashes,
                new SelectableTextBlock
                {
                    Text = "A report is the name of the error and the list of ScreenSnip's own function "
                         + "names it came from. Never a picture, never a file or folder name, never a window "
                         + "title, never anything read off your screen. It is sent the next time you open "
                         + "ScreenSnip rather than while it is failing, so the crashes that take the whole "
                         + "program down are the ones we finally hear about. The full report stays on this "
                         + "computer either way, and goes into the support file.",
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = _palette.Muted
                }
            }
        });
    }

    // ------------------------------------------------------------------
    // Behaviour
    // ------------------------------------------------------------------

    private void TogglePrintScreen()
    {
        // Does nothing when policy manages the key; the button is hidden then anyway.
        if (_shell.Policy.PrintScreenIsManaged)
        {
            return;
        }

        // The direction comes from the live state: while the system tool holds the key this
        // releases it, otherwise it gives it back.
        var release = _shell.Platform.ReadPrintScreenState() == PrintScreenState.HeldBySystemTool;
        var result = _shell.Platform.SetPrintScreenReleased(release);

        // Only a successful change is recorded, so the released-by-us flag keeps matching what the
        // platform actually did.
        if (result.Success)
        {
            Save(current => current with { PrintScreenReleasedByUs = release });
        }

        Notify(result.Message, result.Success);
        // Refresh rewrites the button for the new state, and Rebind tries to register the key now
        // that ownership may have changed.
        RefreshPrintScreen();
        Rebind();
    }

    private async Task ChooseFolderAsync()
    {
        // Same lock check as the disabled button in StorageSection.
        if (_shell.Policy is { StorageFolder: not null, StorageFolderLocked: true })
        {
            return;
        }

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Where should captures be saved?",
            AllowMultiple = false
        });

        // Zero folders means the picker was cancelled; nothing is saved or announced.
        if (folders.Count == 0)
        {
            return;
        }

        var path = folders[0].TryGetLocalPath();

        // A picked location with no local path is refused with a message.
        if (string.IsNullOrWhiteSpace(path))
        {
            Notify("That location is not a folder on this computer.", success: false);
            return;
        }

        Save(current => current with { StorageFolder = path });
        // The label shows the chosen path right away, although the message says captures move only
        // after a restart.
        _storagePath.Text = path;

        // A shared-folder finding is added to the message. Both branches refresh the warning under
        // the path.
        var finding = SharedFolderWarning.For(path);
        if (finding is not null)
        {
            Notify($"Saved. {finding.Sentence} New captures will go there once ScreenSnip has been restarted.");
            RefreshStorageWarning();
        }
        else
        {
            RefreshStorageWarning();
            Notify("New captures will go there once ScreenSnip has been restarted.");
        }
    }

    /// <summary>
    /// Puts the shared-folder warning beside the folder it is about.
    /// </summary>
    private void RefreshStorageWarning()
    {
        // Nothing to update until StorageSection has created the warning block.
        if (_storageWarning is null)
        {
            return;
        }

        // Checks the effective folder, which may still be the old one until a restart, so the
        // warning describes where captures go now.
        var finding = SharedFolderWarning.For(_shell.EffectiveStorageFolder);
        _storageWarning.IsVisible = finding is not null;
        _storageWarning.Text = finding?.Sentence ?? string.Empty;
    }

    /// <summary>
    /// New presets get the prefix plus the first eight hex digits of a GUID, for example
    /// custom-3f2a9c1b, start as a full-screen capture to the toolbar, and go to the end of the
    /// list.
    /// </summary>
    private void AddPreset()
    {
        var presets = _shell.Presets.ToList();
        presets.Add(new CapturePreset
        {
            Id = "custom-" + Guid.NewGuid().ToString("N")[..8],
            Name = "New preset",
            Mode = CaptureMode.FullScreen,
            Destination = CaptureDestination.CaptureToolbar
        });

        Save(current => current with { Presets = presets });
        RefreshPresets();
        Rebind();
    }

    /// <summary>
    /// Duplicates the mode, destination, delay and output settings under a new identity, with no
    /// shortcut, so the two do not collide.
    /// </summary>
    private void DuplicatePreset(CapturePreset preset)
    {
        // The copy is inserted right after the original. If the original is not found, FindIndex
        // gives -1 and the copy goes first.
        var presets = _shell.Presets.ToList();
        var index = presets.FindIndex(p => p.Id == preset.Id);
        presets.Insert(
            index + 1,
            preset with
            {
                Id = "custom-" + Guid.NewGuid().ToString("N")[..8],
                Name = preset.Name + " copy",
                Hotkey = null
            });

        Save(current => current with { Presets = presets });
        RefreshPresets();
        Rebind();
    }

    /// <summary>
    /// Refuses to remove the last preset rather than leaving a bar with nothing on it.
    /// </summary>
    private void DeletePreset(CapturePreset preset)
    {
        // Removes by id. If that would leave an empty list, nothing is saved and the user is told.
        var presets = _shell.Presets.Where(p => p.Id != preset.Id).ToList();

        if (presets.Count == 0)
        {
            Notify("There has to be at least one preset.", success: false);
            return;
        }

        Save(current => current with { Presets = presets });
        RefreshPresets();
        Rebind();
        Notify($"\"{preset.Name}\" was removed.");
    }

    /// <summary>
    /// Replaces one preset in place, keeping the list's order.
    /// </summary>
    private void UpdatePreset(string id, Func<CapturePreset, CapturePreset> change)
    {
        // Applies change only to the preset with the matching id and keeps all others and their
        // order, then saves, rebuilds and rebinds.
        var presets = _shell.Presets
            .Select(p => p.Id == id ? change(p) : p)
            .ToList();

        Save(current => current with { Presets = presets });
        RefreshPresets();
        Rebind();
    }

    /// <summary>
    /// Stores a recorded key in one of two places depending on whether the id is a preset's, then
    /// rebinds and refreshes the rows.
    /// </summary>
    private void SaveShortcut(string id, Hotkey hotkey)
    {
        // A preset's shortcut is stored on the preset itself.
        if (_shell.Presets.Any(p => p.Id == id))
        {
            // On a preset, an empty hotkey is stored as null, which clears the shortcut.
            var presets = _shell.Presets
                .Select(p => p.Id == id
                    ? p with { Hotkey = hotkey.IsEmpty ? null : hotkey }
                    : p)
                .ToList();

            Save(current => current with { Presets = presets });
        }
        else
        {
            Save(current =>
            {
                // A new dictionary copied from the current overrides, with this id added or
                // replaced, so the current record's dictionary is not modified. Empty hotkeys are
                // stored as they are.
                var overrides = new Dictionary<string, Hotkey>(current.ShortcutOverrides) { [id] = hotkey };
                return current with { ShortcutOverrides = overrides };
            });
        }

        Rebind();
        RefreshShortcuts();
    }

    /// <summary>
    /// Re-registers shortcuts and rebuilds the bar when it exists, so a change takes effect now
    /// rather than only after a restart.
    /// </summary>
    private void Rebind()
    {
        // When no bar exists yet there is nothing to rebuild, but the shortcut rows are still
        // refreshed below.
        var bar = SnapApplication.Bar;

        if (bar is not null)
        {
            SnapApplication.RebindEverything(_shell, bar);
        }

        RefreshShortcuts();
    }

    /// <summary>
    /// Every change in this window goes through here. The store applies change to its current
    /// record, and a failure shows its message, or a generic one, in the banner.
    /// </summary>
    private void Save(Func<Settings.AppSettings, Settings.AppSettings> change)
    {
        var outcome = _shell.Settings.Update(change);

        if (!outcome.Success)
        {
            Notify(outcome.Message ?? "That could not be saved.", success: false);
        }
    }

    /// <summary>
    /// Success uses the good colour and failure the bad colour. The notice stays visible once
    /// shown.
    /// </summary>
    private void Notify(string message, bool success = true)
    {
        _notice.Text = message;
        _notice.IsVisible = true;
        _notice.Foreground = success ? _palette.Good : _palette.Bad;
    }

    // ------------------------------------------------------------------
    // Building blocks
    // ------------------------------------------------------------------

    private static NumericUpDown DelayBox(int value, Action<int> onChange)
    {
        // Whole-number box from 0 to 60,000. Cleared values are ignored, and the decimal is cast
        // to int, which drops any fraction, so 2.7 becomes 2.
        var box = new NumericUpDown
        {
            Value = value,
            Minimum = 0,
            Maximum = 60_000,
            Increment = 1,
            FormatString = "0",
            MinWidth = 100
        };
        box.ValueChanged += (_, _) =>
        {
            if (box.Value is { } number)
            {
                onChange((int)number);
            }
        };
        return box;
    }

    private static T Spaced<T>(T control) where T : Control
    {
        // Sets a right and bottom margin on the given control and returns it, so it can be used
        // inline.
        control.Margin = new Thickness(0, 0, 8, 4);
        return control;
    }

    /// <summary>
    /// Docks a control to the left end of its row, with a gap before whatever fills the rest.
    /// </summary>
    private static Control DockLeft(Control control)
    {
        // Works only when the control is placed in a DockPanel. The 12-pixel right margin keeps it
        // apart from the filling child.
        DockPanel.SetDock(control, Dock.Left);
        control.Margin = new Thickness(0, 0, 12, 0);
        return control;
    }

    private Control Labelled(string label, Control control)
    {
        // A caption and a control side by side. The caption's fixed minimum width lines up the
        // controls across rows.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { Caption(label), control }
        };
    }

    private TextBlock Caption(string text)
    {
        // At least 160 pixels wide so labelled controls start at the same position.
        return new TextBlock { Text = text, FontSize = 12, MinWidth = 160, Foreground = _palette.Muted, VerticalAlignment = VerticalAlignment.Center };
    }

    private TextBlock ManagedNote()
    {
        // A fresh block on each call, since a control can only have one parent.
        return new TextBlock
        {
            Text = "Managed by your organisation.",
            FontSize = 12,
            Foreground = _palette.Muted
        };
    }

    private TextBlock Body(string text)
    {
        return new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = _palette.Body };
    }

    private Control DiagnosticsSection()
    {
        var open = new Button { Content = "Open log folder", Padding = new Thickness(12, 6) };
        AutomationProperties.SetName(open, "Open log folder");
        // Opens the crash log's folder through the platform.
        open.Click += (_, _) => _shell.Platform.OpenFolder(CrashLog.Folder);
        var reminder = Body("Logs stay on this machine. Attach snap.log if you email support.");
        return Section(
            "Diagnostics",
            null,
            new StackPanel { Spacing = 10, Children = { DockLeftPanel(open), reminder } });
    }

    private Control AdvancedSection()
    {
        // Empty means the system default printer, as the placeholder says. The value is committed
        // on losing focus and only when it differs from the stored one.
        var printer = new TextBox { Text = _shell.Settings.Current.PrinterName, MinWidth = 260, Watermark = "Windows default printer" };
        AutomationProperties.SetName(printer, "Printer");
        printer.LostFocus += (_, _) =>
        {
            var text = printer.Text?.Trim() ?? string.Empty;
            if (text == _shell.Settings.Current.PrinterName) return;
            Save(current => current with { PrinterName = text });
        };

        // Same commit rule as the printer: trimmed, saved on losing focus when changed, with an
        // empty value allowed.
        var editor = new TextBox { Text = _shell.Settings.Current.ExternalEditorPath, MinWidth = 260, Watermark = "Ask each time" };
        AutomationProperties.SetName(editor, "External editor");
        editor.LostFocus += (_, _) =>
        {
            var text = editor.Text?.Trim() ?? string.Empty;
            if (text == _shell.Settings.Current.ExternalEditorPath) return;
            Save(current => current with { ExternalEditorPath = text });
        };

        // Collapsed bar thickness in whole pixels, 2 to 40. A cleared box or an unchanged value is
        // not saved.
        var sliver = new NumericUpDown
        {
            Value = _shell.Settings.Current.Bar.SliverThickness,
            Minimum = 2,
            Maximum = 40,
            Increment = 1,
            FormatString = "0",
            Width = 96
        };
        AutomationProperties.SetName(sliver, "Collapsed widget thickness in pixels");
        sliver.ValueChanged += (_, _) =>
        {
            if (sliver.Value is not { } value) return;
            var thickness = (int)value;
            if (thickness == _shell.Settings.Current.Bar.SliverThickness) return;
            Save(current => current with { Bar = current.Bar with { SliverThickness = thickness } });
        };

        // Item 1 stands for true and item 0 for false. A change is saved only when it differs from
        // the stored flag.
        var emailMode = new ComboBox
        {
            ItemsSource = new[] { "Attach at end", "Place in message text" },
            SelectedIndex = _shell.Settings.Current.EmailPlaceInMessageTextDefault ? 1 : 0,
            MinWidth = 200
        };
        AutomationProperties.SetName(emailMode, "Default email attachment placement");
        ToolTip.SetTip(emailMode,
            "Where a new attachment sits when you email a capture, unless you change it for that one "
            + "send with the chip next to Email in the editor. Simple MAPI has no cursor to insert at, "
            + "so \"Place in message text\" only ever means the attachment sits at the start of the "
            + "message body rather than at the end - most mail clients show the same result either way.");
        emailMode.SelectionChanged += (_, _) =>
        {
            var chosen = emailMode.SelectedIndex == 1;
            if (chosen == _shell.Settings.Current.EmailPlaceInMessageTextDefault) return;
            Save(current => current with { EmailPlaceInMessageTextDefault = chosen });
        };

        return Section(
            "Advanced",
            "Settings that were only reachable by editing the settings file by hand.",
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    Labelled("Printer", printer),
                    Labelled("External editor", editor),
                    Labelled("Collapsed widget width", sliver),
                    Labelled("Email attachment", emailMode)
                }
            });
    }

    /// <summary>
    /// Wrapping in a horizontal panel keeps the control at its natural width instead of stretching
    /// across the page.
    /// </summary>
    private static Control DockLeftPanel(Control control)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// Returns null when the platform reports no permission is needed, which leaves the section
    /// out. Otherwise it explains the granted, denied or not-yet-asked status.
    /// </summary>
    private Control? ScreenRecordingSection()
    {
        var status = _shell.ScreenRecording.Status;

        if (status == ScreenRecordingPermissionStatus.NotRequired)
        {
            return null;
        }

        // Any status other than granted or denied is treated as not yet asked.
        string explanation = status switch
        {
            ScreenRecordingPermissionStatus.Granted => "ScreenSnip is allowed to see the screen.",
            ScreenRecordingPermissionStatus.Denied => "ScreenSnip is not allowed to see the screen, so captures cannot work. This system will not ask again — turn ScreenSnip on under Screen Recording, then quit and reopen it.",
            _ => "This system has not been asked yet. It will ask the first time you capture."
        };

        var state = Body(explanation);
        var foot = new StackPanel { Spacing = 12, Children = { state } };

        // Only a denial gets the settings button, since the system will not ask again by itself.
        if (status == ScreenRecordingPermissionStatus.Denied)
        {
            var settings = new Button { Content = "Open System Settings", Padding = new Thickness(12, 6) };
            AutomationProperties.SetName(settings, "Open System Settings");
            settings.Click += (_, _) =>
            {
                var result = _shell.Platform.OpenScreenRecordingSettings();

                if (!result.Success)
                {
                    // On failure the status line is replaced with the platform's message.
                    state.Text = result.Message;
                }
            };
            foot.Children.Add(settings);
        }

        return Section(
            "Permission to see your screen",
            "This system asks each application separately before it may read what is on your displays. Without it a capture would come out as your wallpaper with every window missing, so ScreenSnip refuses to take one instead.",
            foot);
    }

    /// <summary>
    /// Turns at-login start on and off.
    /// <para>
    /// The system's state is read again every time the window opens or comes to the front, because
    /// it can be changed outside the application.
    /// </para>
    /// </summary>
    private Control? OpenAtLoginSection()
    {
        // Returns null, leaving the section out, when the platform cannot open the app at login.
        if (!_shell.Platform.CanOpenAtLogin)
        {
            return null;
        }

        // Disabled until the first status read decides whether it can be used.
        var toggle = new CheckBox
        {
            Content = "Open ScreenSnip at login",
            FontSize = 13,
            IsEnabled = false
        };
        AutomationProperties.SetName(toggle, "Open ScreenSnip at login");

        var state = Body("Checking with the system...");

        var open = new Button { Content = "Open System Settings", Padding = new Thickness(12, 6) };
        AutomationProperties.SetName(open, "Open System Settings");

        // Shown only while the system reports that approval is still needed.
        var approval = new Border
        {
            BorderBrush = Tokens.WarnBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            IsVisible = false,
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "macOS needs you to allow this in System Settings › Login Items before it takes effect.",
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = _palette.Warn
                    },
                    DockLeftPanel(open)
                }
            }
        };

        // Set while the toggle shows the system's state, so that update is not taken as a choice.
        var showing = false;
        // Set while a change is on its way to the system, so a refresh started by opening or
        // activating the window cannot overwrite the result about to be shown.
        var applying = false;

        // Sets the box without triggering a change, enables it for the three known states only,
        // shows the approval box when needed, and writes the state sentence.
        void Show(OpenAtLoginState read, string? justSaid)
        {
            showing = true;
            toggle.IsChecked = read == OpenAtLoginState.On;
            showing = false;

            toggle.IsEnabled = read is OpenAtLoginState.On or OpenAtLoginState.Off or OpenAtLoginState.NeedsApproval;
            approval.IsVisible = read == OpenAtLoginState.NeedsApproval;

            var description = read switch
            {
                OpenAtLoginState.On => "ScreenSnip opens when you log in.",
                OpenAtLoginState.Off => "ScreenSnip does not open when you log in.",
                OpenAtLoginState.NeedsApproval => "Asked for, but not allowed yet - ScreenSnip will not open at login until you allow it.",
                _ => "This copy of ScreenSnip cannot be started at login. A copy installed from the download, in Applications, can."
            };

            // A message just returned is put before the description, except when approval is
            // pending; then only the approval description shows.
            var sentence = justSaid is { Length: > 0 } && read != OpenAtLoginState.NeedsApproval
                ? justSaid + " " + description
                : description;

            state.Text = sentence;
        }

        // Reads the status off the UI thread. Any exception is read as unavailable, which disables
        // the box.
        async Task RefreshAsync(string? justSaid = null)
        {
            OpenAtLoginState read;

            try
            {
                read = await Task.Run(() => _shell.Platform.OpenAtLoginStatus());
            }
            catch (Exception)
            {
                read = OpenAtLoginState.Unavailable;
            }

            // While a change is being applied, only the caller's own result is shown.
            if (applying && justSaid is null)
            {
                return;
            }

            Show(read, justSaid);
        }

        // Ignores changes made by Show. A real change disables the box, marks that a change is in
        // progress, records the choice, then applies it off the UI thread.
        toggle.IsCheckedChanged += async (_, _) =>
        {
            if (showing)
            {
                return;
            }

            var wanted = toggle.IsChecked == true;
            toggle.IsEnabled = false;
            applying = true;

            // Remembered regardless of whether it worked.
            lock (OpenAtLoginDefault.Gate)
            {
                // Taken under the shared gate so this write does not interleave with other code
                // using the same lock. The outcome is not checked.
                _shell.Settings.Update(current => current with { OpenAtLoginDefaultApplied = true });
            }

            PlatformActionResult applied;
            try
            {
                // Any exception from the platform becomes a failure saying the system did not
                // answer.
                applied = await Task.Run(() => _shell.Platform.SetOpenAtLogin(wanted));
            }
            catch (Exception)
            {
                applied = PlatformActionResult.Fail("The system did not answer.");
            }

            // Cleared before refreshing so the refresh is shown. A failure passes its message, and
            // success passes null so only the new state is described.
            applying = false;
            await RefreshAsync(applied.Success ? null : applied.Message);
        };

        open.Click += (_, _) =>
        {
            var result = _shell.Platform.OpenLoginItemsSettings();

            if (!result.Success)
            {
                state.Text = result.Message;
            }
        };

        // Read on open and again whenever the window comes to the front, since the setting can
        // change outside the app.
        Opened += async (_, _) => await RefreshAsync();
        Activated += async (_, _) => await RefreshAsync();

        return Section(
            "Open at login",
            "Start ScreenSnip when you log in, so your shortcuts work straight away.",
            new StackPanel { Spacing = 12, Children = { toggle, state, approval } });
    }

    /// <summary>
    /// Wraps content in a bordered card with a heading and, when explanation is not null, a faint
    /// explanatory line between heading and content.
    /// </summary>
    private Control Section(string heading, string? explanation, Control content)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = _palette.Heading });

        if (explanation is not null)
        {
            body.Children.Add(new TextBlock { Text = explanation, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = _palette.Faint });
        }

        body.Children.Add(content);

        return new Border
        {
            Background = Tokens.SurfaceBrush,
            BorderBrush = Tokens.BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = body
        };
    }
}
