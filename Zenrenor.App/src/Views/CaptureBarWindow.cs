using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zenrenor.App.Design;
using Zenrenor.App.Editor;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.Capture;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Input;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Storage;
using SkiaSharp;

namespace Zenrenor.App.Views;

/// <summary>
/// The always-on-top control in the corner of the screen. One click captures.
/// </summary>
public sealed class CaptureBarWindow : Window
{
    private readonly SnapShell _shell;
    private readonly TextBlock _status;
    private readonly StackPanel _modeChips;
    private Control? _audioSwitches;
    private readonly Border _full;
    private readonly Border _sliver;
    private readonly Border _lastCapture;
    private readonly TextBlock _lastCaptureLabel;
    private readonly TextBlock _shortcutLabel;
    private Button _shortcutButton = null!;

    // Which preset the one Capture button takes. Choosing an image chip only ARMS it;
    // pressing the big Capture button takes the shot.
    private string? _armedPresetId;

    // Tokens are resolved once at construction, so a theme variant that changes later
    // has no effect on these colours.
    private readonly IBrush _surface;
    private readonly IBrush _surfaceRaised;
    private readonly IBrush _border;
    private readonly IBrush _text;
    private readonly IBrush _textMuted;
    private readonly IBrush _accent;
    private readonly IBrush _accentSoft;
    private readonly IBrush _onAccent;
    private readonly IBrush _danger;
    private readonly IBrush _controlFill;
    private readonly IBrush _controlFillHover;
    private readonly IBrush _controlFillText;
    private readonly IBrush _disabledSurface;
    private readonly IBrush _disabledText;

    private BarDock? _dock;
    private bool _keepOnScreen;
    private BarMode _mode;
    private TextBlock? _captureCaption;
    private Button? _captureButton;

    internal const string ScrollingShortcutId = "capture-scrolling";
    internal const string ModeChipsName = "What to capture";

    private WeakReference<EditorWindow>? _returnToEditor;

    // A capture has to go somewhere. Shown when a switch would leave both destinations off.
    private TextBlock? _keepingRefusal;

    private string _builtFace = "buttons";

    /// <summary>The tile for each mode, so a select can repaint them without rebuilding the rail.</summary>
    private readonly List<(BarMode Mode, Button Button, Border GlyphHost, TextBlock Caption)> _modeTiles = new();

    // The icon each chip was built with has to be remembered to be repainted through ToolIcons.For.
    private readonly List<(string Id, ChipVisual Visual, UiIcon Icon)> _chipVisuals = [];

    public CaptureBarWindow(SnapShell shell)
    {
        _shell = shell;
        _keepOnScreen = shell.Settings.Current.Bar.KeepWidgetOnScreen;

        Tokens.Use(ThemeVariant.Dark);
        RequestedThemeVariant = ThemeVariant.Dark;
        _surface = Tokens.SurfaceBrush;
        _surfaceRaised = Tokens.SurfaceRaisedBrush;
        _border = Tokens.BorderBrush;
        _text = Tokens.TextBrush;
        _textMuted = Tokens.TextMutedBrush;
        _accent = Tokens.AccentBrush;
        _accentSoft = Tokens.AccentSoftBrush;
        _onAccent = Tokens.TextOnAccentBrush;
        _danger = Tokens.DangerBrush;
        _controlFill = Tokens.ControlFillBrush;
        _controlFillHover = Tokens.ControlFillHoverBrush;
        _controlFillText = Tokens.ControlFillTextBrush;
        _disabledSurface = Tokens.DisabledSurfaceBrush;
        _disabledText = Tokens.DisabledTextBrush;

        Title = "ScreenSnip";
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        CanResize = false;
        ShowActivated = false;
        ShowInTaskbar = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // The window is transparent; the Border inside it is the visible card. This
        // lets the drop shadow fall outside the card instead of under it.
        Background = null;
        TransparencyLevelHint =
        [
            WindowTransparencyLevel.Transparent,
            WindowTransparencyLevel.None,
        ];


        _status = new TextBlock
        {
            Text = "Ready",
            Foreground = _textMuted,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 220,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        // An image chip ARMS a preset, and the Capture button is what takes the shot.
        _modeChips = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };

        AutomationProperties.SetName(_modeChips, ModeChipsName);

        _lastCaptureLabel = new TextBlock
        {
            Text = "Last",
            FontSize = 11,
            Foreground = _text,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // No click target of its own: the shortcut now lives beside the round Capture button.
        _shortcutLabel = new TextBlock
        {
            FontSize = 11,
            Foreground = _textMuted,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        _lastCapture = BuildLastCaptureChip();

        _full = BuildFullContent();
        _sliver = BuildSliver();
        Content = _full;

        // Built now, not when the window opens, so the widget never shows one set for a
        // moment and rebuilds.
        BuildChips();

        shell.Session.Completed += OnCaptureCompleted;
        shell.Settings.Changed += OnSettingsChanged;
    }

    /// <summary>Starts recording the whole screen.</summary>
    public Func<Task>? StartFullScreenRecording { get; set; }

    /// <summary>
    /// Dev tooling photographs this window. Hidden from the taskbar, an application
    /// has no window in the task list to take that photograph from.
    /// </summary>
    public void HideFromTaskbar() => ShowInTaskbar = false;

    #region Menus

    /// <summary>
    /// The Capture button's surface depends on the selected mode.
    /// </summary>
    /// <remarks>
    /// Called whenever the mode changes, not only when the button is built, so the
    /// caption, the shortcut line and the accessible name always describe what a
    /// click will do.
    /// </remarks>
    private void PaintCaptureButton()
    {
        if (_captureCaption == null || _captureButton == null) return;

        // Video and Scrolling each change the caption, the enabled state and the accessible text.
        // Every other mode uses the primary preset's hotkey.
        bool recording = _mode == BarMode.Video;
        bool scrolling = _mode == BarMode.Scrolling;

        _captureCaption.Text = recording ? "Record" : "Capture";

        // Read at paint time and nowhere else, so a rebinding updates this line too.
        CapturePreset primary = PrimaryPreset();
        // Recording has no hotkey here, so its label never reads "Set a shortcut". Scrolling reads
        // its hotkey from the shortcut binder, not from a preset.
        Hotkey? hotkey = recording
            ? null
            : (scrolling ? ScrollingHotkey() : primary.Hotkey);
        string presetId = scrolling ? ScrollingShortcutId : primary.Id;
        // The hotkey text is shown only when it is non-empty and the binding has not been switched
        // off. Otherwise the label invites setting one.
        string text = hotkey is { IsEmpty: false } h && IsActuallyBound(presetId)
            ? Humanise(h.ToString())
            : "Set a shortcut";

        _shortcutLabel.Text = recording ? "Records the screen" : text;
        // In Video and Scrolling modes the button is disabled when the shell has no handler for
        // that mode. The other modes are always enabled.
        _captureButton.IsEnabled = recording
            ? _shell.StartRecording != null
            : !scrolling || _shell.CaptureScrolling != null;

        // When the button reads "Set a shortcut", assistive technology must say that
        // there is no shortcut, not that it is broken.
        SetAccessibleName(_captureButton,
            recording
                ? "Start recording the screen"
                : scrolling
                    ? "Capture a scrolling page"
                    : "Capture using the default preset",
            recording
                ? (_shell.StartRecording != null
                    ? "Records the primary display."
                    : "Recording is not available in this build.")
                : (scrolling
                    ? (_shell.CaptureScrolling != null
                        ? (hotkey is null || hotkey.Value.IsEmpty
                            ? "No keyboard shortcut is set for this."
                            : "Shortcut: " + text)
                        : "Scrolling capture is not available in this build.")
                    : (hotkey is null || hotkey.Value.IsEmpty
                        ? "No keyboard shortcut is set for this."
                        : "Shortcut: " + text)));
    }

    /// <summary>The shortcut Settings knows for scrolling capture, if one is loaded and active.</summary>
    private Hotkey? ScrollingHotkey()
    {
        BoundShortcut? binding = _shell.Shortcuts.Bound
            .FirstOrDefault(b => b.Id == ScrollingShortcutId && b.IsActive);
        return binding?.Hotkey;
    }

    /// <summary>
    /// The convenience switches: editor preview, cursor, delay and the recording-only audio switches.
    /// </summary>
    private Control BuildQuickSwitches()
    {
        const int DelaySeconds = 5;

        StackPanel quick = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
        };

        quick.Children.Add(QuickSwitch("Show Editor",
            "Open the editor on the capture as soon as it is taken",
            () => _shell.Settings.Current.QuickCapture.PreviewInEditor,
            on => _shell.Settings.Update(s => s with
            {
                QuickCapture = s.QuickCapture with { PreviewInEditor = on },
            })));

        quick.Children.Add(QuickSwitch("Capture the cursor",
            "Include the mouse pointer in the capture",
            () => _shell.Settings.Current.IncludeCursor,
            on => _shell.Settings.Update(s => s with { IncludeCursor = on })));

        quick.Children.Add(QuickSwitch($"{DelaySeconds} second delay",
            $"Wait {DelaySeconds} seconds before the shutter, " +
            $"so you can open a menu first",
            () => _shell.Settings.Current.QuickCapture.DelaySeconds > 0,
            on => _shell.Settings.Update(s => s with
            {
                QuickCapture = s.QuickCapture with
                {
                    DelaySeconds = on ? DelaySeconds : 0,
                },
            })));

        quick.Children.Add(BuildAudioSwitches());

        return quick;
    }

    // Recording-only audio switches. System sound is whatever the computer is playing;
    // microphone means the user's selected microphone, using Settings.MicrophoneDeviceId
    // ("System default" = null).
    //
    // Hidden in stills and scrolling modes and revealed the moment Video is chosen.
    private Control BuildAudioSwitches()
    {
        StackPanel section = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            IsVisible = _mode == BarMode.Video,
        };

        section.Children.Add(QuickSwitch("Record system sound",
            "Include whatever the computer is playing in the recording",
            () => _shell.Settings.Current.CaptureSystemAudio,
            on => _shell.Settings.Update(s => s with { CaptureSystemAudio = on })));

        section.Children.Add(QuickSwitch("Record microphone",
            "Include your voice from the selected microphone in the recording",
            () => _shell.Settings.Current.CaptureMicrophone,
            on => _shell.Settings.Update(s => s with { CaptureMicrophone = on })));

        section.Children.Add(BuildMicrophoneDevicePicker());

        // Kept so SelectMode can show or hide the section. Each rebuild replaces this reference
        // with the newest section.
        _audioSwitches = section;
        return section;
    }

    /// <summary>
    /// The microphone device picker.
    /// </summary>
    /// <remarks>
    /// Greyed when the enumeration delegate is not wired (unit tests) or no microphone
    /// is present. "System default" is index 0 and stores null so the default shifting
    /// is picked up on the next recording without another settings edit.
    /// </remarks>
    private Control BuildMicrophoneDevicePicker()
    {
        IReadOnlyList<Zenrenor.Core.Recording.AudioDevice> devices =
            _shell.EnumerateMicrophoneDevices?.Invoke()
            ?? Array.Empty<Zenrenor.Core.Recording.AudioDevice>();
        string? selectedId = _shell.Settings.Current.MicrophoneDeviceId;

        ComboBox combo = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 160,
            FontSize = 12,
        };
        List<string> options = ["System default"];
        options.AddRange(devices.Select(d => d.Name));
        combo.ItemsSource = options;
        // Index 0 is "System default" and stands for a null device id. A stored id that no longer
        // matches any device also falls back to 0 rather than selecting nothing.
        int selectedIndex = selectedId == null
            ? 0
            : devices.ToList().FindIndex(d => d.Id == selectedId) is var found and >= 0
                ? found + 1 : 0;
        combo.SelectedIndex = selectedIndex;
        // The picker stays disabled both when device enumeration is not wired up and when it finds
        // nothing, but the two cases get different spoken explanations.
        if (_shell.EnumerateMicrophoneDevices == null)
        {
            combo.IsEnabled = false;
            SetAccessibleName(combo, "Microphone device",
                "This build cannot see any microphones.");
        }
        else if (devices.Count == 0)
        {
            combo.IsEnabled = false;
            SetAccessibleName(combo, "Microphone device",
                "No microphone was found.");
        }
        else
        {
            SetAccessibleName(combo, "Microphone device",
                "Which microphone to record from.");
        }
        combo.SelectionChanged += (_, _) =>
        {
            // Index -1 (no selection) and 0 both store null; otherwise the index is shifted by one
            // past the default entry into the device list captured when the picker was built.
            string? chosen = combo.SelectedIndex <= 0
                ? null
                : devices[combo.SelectedIndex - 1].Id;
            _shell.Settings.Update(s => s with { MicrophoneDeviceId = chosen });
        };
        return combo;
    }

    /// <summary>
    /// One switch, labelled and with the thing it controls announcing itself correctly to
    /// assistive technology.
    /// </summary>
    /// <remarks>
    /// The switch is drawn as a track and a knob rather than a check mark.
    /// </remarks>
    private Control QuickSwitch(string label, string help,
        Func<bool> read, Action<bool> write)
    {
        TextBlock text = new()
        {
            Text = label,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Border knobDot = new()
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Border track = new()
        {
            Width = 34,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(2),
            Child = knobDot,
        };

        Grid content = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        content.Children.Add(text);
        content.Children.Add(track);
        Grid.SetColumn(text, 0);
        Grid.SetColumn(track, 1);

        Button button = new()
        {
            Content = content,
            Height = 28,
            Padding = new Thickness(8, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        // Repainted in place rather than rebuilt, so the clicked control keeps its identity
        // for assistive technology.
        void Paint()
        {
            bool on = read();
            track.Background = on ? _accent : _controlFill;
            knobDot.Background = on ? _onAccent : _textMuted;
            // The knob slides by alignment inside the padded track: left means off, right means
            // on.
            knobDot.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            text.Foreground = _text;
            SetAccessibleName(button, $"{label}: {(on ? "on" : "off")}", help);
        }

        button.Click += (_, _) =>
        {
            // The new value is computed from the stored setting, not from the switch's look. Paint
            // then re-reads it, so a refused write leaves the switch showing the real state.
            write(!read());
            Paint();
        };

        Paint();
        return button;
    }

    /// <summary>
    /// One large tile per primary mode, stacked in a narrow rail.
    /// </summary>
    /// <remarks>
    /// A narrow rail only ever costs vertical space; a wide row of mode tiles would
    /// widen the bar itself.
    /// </remarks>
    private Control BuildModeRail()
    {
        // The list is cleared because the rail is rebuilt with each panel layout; stale tiles
        // would otherwise be repainted forever.
        _modeTiles.Clear();

        StackPanel rail = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 8, 0),
        };

        // The four primary modes, in the same order as the View menu. Scrolling and
        // Video are always shown; a build that cannot do them shows the tile disabled
        // with a help text that says so.
        rail.Children.Add(BuildModeTile(BarMode.AllInOne, UiIcon.Capture, "All-in-One",
            "One grab that works out whether you meant a region, a window or the whole screen."));
        rail.Children.Add(BuildModeTile(BarMode.Image, UiIcon.Image, "Image",
            "A still capture."));
        rail.Children.Add(BuildModeTile(BarMode.Scrolling, UiIcon.Scrolling, "Scrolling",
            _shell.CaptureScrolling != null
                ? "Capture a page taller than the screen. Drag over the part that scrolls and it is followed to the bottom and stitched into one image."
                : "Scrolling capture is not available in this build."));
        rail.Children.Add(BuildModeTile(BarMode.Video, UiIcon.Record, "Video",
            _shell.StartRecording != null
                ? "Record the screen instead of taking a still."
                : "Recording is not available in this build."));

        PaintModeTiles();
        return rail;
    }

    private Control BuildModeTile(BarMode mode, UiIcon icon, string label, string help)
    {
        // A mode whose handler is missing still gets a tile, disabled. PaintModeTiles reads
        // IsEnabled back as "available".
        bool available = mode switch
        {
            BarMode.Scrolling => _shell.CaptureScrolling != null,
            BarMode.Video => _shell.StartRecording != null,
            _ => true,
        };

        Border glyphHost = new()
        {
            Width = 26,
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        TextBlock caption = new()
        {
            Text = label,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        };

        Button button = new()
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Children = { glyphHost, caption },
            },
            Width = 84,
            Height = 74,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(2),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = available,
        };
        SetAccessibleName(button, label + " mode", help);
        button.Click += (_, _) => SelectMode(mode);

        _modeTiles.Add((mode, button, glyphHost, caption));
        return button;
    }

    /// <summary>
    /// Paints every tile from one place, so a tile can never disagree with the mode the
    /// widget actually holds.
    /// </summary>
    private void PaintModeTiles()
    {
        foreach ((BarMode mode, Button button, Border glyphHost, TextBlock caption) in _modeTiles)
        {
            bool selected = mode == _mode;
            bool available = button.IsEnabled;

            button.Background = selected ? _accentSoft : _controlFill;
            button.BorderBrush = selected ? _accent : Brushes.Transparent;

            IBrush foreground = available
                ? (selected ? _text : _controlFillText)
                : _disabledText;
            caption.Foreground = foreground;
            glyphHost.Child = ToolIcons.For(IconFor(mode), 26, foreground);

            SetAccessibleName(button,
                selected ? $"{caption.Text} mode, selected" : $"{caption.Text} mode",
                AutomationProperties.GetHelpText(button) ?? string.Empty);
        }
    }

    private static UiIcon IconFor(BarMode mode) => mode switch
    {
        BarMode.Image => UiIcon.Image,
        BarMode.Scrolling => UiIcon.Scrolling,
        BarMode.Video => UiIcon.Record,
        _ => UiIcon.Capture,
    };

    private Control BuildMenuBar()
    {
        MenuItem Item(string header, Action run)
        {
            MenuItem item = new MenuItem { Header = header };
            item.Click += (_, _) => run();
            return item;
        }

        Button OverflowAction(string label, string help, Action run)
        {
            Button action = new()
            {
                Content = new TextBlock { Text = label, FontSize = 12 },
                Padding = new Thickness(8, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = _text,
            };
            SetAccessibleName(action, label, help);
            action.PointerEntered += (_, _) => action.Background = _controlFillHover;
            action.PointerExited += (_, _) => action.Background = Brushes.Transparent;
            action.Click += (_, _) => run();
            return action;
        }

        Menu menu = new()
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4),
        };

        // Propagate activation so a first click while the window is inactive
        // both activates and opens the menu.
        menu.AddHandler(PointerPressedEvent, (_, _) =>
        {
            // Tunnelling runs before the menu handles the press, so the window is active by the
            // time the dropdown opens.
            if (!IsActive) Activate();
        }, RoutingStrategies.Tunnel);

        MenuItem fileMenu = new() { Header = "File" };
        fileMenu.Items.Add(Item("Open the library", () => _shell.OpenGallery?.Invoke()));
        fileMenu.Items.Add(Item("Open the captures folder",
            () => _shell.Platform.OpenFolder(_shell.EffectiveStorageFolder)));
        fileMenu.Items.Add(new Separator());
        fileMenu.Items.Add(Item("Settings", OpenSettings));
        fileMenu.Items.Add(new Separator());
        fileMenu.Items.Add(Item("Hide the bar", () => _dock?.CollapseNow()));

        MenuItem editMenu = new() { Header = "Edit" };
        editMenu.Items.Add(Item("Open the last capture", OpenLastCapture));
        editMenu.Items.Add(Item("Copy the last capture", CopyLastCapture));

        MenuItem viewMenu = new() { Header = "View" };
        viewMenu.Items.Add(Item("All-in-One", () => SelectMode(BarMode.AllInOne)));
        viewMenu.Items.Add(Item("Image", () => SelectMode(BarMode.Image)));
        viewMenu.Items.Add(Item("Scrolling", () => SelectMode(BarMode.Scrolling)));
        viewMenu.Items.Add(Item("Video", () => SelectMode(BarMode.Video)));

        MenuItem windowsMenu = new() { Header = "Window" };
        windowsMenu.Items.Add(Item("Capture widget", Reveal));
        windowsMenu.Items.Add(Item("Editor", OpenTheEditor));
        windowsMenu.Items.Add(new Separator());
        windowsMenu.Items.Add(Item("Photograph every window (development)",
            () => _shell.DeveloperShot?.Invoke()));
        // The development entry is added and then removed again when no handler exists; it has to
        // stay the last item for RemoveAt to hit it.
        if (_shell.DeveloperShot == null)
            windowsMenu.Items.RemoveAt(windowsMenu.Items.Count - 1);

        MenuItem helpMenu = new() { Header = "Help" };
        helpMenu.Items.Add(Item("Keyboard shortcuts", OpenSettings));
        if (_shell.CheckForUpdate != null)
        {
            helpMenu.Items.Add(Item("Check for updates", () => _ = CheckForUpdateFromMenuAsync()));
        }
        helpMenu.Items.Add(Item("ScreenSnip " + Version, () => { }));

        menu.Items.Add(fileMenu);
        menu.Items.Add(editMenu);
        menu.Items.Add(viewMenu);
        menu.Items.Add(windowsMenu);
        menu.Items.Add(helpMenu);

        // The dock must not collapse while a menu is open.
        menu.Opened += (_, _) =>
        {
            CrashLog.Write("menu: Opened");
            if (_dock != null)
                _dock.MenuIsOpen = true;
        };
        menu.Closed += (_, _) =>
        {
            CrashLog.Write("menu: Closed");
            if (_dock != null)
                _dock.MenuIsOpen = false;
        };

        // Watching each top-level MenuItem's IsSubMenuOpen works no matter how the
        // pointer got there, and reports whether any of them is still open.
        MenuItem[] topLevelMenus = [fileMenu, editMenu, viewMenu, windowsMenu, helpMenu];
        foreach (MenuItem top in topLevelMenus)
        {
            top.PropertyChanged += (_, e) =>
            {
                if (e.Property != MenuItem.IsSubMenuOpenProperty) return;

                CrashLog.Write($"menu: IsSubMenuOpen changed on \"{top.Header}\" -> {top.IsSubMenuOpen}");

                if (_dock != null)
                    _dock.MenuIsOpen = topLevelMenus.Any(m => m.IsSubMenuOpen);
            };
        }

        // One button that offers a few commands at once, as an extra route beside the menus.
        Button moreButton = new()
        {
            Content = ToolIcons.For(UiIcon.More, 16, _textMuted),
            Width = 28,
            Height = 24,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Button overflow = moreButton;
        SetAccessibleName(overflow, "More commands",
            "A few less-frequently-used commands, as a shortcut: the captures folder, " +
            "keyboard shortcuts, checking for updates and the version number. " +
            "Everything on the menus above still has this too - this button is an extra route, not a replacement.");
        overflow.PointerEntered += (_, _) => overflow.Background = _controlFillHover;
        overflow.PointerExited += (_, _) => overflow.Background = Brushes.Transparent;

        // Propagate activation so a first click while the window is inactive
        // both activates and opens the flyout.
        overflow.AddHandler(PointerPressedEvent, (_, _) =>
        {
            if (!IsActive) Activate();
        }, RoutingStrategies.Tunnel);

        StackPanel panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            MinWidth = 220,
        };

        panel.Children.Add(OverflowAction("Open the captures folder",
            "Opens the folder your captures are saved to",
            () => _shell.Platform.OpenFolder(_shell.EffectiveStorageFolder)));
        panel.Children.Add(OverflowAction("Keyboard shortcuts",
            "Opens Settings to the keyboard shortcuts page",
            OpenSettings));
        panel.Children.Add(OverflowAction("Shrink to a strip",
            "Swaps this panel for a thin strip you can leave on screen. The chevron on it brings the panel back.",
            () => _shell.Settings.Update(current => current with { WidgetFace = "strip" })));
        if (_shell.CheckForUpdate != null)
        {
            panel.Children.Add(OverflowAction("Check for updates",
                "Asks the update feed whether a newer version is available",
                () => _ = CheckForUpdateFromMenuAsync()));
        }
        panel.Children.Add(OverflowAction("ScreenSnip " + Version,
            "The version of ScreenSnip you are running",
            () => { }));

        Flyout overflowMenu = new()
        {
            Content = new Border
            {
                Background = _surfaceRaised,
                BorderBrush = _border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4),
                Child = panel,
                BoxShadow = Tokens.PopoverShadow,
            },
            Placement = PlacementMode.BottomEdgeAlignedRight,
            ShowMode = FlyoutShowMode.Standard,
        };
        FlyoutBase.SetAttachedFlyout(overflow, overflowMenu);
        overflow.Click += (_, _) => FlyoutBase.ShowAttachedFlyout(overflow);

        Button closeBtn = new()
        {
            Classes = { "close" },
            Content = new TextBlock { Text = "✕", FontSize = 12 },
            Width = 28,
            Height = 24,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Hides completely rather than shrinking to the strip.
        SetAccessibleName(closeBtn, "Close the widget",
            "Hides it completely. The ScreenSnip icon in the notification area brings it back, and your shortcut keys keep working while it is closed.");
        closeBtn.Click += (_, _) => HideCompletely();

        Grid topRow = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        topRow.Children.Add(menu);
        topRow.Children.Add(overflow);
        // After the row's stretching column, so these two sit at the right edge.
        topRow.Children.Add(closeBtn);
        Grid.SetColumn(menu, 0);
        Grid.SetColumn(overflow, 2);
        Grid.SetColumn(closeBtn, 3);

        return topRow;
    }

    /// <summary>Hides the widget until the tray icon or the shortcut brings it back.</summary>
    public void HideCompletely()
    {
        Hide();
        // Set after hiding, so callers that check HiddenByUser see the user's choice rather than a
        // recording hide.
        HiddenByUser = true;
    }

    /// <summary>
    /// Whether the user closed the widget, as opposed to it being taken off the screen
    /// for something else such as a recording.
    /// </summary>
    public bool HiddenByUser { get; private set; }

    #endregion

    /// <summary>
    /// Takes the widget off screen for the length of a recording, and says whether it
    /// was there to begin with.
    /// </summary>
    /// <remarks>
    /// Kept apart from <see cref="ToggleVisibility"/> so that finishing a recording can
    /// put back exactly what was there before, rather than also showing a widget
    /// somebody had closed on purpose.
    /// </remarks>
    public bool HideForRecording()
    {
        // Returns whether the widget was visible so RestoreAfterRecording shows it only in that
        // case, and never un-hides a bar the user closed.
        bool wasVisible = IsVisible;
        if (wasVisible) Hide();
        return wasVisible;
    }

    public void RestoreAfterRecording(bool wasVisible)
    {
        if (wasVisible) RestoreAfterCapture();
    }

    public void ToggleVisibility()
    {
        if (IsVisible)
            HideCompletely();
        else
        {
            Reveal();
            // Cleared only after Reveal, so showing again through this toggle clears the
            // closed-by-user state.
            HiddenByUser = false;
        }
    }

    /// <summary>Set once the window has been closed for good.</summary>
    public bool IsGone { get; private set; }

    private static string Version
    {
        get
        {
            System.Reflection.AssemblyName name = System.Reflection.Assembly
                .GetExecutingAssembly().GetName();

            // Three components: the product version is shown as three numbers.
            return name.Version?.ToString(3) ?? "";
        }
    }

    private async Task CheckForUpdateFromMenuAsync()
    {
        Func<System.Threading.CancellationToken, Task<UpdateCheckStatus>>? check = _shell.CheckForUpdate;
        if (check == null) return;

        SetStatus("Checking for updates...");
        try
        {
            // No cancellation is offered from the menu; the check runs to completion or throws.
            UpdateCheckStatus outcome = await check(System.Threading.CancellationToken.None);
            SetStatus(outcome.Message);
        }
        catch (Exception ex)
        {
            SetStatus("Could not check for updates: " + ex.Message);
        }
    }

    private void OpenTheEditor()
    {
        // The editor is one route for every image.
        try
        {
            string? recorded = _shell.LastCapturePath;
            // The editor is opened on the last capture only when the file still exists and an
            // editor handler is wired; otherwise it opens empty.
            if (recorded != null && File.Exists(recorded) && _shell.OpenInEditor != null)
            {
                _shell.OpenInEditor(recorded);
                return;
            }
            EditorLauncher.OpenHome();
        }
        catch (Exception ex)
        {
            SetStatus("Could not open the editor: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens the most recent capture in the editor, or in the default image viewer
    /// when this build has no editor.
    /// </summary>
    private void OpenLastCapture()
    {
        string? file = _shell.LastCapturePath;
        if (file == null)
        {
            SetStatus("Nothing captured yet, so there is nothing to open.");
            return;
        }
        if (_shell.OpenInEditor != null)
        {
            _shell.OpenInEditor(file);
            return;
        }
        _shell.Platform.OpenFile(file);
        SetStatus("This build has no editor, " +
            "so that capture opened in your default image viewer.");
    }

    /// <summary>
    /// Copies the most recent capture back onto the clipboard.
    /// </summary>
    /// <remarks>
    /// The clipboard is commonly overwritten soon after a capture, so a later
    /// deliberate copy puts the capture back.
    /// </remarks>
    private void CopyLastCapture()
    {
        string? file = _shell.LastCapturePath;
        if (file == null)
        {
            SetStatus("Nothing captured yet, so there is nothing to copy.");
            return;
        }

        try
        {
            using SKBitmap? bitmap = SKBitmap.Decode(file);
            if (bitmap == null)
            {
                SetStatus("That capture could not be read back from disk.");
                return;
            }

            IClipboardService? clipboard = _shell.Clipboard;
            if (clipboard == null)
            {
                SetStatus("This build has no clipboard support.");
                return;
            }

            ClipboardResult result = clipboard.SetImage(bitmap, file);
            SetStatus(result.Success
                ? "Copied the last capture to the clipboard."
                : "Could not copy that capture: " + result.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus("Could not copy that capture: " + ex.Message);
        }
    }

    /// <summary>
    /// Starts or stops a timelapse from the widget.
    /// </summary>
    private Control BuildTimelapseLink()
    {
        bool available = _shell.Timelapse != null;

        Button button = new()
        {
            Content = new TextBlock { Text = "Timelapse", FontSize = 12 },
            Padding = new Thickness(8, 0),
            Height = 26,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = available ? _textMuted : _disabledText,
            IsEnabled = available,
        };

        SetAccessibleName(button, "Timelapse", available
            ? "Take a capture every few seconds until you stop it."
            : "Timelapse is not available in this build.");

        button.Click += (_, _) =>
        {
            var timelapse = _shell.Timelapse;
            if (timelapse == null)
            {
                return;
            }

            if (timelapse.IsRunning)
            {
                timelapse.Stop();
                SetStatus("Timelapse stopped.");
            }
            else
            {
                timelapse.Start(_shell.Settings.Current.Timelapse.ToOptions());
                SetStatus("Timelapse running.");
            }
        };

        return button;
    }

    /// <summary>
    /// True unless the user turned this shortcut off in Settings.
    /// </summary>
    /// <remarks>
    /// No binder at all counts as available. "There are no managed shortcuts" and
    /// "we could not register any" are different things, and only the second one is
    /// worth a label.
    /// </remarks>
    private bool IsActuallyBound(string actionId)
    {
        ShortcutBinder? binder = _shell.Shortcuts;
        // With no binder, or one that cannot register shortcuts, every shortcut counts as bound,
        // so the real hotkey is still shown.
        if (binder == null || !binder.IsAvailable) return true;

        BoundShortcut? binding = binder.Bound.FirstOrDefault(b => b.Id == actionId);
        // A preset with no entry in the binder also counts as bound; only an explicit inactive
        // entry hides the hotkey.
        return binding == null || binding.IsActive;
    }

    // Keeps registration's own "+" separator, spaced out for reading.
    private static string Humanise(string shortcut) =>
        shortcut
            .Replace("PrintScreen", "Print Screen", StringComparison.Ordinal)
            .Replace("PageUp", "Page Up", StringComparison.Ordinal)
            .Replace("PageDown", "Page Down", StringComparison.Ordinal)
            .Replace("+", " + ", StringComparison.Ordinal)
            .Replace("  ", " ", StringComparison.Ordinal);

    private void SelectMode(BarMode mode)
    {
        _mode = mode;

        // Repaints only the tiles, rather than rebuilding the rail: a rebuild would leave
        // the clicked button discarded, and assistive technology reads that as nothing
        // having been selected at all.
        PaintModeTiles();
        PaintCaptureButton();

        // The system-sound / microphone switches only mean something while recording,
        // so they are revealed on Video and hidden on the stills and scrolling modes.
        if (_audioSwitches != null)
            _audioSwitches.IsVisible = mode == BarMode.Video;
    }

    private Control BuildFooter()
    {
        Button presets = new()
        {
            Content = new TextBlock { Text = "Presets", FontSize = 12 },
            Padding = new Thickness(8, 0),
            Height = 26,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = _textMuted,
        };
        SetAccessibleName(presets, "Presets", "Add, edit and reorder the presets on this bar.");
        presets.Click += (_, _) => OpenSettings();

        // Right-aligned in the footer's last column.
        Button editorButton = new()
        {
            Content = new TextBlock { Text = "Open the editor", FontSize = 12 },
            Padding = new Thickness(8, 0),
            Height = 26,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = _textMuted,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        SetAccessibleName(editorButton, "Open the editor",
            "Opens the editor on your most recent capture.");
        editorButton.Click += (_, _) => OpenLastCapture();

        StackPanel leftActions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        leftActions.Children.Add(presets);
        leftActions.Children.Add(BuildTimelapseLink());
        leftActions.Children.Add(_lastCapture);

        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.HorizontalAlignment = HorizontalAlignment.Center;

        // Three-column stretching grid, so the status message stays horizontally
        // centred when the last-capture chip appears or disappears.
        Grid footerRow = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        footerRow.Children.Add(leftActions);
        footerRow.Children.Add(_status);
        footerRow.Children.Add(editorButton);
        Grid.SetColumn(leftActions, 0);
        Grid.SetColumn(_status, 1);
        Grid.SetColumn(editorButton, 2);

        return new Border
        {
            BorderBrush = _border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 8, 0, 0),
            Child = footerRow,
        };
    }

    private Control BuildPanelLayout()
    {
        StackPanel preferenceColumn = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
        };

        // The preset chips
        preferenceColumn.Children.Add(GroupLabel(ModeChipsName));
        preferenceColumn.Children.Add(_modeChips);

        // Where the image goes, two independent switches
        preferenceColumn.Children.Add(GroupLabel("Where it goes"));
        preferenceColumn.Children.Add(BuildStorageAssurance());
        preferenceColumn.Children.Add(BuildDestinationSwitches());

        Control quickCaptureColumn = BuildQuickSwitches();

        // One card holds both groups of settings.
        Border settingsCard = new Border
        {
            Background = _surfaceRaised,
            BorderBrush = _border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 12),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 12,
                Children =
                {
                    preferenceColumn,
                    quickCaptureColumn,
                },
            },
        };

        // Modes on a narrow rail down the left edge; the settings card fills the rest.
        Grid modeAndSettings = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        modeAndSettings.Children.Add(BuildModeRail());
        modeAndSettings.Children.Add(settingsCard);
        // The rail has no local variable, so its column is set through its index in the children
        // list.
        Grid.SetColumn(modeAndSettings.Children[0], 0);
        Grid.SetColumn(settingsCard, 1);

        // The capture controls sit in a column to the right of the settings.
        Grid bottomRow = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        bottomRow.Children.Add(modeAndSettings);
        bottomRow.Children.Add(BuildCaptureWithShortcut());
        Grid.SetColumn(modeAndSettings, 0);
        Grid.SetColumn(bottomRow.Children[1], 1);

        StackPanel panel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 16,
        };
        panel.Children.Add(BuildMenuBar());
        panel.Children.Add(BuildCaptureHeading());

        // Only when a screen-recording probe has actually reported a denial.
        if (_shell.ScreenRecording.Status == ScreenRecordingPermissionStatus.Denied)
        {
            panel.Children.Add(BuildScreenRecordingBanner());
        }

        panel.Children.Add(bottomRow);
        panel.Children.Add(BuildFooter());
        return panel;
    }

    /// <summary>
    /// The product name and tagline, with the Library and Settings buttons beside them.
    /// </summary>
    private Control BuildCaptureHeading()
    {
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };

        Controls column = grid.Children;

        StackPanel text = new StackPanel
        {
            Spacing = 4,
        };
        text.Children.Add(new TextBlock
        {
            Text = "ScreenSnip",
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = _text,
        });
        text.Children.Add(new TextBlock
        {
            Text = "Capture, then make it clear.",
            FontSize = 12,
            Foreground = _textMuted,
        });
        column.Add(text);

        Button Navigation(string label, Action action)
        {
            Button button = new()
            {
                Content = label,
                Height = 40,
                Padding = new Thickness(12, 8),
                Background = _surfaceRaised,
                Foreground = _text,
                BorderBrush = _border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
            };

            SetAccessibleName(
                button,
                label,
                label == "Library" ? "Find and open your captures" : "Change ScreenSnip preferences");
            button.Click += (_, _) => action();
            return button;
        }

        StackPanel navigation = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        navigation.Children.Add(Navigation("Library", () => _shell.OpenGallery?.Invoke()));
        navigation.Children.Add(Navigation("Settings", OpenSettings));

        Grid.SetColumn(navigation, 1);
        column.Add(navigation);

        return grid;
    }

    private Border BuildFullContent()
    {
        Border border = new Border
        {
            Background = _surface,
            BorderBrush = _border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12),
            BoxShadow = Tokens.PopoverShadow,
            Child = BuildFaceLayout(),
        };

        // Drag by any part of the card that isn't one of the buttons. The menu is the
        // exception: a menu title click opens its dropdown, and starting a move drag there
        // would keep the dropdown from behaving.
        border.PointerPressed += (_, e) =>
        {
            // Only the left button starts a move. Right clicks and other buttons pass through.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            // Presses inside a menu item must reach the menu: BeginMoveDrag captures the pointer
            // and would stop the dropdown from opening.
            if (e.Source is Avalonia.Visual source &&
                source.FindAncestorOfType<MenuItem>(includeSelf: true) != null)
                return;

            BeginMoveDrag(e);
        };

        return border;
    }

    /// <summary>
    /// Which of the widget faces to draw.
    /// </summary>
    public string Face => Zenrenor.App.Settings.WidgetFaces.Normalise(_shell.Settings.Current.WidgetFace);

    /// <summary>
    /// Whether the preset chips select what Capture will take, rather than
    /// taking a shot on their own.
    /// </summary>
    private bool ChipsChooseRatherThanShoot => Face != "buttons";

    /// <summary>
    /// The preset currently set on this widget, for scenario tooling to read.
    /// </summary>
    internal string ArmedPresetId => PrimaryPreset().Id;

    private Control BuildFaceLayout()
    {
        // Recorded before building, so a settings change during the build does not trigger a
        // second rebuild.
        _builtFace = Face;

        // The shared controls are detached from whichever layout held them before, so
        // they can be put into the new one.
        Detach(_status);
        Detach(_modeChips);
        Detach(_lastCapture);
        Detach(_audioSwitches);
        Detach(_shortcutLabel);

        // Rebuilt every time, so the chips reflect the face they are drawn in.
        BuildChips();

        return Face switch
        {
            "strip" => BuildStripLayout(),
            _ => BuildPanelLayout(),
        };
    }

    /// <summary>
    /// Rebuilds the card's content when the face setting has changed.
    /// </summary>
    private void RefreshFace()
    {
        // A rebuild happens only when the normalised face differs from the one last built; other
        // settings changes never rebuild the card.
        if (_builtFace == Face) return;

        _builtFace = Face;
        _full.Child = BuildFaceLayout();
    }

    // A control belongs to at most one container, and has to be taken out before it
    // can go somewhere else.
    private static void Detach(Control? control)
    {
        if (control?.Parent is not { } parent)
            return;

        switch (parent)
        {
            // Panel children are removed from the collection; single-child hosts are cleared only
            // if they still hold this control.
            case Panel panel: panel.Children.Remove(control); break;
            case Border border when border.Child == control: border.Child = null; break;
            case ContentControl content when content.Content == control: content.Content = null; break;
            default:
                // The default branch covers decorators that are not Borders. Any other parent type
                // is left as it is.
                if (parent is Decorator decorator && decorator.Child == control)
                    decorator.Child = null;
                break;
        }
    }

    /// <summary>
    /// The strip: preset chips, quick switches, status and a Capture button side by side,
    /// with a chevron back to the full panel.
    /// </summary>
    private Control BuildStripLayout()
    {
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(_modeChips);

        Button run = new Button
        {
            Content = "Capture",
            Classes = { "primary" },
            Padding = new Thickness(16, 8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(run, "Capture");
        // The strip's Capture button takes the quick preset even in Video or Scrolling mode; only
        // the round button looks at the mode.
        run.Click += async (_, _) => await CaptureAsync(QuickPreset());

        Button back = new Button
        {
            Content = "⌄",
            Padding = new Thickness(8, 4),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
        };
        AutomationProperties.SetName(back, "Show the full panel");
        ToolTip.SetTip(back, "Show the full panel");
        back.Click += (_, _) => _shell.Settings.Update(s => s with { WidgetFace = "buttons" });

        // Where captures go, reachable from the face people actually see.
        TextBlock note = new()
        {
            Text = "Stays on this computer.",
            FontSize = 11,
            Foreground = _textMuted,
            VerticalAlignment = VerticalAlignment.Center,
        };

        StackPanel column = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        column.Children.Add(row);
        column.Children.Add(Divider());
        column.Children.Add(BuildQuickSwitches());
        column.Children.Add(Divider());
        column.Children.Add(_status);
        column.Children.Add(note);
        column.Children.Add(run);
        column.Children.Add(back);
        return column;
    }

    private Control BuildScreenRecordingBanner()
    {
        TextBlock message = new()
        {
            Text = "macOS is not letting ScreenSnip see your screen, so captures cannot work. " +
                   "Turn ScreenSnip on under Screen Recording, then quit and reopen it.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _text,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Button open = new Button
        {
            Content = new TextBlock { Text = "Open System Settings", FontSize = 12 },
            VerticalAlignment = VerticalAlignment.Center,
        };

        AutomationProperties.SetName(open, "Open System Settings");
        open.Click += (_, _) =>
        {
            PlatformActionResult result = _shell.Platform.OpenScreenRecordingSettings();
            if (!result.Success)
            {
                message.Text = result.Message;
            }
        };

        Border banner = new Border
        {
            Background = _surfaceRaised,
            BorderBrush = Tokens.DangerBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            },
        };

        // The cast is safe because the Child was created as a Grid just above.
        Grid grid = (Grid)banner.Child;
        grid.Children.Add(message);
        grid.Children.Add(open);
        Grid.SetColumn(message, 0);
        Grid.SetColumn(open, 1);
        open.Margin = new Thickness(8, 0, 0, 0);

        return banner;
    }

    /// <summary>
    /// A thin rule between two groups of controls in the strip.
    /// </summary>
    private Border Divider() => new Border
    {
        Width = 1,
        Background = _border,
        Margin = new Thickness(2, 4),
        VerticalAlignment = VerticalAlignment.Stretch,
    };

    private Border BuildSliver()
    {
        Border sliver = new Border
        {
            Background = _surface,
            BorderBrush = _accent,
            BorderThickness = new Thickness(0, 2, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 4, 4),
        };
        AutomationProperties.SetName(sliver,
            "ScreenSnip, hidden. Move the pointer here to open it.");
        return sliver;
    }

    private Control BuildRoundCaptureButton()
    {
        TextBlock caption = new()
        {
            Text = "Capture",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = _onAccent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Button button = new()
        {
            Classes = { "primary" },
            Content = caption,
            Width = 96,
            Height = 96,
            CornerRadius = new CornerRadius(48),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // The caption is repainted with the mode (see PaintCaptureButton), but the
        // button itself is built once.
        _captureCaption = caption;
        _captureButton = button;
        PaintCaptureButton();

        button.Click += async (_, _) =>
        {
            if (_mode == BarMode.Video)
            {
                // With no recording handler attached, the click does nothing, even though the
                // button may be enabled.
                if (StartFullScreenRecording is { } start)
                    await start();
                return;
            }
            if (_mode == BarMode.Scrolling)
            {
                await CaptureScrollingAsync();
                return;
            }
            await CaptureAsync(QuickPreset());
        };

        // A Border around the button carries the round shadow.
        Border shape = new()
        {
            Width = 96,
            Height = 96,
            CornerRadius = new CornerRadius(48),
            BoxShadow = Tokens.CardShadow,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = button,
        };

        StackPanel column = new()
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        column.Children.Add(shape);

        return column;
    }

    private Control BuildCaptureWithShortcut()
    {
        // A flat link-style button: its only job is opening Settings.
        Button shortcutButton = new()
        {
            Padding = new Thickness(4, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };

        // _shortcutLabel holds the shortcut text; PaintCaptureButton writes it in place
        // without rebuilding any of the controls below.
        _shortcutButton = shortcutButton;
        SetAccessibleName(_shortcutButton, "Change the capture shortcut");
        ToolTip.SetTip(_shortcutButton, "Click to change the capture shortcut");

        _shortcutButton.Content = _shortcutLabel;

        _shortcutButton.Click += (_, _) => OpenSettings();

        // Painted at the same time as the button is built, so this description cannot
        // be left behind a control that has since changed meaning.
        RefreshShortcutLabel();

        StackPanel row = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 12, 0),
        };
        row.Children.Add(BuildRoundCaptureButton());
        row.Children.Add(_shortcutButton);
        row.Children.Add(BuildEditorButton());

        return row;
    }

    private void RefreshShortcutLabel() => PaintCaptureButton();

    private Control BuildEditorButton()
    {
        Button button = BuildBigButton(UiIcon.Editor, "Editor", _controlFill, _controlFillText);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        SetAccessibleName(button, "Editor");
        ToolTip.SetTip(button, "Open the editor. Opens empty if you have not captured anything yet.");
        button.Click += (_, _) =>
        {
            try
            {
                string? recorded = _shell.LastCapturePath;
                if (recorded != null && File.Exists(recorded))
                {
                    EditorLauncher.Open(recorded, null);
                    return;
                }
                EditorLauncher.OpenHome();
            }
            catch (Exception ex)
            {
                SetStatus("Could not open the editor: " + ex.Message);
            }
        };
        return button;
    }

    /// <summary>
    /// An icon over a bold label, as one button; the content is hidden from assistive
    /// technology because the button carries the name.
    /// </summary>
    private static Button BuildBigButton(UiIcon icon, string label, IBrush background, IBrush foreground)
    {
        Border iconHost = new()
        {
            Width = 26,
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = ToolIcons.For(icon, 26, foreground),
        };

        TextBlock caption = new()
        {
            Text = label,
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Foreground = foreground,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        StackPanel content = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { iconHost, caption },
        };
        // The content is raw so a screen reader announces the button's own name once, not the
        // caption text again.
        AutomationProperties.SetAccessibilityView(content, AccessibilityView.Raw);

        return new Button
        {
            Content = content,
            Width = 76,
            Height = 60,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Background = background,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
    }

    /// <summary>
    /// The most recent capture's name, which can be dragged into another application
    /// or double-clicked to open.
    /// </summary>
    private Border BuildLastCaptureChip()
    {
        Border chip = new()
        {
            Background = _controlFill,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Child = _lastCaptureLabel,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        AutomationProperties.SetName(chip, "Most recent capture. Drag this into another application.");
        ToolTip.SetTip(chip, "Drag into any application, or click to open");

        // The path is read at drag time, so dragging always offers the newest capture.
        DragOut.Enable(chip, () => _shell.LastCapturePath, SetStatus);

        chip.DoubleTapped += (_, _) =>
        {
            string? path = _shell.LastCapturePath;
            if (path != null)
                _shell.Platform.OpenFile(path);
        };

        return chip;
    }

    /// <summary>
    /// Where the captures are saved, and whether they stay on this computer.
    /// </summary>
    private Control BuildStorageAssurance()
    {
        // Two lines: the folder itself, and the promise about where it lives.
        TextBlock folder = new()
        {
            FontSize = 12,
            Foreground = _text,
            MaxWidth = 416,
            TextWrapping = TextWrapping.Wrap,
        };
        TextBlock promise = new()
        {
            FontSize = 11,
            MaxWidth = 416,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Tokens.Good),
            Margin = new Thickness(0, 2, 0, 0),
        };

        void Refresh()
        {
            string state = _shell.EffectiveStorageFolder;
            folder.Text = state;
            ToolTip.SetTip(folder, state);

            CaptureLocationPromise promised = CaptureLocationAssurance.For(state);
            promise.Text = promised.Promise;
            promise.Foreground = promised.StaysOnThisComputer
                ? new SolidColorBrush(Tokens.Good)
                : new SolidColorBrush(Tokens.Warn);
        }

        Refresh();
        // This subscription is never removed, and a new one is added each time the panel layout is
        // rebuilt. The Refresh of a discarded layout still runs against its own detached text
        // blocks.
        _shell.Settings.Changed += (_, _) => Dispatcher.UIThread.Post(Refresh);

        Button section = new()
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Children = { folder, promise },
            },
            Background = _surface,
            BorderBrush = _border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        section.Click += (_, _) =>
            _shell.Platform.OpenFolder(_shell.EffectiveStorageFolder);

        AutomationProperties.SetName(section, "Where captures are saved");
        AutomationProperties.SetHelpText(section,
            "Opens the folder captures are saved into. " +
            "Nothing is ever uploaded.");

        return section;
    }

    // A capture has to go somewhere. These two say where, and at least one of them
    // stays on - turning the last one off is refused, with a note saying why.
    private Control BuildDestinationSwitches()
    {
        StackPanel column = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
        };

        TextBlock refusal = new()
        {
            Text = "A capture has to be kept somewhere, so one of these two stays on.",
            FontSize = 11,
            Foreground = _textMuted,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 260,
            IsVisible = false,
        };
        _keepingRefusal = refusal;

        column.Children.Add(QuickSwitch(
            "Save it to my folder",
            "Write every capture into the capture folder. Nothing is ever uploaded.",
            () => _shell.Settings.Current.QuickCapture.SaveToFolder,
            on => SetKeepingSwitch(on, saveToFolder: true)));

        column.Children.Add(QuickSwitch(
            "Copy it to the clipboard",
            "Put every capture on the clipboard, ready to paste.",
            () => _shell.Settings.Current.QuickCapture.CopyToClipboard,
            on => SetKeepingSwitch(on, saveToFolder: false)));

        column.Children.Add(refusal);
        return column;
    }

    /// <summary>
    /// Sets one of the two keep-somewhere switches, refusing to leave both off.
    /// </summary>
    private void SetKeepingSwitch(bool on, bool saveToFolder)
    {
        QuickCaptureSettings before = _shell.Settings.Current.QuickCapture;
        QuickCaptureSettings next = saveToFolder
            ? before with { SaveToFolder = on }
            : before with { CopyToClipboard = on };

        // The proposed settings are checked before being saved. If the change would leave both
        // destinations off, nothing is written, and QuickSwitch's repaint then shows the switch
        // unchanged.
        if (!next.KeepsTheCaptureSomewhere)
        {
            if (_keepingRefusal != null)
                _keepingRefusal.IsVisible = true;
            return;
        }

        // Any successful change hides the refusal note again, including turning a switch back on.
        if (_keepingRefusal != null)
            _keepingRefusal.IsVisible = false;
        _shell.Settings.Update(s => s with { QuickCapture = next });
    }

    internal void SetKeepingSwitchForTest(bool on, bool saveToFolder) =>
        SetKeepingSwitch(on, saveToFolder);

    /// <summary>
    /// The preset the Capture button takes, with the user's quick-capture preferences
    /// applied.
    /// </summary>
    private CapturePreset QuickPreset()
    {
        AppSettings settings = _shell.Settings.Current;
        return ApplyEditorReturn(
            settings.QuickCapture.ApplyTo(PrimaryPreset(), settings.IncludeCursor));
    }

    internal CapturePreset QuickPresetForTest() => QuickPreset();

    /// <summary>
    /// Routes the next capture back into an editor that already holds a picture.
    ///
    /// <para>The editor's working area has no Capture button of its own, so the bar is
    /// the only way to take another shot - and a capture that simply replaced the open
    /// picture would throw away whatever had been drawn on it.</para>
    /// </summary>
    public void ExpectCaptureForEditor(EditorWindow editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        _returnToEditor = new WeakReference<EditorWindow>(editor);
    }

    /// <summary>
    /// Takes the expectation and forgets it, so one capture cannot be delivered twice.
    /// </summary>
    internal EditorWindow? TakePendingEditor()
    {
        WeakReference<EditorWindow>? reference = _returnToEditor;
        // Cleared before the target is checked, so an expectation is used at most once even when
        // the editor is gone or hidden.
        _returnToEditor = null;
        if (reference is null) return null;

        EditorWindow? editor;
        // The reference is weak, so a closed editor can be collected. A hidden editor also counts
        // as not waiting.
        return reference.TryGetTarget(out editor) && editor.IsVisible ? editor : null;
    }

    /// <summary>
    /// Adds the editor destination to a preset while an editor is waiting for a capture.
    /// </summary>
    /// <remarks>
    /// Presets that pin the capture to the screen or read its text keep their own
    /// destination and are not redirected.
    /// </remarks>
    private CapturePreset ApplyEditorReturn(CapturePreset preset)
    {
        // Adding the Editor destination depends only on a pending editor reference. Whether that
        // editor is still alive is checked later, in TakePendingEditor.
        if (_returnToEditor is null) return preset;

        // Pin-to-screen and text-reading presets are left alone; they keep their own destination
        // and are not redirected to the editor.
        if (preset.Destination.HasFlag(CaptureDestination.PinScreen) ||
            preset.Destination.HasFlag(CaptureDestination.Ocr))
            return preset;

        // Editor is OR-ed into the destination flags, so saving and clipboard destinations still
        // apply alongside it.
        return preset with { Destination = preset.Destination | CaptureDestination.Editor };
    }

    /// <summary>
    /// Takes a capture using the user's current preferences, not the preset's own
    /// constants.
    /// </summary>
    public Task CaptureWithPreferences(CapturePreset preset)
    {
        // A capture taken from a chip is never routed to a waiting editor. The pending editor is
        // forgotten, so it does not catch a later capture either.
        _returnToEditor = null;
        AppSettings settings = _shell.Settings.Current;
        return CaptureAsync(
            settings.QuickCapture.ApplyTo(preset, settings.IncludeCursor));
    }

    /// <summary>
    /// A section heading in the widget: small, muted, above the controls it names.
    /// </summary>
    private Control GroupLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = _textMuted,
            Margin = new Thickness(0, 4, 0, 0),
        };
    }

    #region Capture bar (shape chips + Editor + Capture)

    /// <summary>
    /// Builds one chip per preset shown on the bar.
    /// </summary>
    /// <remarks>
    /// On "buttons" each chip shoots on click. On any other face a chip only ARMS its
    /// preset, and the separate Capture button is what actually fires
    /// <see cref="ArmedPresetId"/>.
    /// </remarks>
    private void BuildChips()
    {
        _modeChips.Children.Clear();
        _chipVisuals.Clear();

        // On any face other than "buttons", chips arm a preset instead of shooting, and the
        // selection highlight is drawn. On "buttons" no chip is ever highlighted.
        bool strip = ChipsChooseRatherThanShoot;
        // Highlights the armed preset, or the one the Capture button would fall back to.
        string selected = _armedPresetId ?? PrimaryPreset().Id;

        foreach (CapturePreset preset in _shell.Presets.Where(p => p.ShowOnBar))
        {
            (UiIcon icon, bool mappedMode) = Classify(preset);
            // Presets that Classify marks as mapped get no chip. These are the region-style
            // presets with no Ocr, PinScreen or Editor destination, plus any mode not listed.
            if (mappedMode)
                continue;

            // The hotkey is part of the accessible name, so it can be discovered.
            CapturePreset captured = preset;
            // Example: a preset "Region to folder" with a hotkey is named "Region to folder  (…)"
            // with the hotkey's text. Without a hotkey, the name stands alone.
            string keys = preset.Hotkey is { } h && !h.IsEmpty ? $"{preset.Name}  ({h})" : preset.Name;
            string accessible = strip ? $"Point the Capture button at: {keys}" : keys;

            ChipVisual visual = BuildChipButton(ShortName(preset.Name), accessible);
            visual.Button.PointerEntered += (_, _) => visual.Button.Background = _controlFillHover;
            visual.Button.PointerExited += (_, _) => visual.Button.Background = _controlFill;
            if (strip)
                visual.Button.Click += (_, _) => ArmPreset(captured);
            else
                visual.Button.Click += async (_, _) => await CaptureWithPreferences(captured);

            _modeChips.Children.Add(visual.Button);
            _chipVisuals.Add((captured.Id, visual, icon));
            PaintChip(visual, icon, strip && captured.Id == selected);
        }
    }

    /// <summary>
    /// Sets what Capture will take, without taking a shot.
    /// </summary>
    private void ArmPreset(CapturePreset preset)
    {
        // The armed id survives chip rebuilds and settings changes. PrimaryPreset ignores it if
        // that preset disappears.
        _armedPresetId = preset.Id;

        foreach ((string id, ChipVisual visual, UiIcon icon) in _chipVisuals)
        {
            PaintChip(visual, icon, id == preset.Id);
        }

        SetStatus("Capture will take: " + preset.Name);
    }

    /// <summary>
    /// A chip is an icon with the preset's name under it and a hairline beneath that.
    /// </summary>
    private ChipVisual BuildChipButton(string label, string accessibleName)
    {
        Border iconHost = new()
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        TextBlock labelText = new()
        {
            Text = label,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // The hairline. A Border rather than underscore glyphs, which do odd things
        // with descenders.
        Border underline = new()
        {
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Margin = new Thickness(8, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = Brushes.Transparent,
        };

        // Two rows: the icon over the name.
        StackPanel content = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(iconHost);
        content.Children.Add(labelText);
        Panel stack = new();
        stack.Children.Add(content);
        stack.Children.Add(underline);

        // The glyph and label are decoration of what the chip is named, not separate
        // controls for assistive technology to stop on.
        AutomationProperties.SetAccessibilityView(stack, AccessibilityView.Raw);

        Button button = new()
        {
            Content = stack,
            Height = 40,
            Padding = new Thickness(8, 0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Background = _controlFill,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        SetAccessibleName(button, accessibleName);

        return new ChipVisual
        {
            Button = button,
            IconHost = iconHost,
            Label = labelText,
            Underline = underline,
        };
    }

    /// <summary>
    /// Recolours one chip in place - called for every chip on every selection
    /// change, rather than the whole list being rebuilt.
    /// </summary>
    private void PaintChip(ChipVisual visual, UiIcon icon, bool selected)
    {
        IBrush foreground = selected ? _accent : _controlFillText;
        visual.Button.Background = selected ? _accentSoft : _controlFill;
        visual.Underline.Background = selected ? _accent : Brushes.Transparent;
        visual.Label.Foreground = foreground;
        visual.IconHost.Child = ToolIcons.For(icon, 16, foreground);
    }

    /// <summary>
    /// Which toolbar icon a preset chip uses.
    /// </summary>
    /// <remarks>
    /// Mode is the primary classifier; region-shaped presets are told apart by their
    /// destination. <c>MappedMode</c> marks the presets a chip is not drawn for.
    /// </remarks>
    private static (UiIcon Icon, bool MappedMode) Classify(CapturePreset preset)
    {
        // Order matters: the Ocr guard is tested before PinScreen and Editor. A region preset
        // carrying more than one of these flags shows the text icon.
        return preset.Mode switch
        {
            CaptureMode.ActiveWindow or CaptureMode.SpecificWindow or CaptureMode.WindowPicker
                => (UiIcon.Window, false),
            CaptureMode.FullScreen or CaptureMode.SpecificScreen
                => (UiIcon.Screen, false),
            CaptureMode.ScrollingCapture or CaptureMode.ScrollingCaptureHorizontal
                or CaptureMode.ScrollingCaptureNoSelection
                or CaptureMode.ScrollingCaptureAutomatic => (UiIcon.Scrolling, false),

            CaptureMode.SimpleAreaSelection or CaptureMode.SimpleAreaZoomedOut
                or CaptureMode.AllInOne or CaptureMode.Interactive
                when preset.Destination.HasFlag(CaptureDestination.Ocr)
                => (UiIcon.GetText, false),
            CaptureMode.SimpleAreaSelection or CaptureMode.SimpleAreaZoomedOut
                or CaptureMode.AllInOne or CaptureMode.Interactive
                when preset.Destination.HasFlag(CaptureDestination.PinScreen)
                => (UiIcon.QuickAnnotate, false),
            CaptureMode.SimpleAreaSelection or CaptureMode.SimpleAreaZoomedOut
                or CaptureMode.AllInOne or CaptureMode.Interactive
                when preset.Destination.HasFlag(CaptureDestination.Editor)
                => (UiIcon.Anything, false),

            _ => (DestinationIcon(preset.Destination), true),
        };
    }

    /// <summary>
    /// The icon for a destination rather than a mode: saving into the folder,
    /// copying to the clipboard, or both.
    /// </summary>
    private static UiIcon DestinationIcon(CaptureDestination destination)
    {
        bool toFolder = destination.HasFlag(CaptureDestination.SaveToFile);
        bool toClipboard = destination.HasFlag(CaptureDestination.Clipboard);

        // With neither flag set, this falls through to the clipboard icon.
        return toFolder && toClipboard ? UiIcon.Both : toFolder ? UiIcon.Folder : UiIcon.Clipboard;
    }

    /// <summary>
    /// Names a control for assistive technology and gives it a tooltip.
    /// </summary>
    private static void SetAccessibleName(Control control, string name, string? help = null)
    {
        AutomationProperties.SetName(control, name);
        if (help != null)
            AutomationProperties.SetHelpText(control, help);
        // The tooltip shows the help text when there is one, and the name otherwise.
        ToolTip.SetTip(control, help ?? name);
    }

    /// <summary>
    /// The same preset the Capture button will take: the armed one if the user has
    /// picked one, falling back to the all-in-one preset.
    /// </summary>
    private CapturePreset PrimaryPreset()
    {
        string? armed = _armedPresetId;
        if (armed != null)
        {
            CapturePreset? chosen = _shell.Presets.FirstOrDefault(p => p.Id == armed);
            if (chosen != null) return chosen;
        }

        // With no armed preset, or an armed id that no longer exists, this falls back to
        // "all-in-one", then to the first preset. Presets[0] throws if the list is empty.
        return _shell.Presets.FirstOrDefault(p => p.Id == "all-in-one")
            ?? _shell.Presets[0];
    }

    /// <summary>
    /// Runs a capture of the given preset and records its result.
    /// </summary>
    /// <remarks>
    /// The widget is hidden while the capture is taken and put back afterwards.
    /// </remarks>
    public async Task CaptureAsync(CapturePreset preset)
    {
        // Visibility is read before anything is hidden, so the finally block only puts back a
        // widget that was showing. A bar the user had closed stays closed after the capture.
        bool wasVisible = IsVisible;
        // IsBusy keeps the dock from collapsing or moving the window while a capture is in flight.
        // It is cleared in finally on every path, including cancellation and exceptions.
        if (_dock != null)
            _dock.IsBusy = true;

        try
        {
            // The countdown runs while the widget is still visible; it is hidden only after the
            // delay, so Escape or the countdown can still cancel with the bar in place.
            if (preset.DelaySeconds > 0 && !await RunCountdownAsync(preset.DelaySeconds))
            {
                SetStatus("Capture cancelled");
                return;
            }

            // Hidden before any capture path, so the bar itself does not appear in the shot.
            if (wasVisible)
                Hide();

            switch (preset.Mode)
            {
                case CaptureMode.FullScreen:
                    _shell.Record(await _shell.Session.CaptureFullScreenAsync(preset, CancellationToken.None));
                    return;

                case CaptureMode.RepeatLast:
                    RepeatOutcome repeated = await _shell.Session.RepeatLastRegionAsync(preset, CancellationToken.None);
                    _shell.Record(repeated.Routed);
                    return;

                case CaptureMode.WindowPicker:
                    await CaptureChosenWindowAsync(preset);
                    return;

                default:
                    RegionSelection selection = await OverlayWindow.SelectRegionAsync(
                        _shell.Session, _shell.Session.OptionsFor(preset), true);
                    // A null or empty region means the user cancelled or selection failed. The
                    // overlay's own failure message is preferred over the generic text.
                    if (selection.Region is { IsEmpty: false } region)
                    {
                        // The snapshot taken for the overlay is disposed once the region has been
                        // captured from it, whether or not CaptureRegionAsync throws.
                        using (selection.Snapshot)
                        {
                            _shell.Record(await _shell.Session.CaptureRegionAsync(
                                region, preset, selection.Snapshot, CancellationToken.None));
                        }
                        return;
                    }
                    SetStatus(selection.FailureMessage ?? "Capture cancelled");
                    return;
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("A capture failed", ex);
            SetStatus("That capture could not be taken: " + ex.Message);
        }
        finally
        {
            if (wasVisible)
                RestoreAfterCapture();
            if (_dock != null)
                _dock.IsBusy = false;
        }
    }

    private void RestoreAfterCapture() => ShowWithoutStealingFocus();

    private void ShowWithoutStealingFocus()
    {
        // A minimised window has to be restored first; Show alone leaves it minimised.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        if (!IsVisible)
            Show();
        _dock?.Expand();
        if (!IsOnAnyScreen())
            DockToDefaultCorner();
        // Setting Topmost to true and then false raises the window above others without activating
        // it. It also leaves Topmost false, even though the constructor set it to true.
        Topmost = true;
        Topmost = false;
    }

    /// <summary>
    /// Shows or hides the widget when the keep-on-screen setting changes.
    /// </summary>
    private void ApplyKeepOnScreen()
    {
        bool keep = _shell.Settings.Current.Bar.KeepWidgetOnScreen;
        // Compared against the last applied value, so unrelated settings changes do not show or
        // hide the bar.
        if (keep == _keepOnScreen)
            return;

        _keepOnScreen = keep;
        // After the window has closed, the new setting is remembered but not applied.
        if (IsGone)
            return;

        if (keep)
        {
            ShowWithoutStealingFocus();
            HiddenByUser = false;
            return;
        }

        HideCompletely();
    }

    /// <summary>Replaces the window picker, for tests.</summary>
    internal Func<Task<CapturableWindow?>>? ChooseWindow { get; set; }

    private async Task CaptureChosenWindowAsync(CapturePreset preset)
    {
        Func<Task<CapturableWindow?>>? choose = ChooseWindow;
        CapturableWindow? chosen = choose != null
            ? await choose()
            : await WindowPickerWindow.ChooseAsync(_shell.Session.Windows, _shell.ExcludeFromCapture);

        if (chosen == null)
        {
            SetStatus("Window capture cancelled");
            return;
        }

        // The window may have closed or minimised while the picker was open.
        CapturableWindow? current = _shell.Session.Windows.GetTopLevelWindows()
            .FirstOrDefault(w => w.Handle == chosen.Handle);
        // An empty rectangle is how a minimised window shows up here, so it is refused along with
        // a closed one.
        if (current == null || current.Bounds.IsEmpty)
        {
            SetStatus("\"" + ShortName(chosen) + "\" is no longer on screen — restore it and try again.");
            return;
        }

        RoutedCapture? routed = await _shell.Session.CaptureWindowAsync(current.Handle, preset, CancellationToken.None);
        if (routed != null)
            _shell.Record(routed);
    }

    private static string ShortName(CapturableWindow window)
    {
        if (!string.IsNullOrWhiteSpace(window.Title))
            return window.Title;
        if (!string.IsNullOrWhiteSpace(window.ProcessName))
            return window.ProcessName;
        return "That window";
    }

    /// <summary>
    /// Frames a scrolling area, captures it to the end and routes the stitched image.
    /// </summary>
    public async Task CaptureScrollingAsync()
    {
        bool wasVisible = IsVisible;
        if (_dock != null)
            _dock.IsBusy = true;

        try
        {
            Func<ScrollingCaptureRequest, CancellationToken, Task<ScrollingCapture>>? capture = _shell.CaptureScrolling;
            if (capture == null)
            {
                SetStatus("Scrolling capture is not available in this build.");
                return;
            }

            // Scrolling capture hides the bar only after confirming the feature exists, so an
            // unavailable build leaves the widget on screen with its message.
            if (wasVisible)
                Hide();

            (PhysicalRect? framedRegion, ScrollAxis axis) = await FrameAndChooseDirectionAsync();
            // Null or empty means the framing step was cancelled, and that step has already set
            // the status, so nothing more is written.
            if (framedRegion is not { IsEmpty: false } framed)
                return;

            CaptureMode mode = axis == ScrollAxis.Horizontal
                ? CaptureMode.ScrollingCaptureHorizontal
                : CaptureMode.ScrollingCapture;
            // The preset's mode is overwritten with the chosen axis, but its destinations and
            // quick-capture preferences are kept.
            CapturePreset preset = QuickPreset() with { Mode = mode };

            ScrollingCapture result = await capture(
                ScrollingCaptureRequest.ForRegion(framed, axis), CancellationToken.None);

            if (result.Image is { } image)
            {
                // The stitched image is disposed after routing. When Image is null, only the
                // summary is shown.
                using (image)
                {
                    _shell.Record(await _shell.Session.RouteComposedAsync(
                        image, preset, mode, framed, "scrolling/" + result.DriverName, CancellationToken.None));
                }
            }

            SetStatus(result.Summary());
        }
        catch (Exception ex)
        {
            CrashLog.Write("A scrolling capture failed", ex);
            SetStatus("The scrolling capture could not be completed: " + ex.Message);
        }
        finally
        {
            if (wasVisible)
                RestoreAfterCapture();
            if (_dock != null)
                _dock.IsBusy = false;
        }
    }

    /// <summary>
    /// Lets the user frame the scrolling area and, where edges can be probed, pick the
    /// direction to scroll in.
    /// </summary>
    private async Task<(PhysicalRect? Region, ScrollAxis Axis)> FrameAndChooseDirectionAsync()
    {
        Func<PhysicalRect, ScrollEdges>? probe = _shell.ProbeScrollEdges;
        // Without an edge probe, plain region selection is used and the direction is always
        // vertical.
        if (probe == null)
        {
            RegionSelection selection = await OverlayWindow.SelectRegionAsync(
                _shell.Session, CaptureOptions.Default, false);
            if (selection.Region is not { IsEmpty: false })
            {
                SetStatus(selection.FailureMessage ?? "Scrolling capture cancelled");
                return (null, ScrollAxis.Vertical);
            }
            return (selection.Region, ScrollAxis.Vertical);
        }

        // The first-time flag is saved after the direction overlay returns, even if it was
        // cancelled, so the introductory arrows are shown only once.
        bool firstTime = !_shell.Settings.Current.SeenScrollEdgeArrows;
        ScrollDirectionSelection direction = await OverlayWindow.SelectScrollDirectionAsync(
            _shell.Session, probe, firstTime);
        if (firstTime)
            _shell.Settings.Update(s => s with { SeenScrollEdgeArrows = true });

        // Both a non-empty region and a chosen edge are required; a region without an edge counts
        // as cancelled.
        if (direction.Region is { IsEmpty: false } region && direction.Edge is { } edge)
            return (region, edge.Axis());

        SetStatus(direction.FailureMessage ?? "Scrolling capture cancelled");
        return (null, ScrollAxis.Vertical);
    }

    public void RepeatLastRegion()
    {
        _ = RepeatLastRegionAsync();
    }

    private async Task RepeatLastRegionAsync()
    {
        // Repeating prefers the "region-both" preset's destinations and falls back to the primary
        // preset; the mode is always forced to RepeatLast.
        CapturePreset preset = _shell.Presets.FirstOrDefault(p => p.Id == "region-both")
            ?? PrimaryPreset();
        RepeatOutcome outcome = await _shell.Session.RepeatLastRegionAsync(
            preset with { Mode = CaptureMode.RepeatLast }, CancellationToken.None);
        _shell.Record(outcome.Routed);
        if (outcome.Message is { } message)
            SetStatus(message);
    }

    private async Task<bool> RunCountdownAsync(int seconds)
    {
        // With the countdown turned off, the delay still applies; it just cannot be cancelled, so
        // it always returns true.
        if (!_shell.Settings.Current.ShowCountdown)
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds));
            return true;
        }

        MonitorInfo? primary = _shell.Session.Topology.Primary;
        // The countdown sits a third of the way down the primary monitor, centred horizontally.
        // With no primary monitor, it falls back to the widget's own position.
        PixelPoint centre = primary == null
            ? Position
            : new PixelPoint(primary.Bounds.X + primary.Bounds.Width / 2,
                primary.Bounds.Y + primary.Bounds.Height / 3);

        return await CountdownWindow.RunAsync(seconds, centre, _shell.ExcludeFromCapture,
            CancellationToken.None, _shell.Shortcuts.WatchEscapeBriefly, null);
    }

    public void Announce(string message)
    {
        Reveal();
        SetStatus(message);
    }

    public void OpenSettings()
    {
        SettingsWindow settings = new(_shell);
        _shell.ExcludeFromCapture?.Invoke(settings);
        settings.Show();
        settings.Activate();
    }

    private void OnCaptureCompleted(object? sender, CaptureCompletedEventArgs e)
    {
        // Capture completion may be raised off the UI thread, so the status and chip update are
        // posted.
        Dispatcher.UIThread.Post(() =>
        {
            SetStatus(e.Message ?? (e.Success ? "Captured" : "Nothing captured"));
            RefreshLastCapture();
        });
    }

    private void OnSettingsChanged(object? sender, AppSettings e)
    {
        // Settings can change on another thread, so the work is marshalled to the UI thread. A
        // face change rebuilds the whole card, which includes the chips, so chips are rebuilt
        // separately only when the face is unchanged.
        Dispatcher.UIThread.Post(() =>
        {
            if (_builtFace != Face)
                RefreshFace();
            else
                BuildChips();
            // Runs on every change, so a rebound hotkey or renamed preset shows up on the Capture
            // button without a rebuild.
            RefreshShortcutLabel();
            ApplyKeepOnScreen();
        });
    }

    private void RefreshLastCapture()
    {
        string? path = _shell.LastCapturePath;
        _lastCapture.IsVisible = path != null;
        if (path != null)
            _lastCaptureLabel.Text = Path.GetFileNameWithoutExtension(path);
    }

    public void ShowNotice(string message)
    {
        Dispatcher.UIThread.Post(() => SetStatus(message));
    }

    private void SetStatus(string message)
    {
        _status.Text = message;
        // The colour comes from the wording of the message: "Could not…", "…could not be…" or
        // "…not available…" turn red. New error messages must use one of these phrases to be shown
        // as errors.
        _status.Foreground =
            message.StartsWith("Could not", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("could not be", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("not available", StringComparison.OrdinalIgnoreCase)
                ? _danger
                : _textMuted;
    }

    public void StartDocking()
    {
        // Calling this again disposes the previous dock first, so only one dock drives the window.
        _dock?.Dispose();
        _dock = new BarDock(this, _shell.Session.Topology, _shell.Settings, _full, _sliver);
        _dock.Apply();
    }

    public void Reveal()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        if (!IsVisible)
            Show();
        _dock?.Expand();
        if (!IsOnAnyScreen())
            DockToDefaultCorner();
        Topmost = true;
        // Unlike ShowWithoutStealingFocus, Reveal activates the window, because it answers an
        // explicit request to bring the bar forward.
        Activate();
        Topmost = false;
    }

    /// <summary>
    /// Whether enough of the widget lies inside some screen's working area to be reached.
    /// </summary>
    private bool IsOnAnyScreen()
    {
        IReadOnlyList<Avalonia.Platform.Screen>? all = Screens?.All;
        // When no screen information is available the widget is assumed to be visible, so Reveal
        // never moves it on guesswork.
        if (all == null || all.Count == 0)
            return true;

        // Bounds is in device-independent units and Position is in physical pixels, so the size is
        // scaled by the primary screen's factor before the two are compared; Max(1, ...) keeps an
        // unmeasured window from making an empty rectangle. Example: a 400 x 300 card at scale 1.5
        // becomes 600 x 450 pixels.
        int width = Math.Max(1, (int)Math.Round(Bounds.Width * (Screens?.Primary?.Scaling ?? 1)));
        int height = Math.Max(1, (int)Math.Round(Bounds.Height * (Screens?.Primary?.Scaling ?? 1)));
        PixelRect self = new(Position, new PixelSize(width, height));

        foreach (Avalonia.Platform.Screen screen in all)
        {
            PixelRect overlap = screen.WorkingArea.Intersect(self);
            // A sliver of overlap does not count: at least 24 x 24 pixels have to lie inside one
            // working area for the widget to be reachable. A card hanging 10 pixels onto a screen
            // is treated as off screen and re-docked.
            if (overlap.Width >= 24 && overlap.Height >= 24)
                return true;
        }

        return false;
    }

    public BarDock? Dock => _dock;

    public bool RevealOnScreenAt(int x, int y)
    {
        _dock?.MoveToScreenAt(x, y);
        Reveal();
        // The reveal happens either way; the return value reports whether a primary monitor was
        // known.
        return _shell.Session.Topology.Primary != null;
    }

    /// <summary>
    /// Puts the widget in the top-right corner of the primary monitor's work area.
    /// </summary>
    public void DockToDefaultCorner()
    {
        MonitorInfo? primary = _shell.Session.Topology.Primary;
        if (primary == null)
            return;

        double scale = primary.ScaleFactor;
        int width = (int)Math.Round(Bounds.Width * scale);
        int height = (int)Math.Round(Bounds.Height * scale);
        // Before the first layout pass Bounds is zero, so the position is computed again from
        // DockOnceLaidOut once the window has a size.
        if (width <= 0 || height <= 0)
        {
            // Not measured yet; try again once layout has run.
            LayoutUpdated += DockOnceLaidOut;
            return;
        }

        PhysicalRect work = primary.WorkArea;
        // The margin is 24 device-independent units, converted to physical pixels. At scale 1.25
        // it is 30 pixels.
        int margin = (int)(24 * scale);
        // The clamp keeps the card inside the work area even when it is wider than the work area
        // itself: the upper bound never drops below Left. Example: work area 0..1920, width 600,
        // scale 1.5, margin 36 gives x = 1920 - 600 - 36 = 1284.
        int x = Math.Clamp(work.Right - width - margin, work.Left, Math.Max(work.Left, work.Right - width));
        // Same rule vertically. The top margin is applied, but the card is never pushed above Top
        // or below Bottom - height.
        int y = Math.Clamp(work.Top + margin, work.Top, Math.Max(work.Top, work.Bottom - height));
        Position = WindowPlacement.ToWindow(new PixelPoint(x, y));
    }

    protected override void OnClosed(EventArgs e)
    {
        IsGone = true;
        // The shell outlives this window, so its events are unsubscribed here; otherwise they
        // would keep calling into a closed window.
        _shell.Session.Completed -= OnCaptureCompleted;
        _shell.Settings.Changed -= OnSettingsChanged;
        _dock?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// The short label a preset's chip shows under its icon.
    /// </summary>
    private static string ShortName(string name) => name switch
    {
        "Region to clipboard" => "Clipboard",
        "Region to folder" => "Folder",
        "Region to folder and clipboard" => "Both",
        "Window to editor" => "Window",
        "Full screen to folder" => "Screen",
        "Capture anything" => "Anything",
        "Region to quick annotate" => "Quick Mark",
        "Region to Get Text" => "Get Text",
        _ => name,
    };

    private void DockOnceLaidOut(object? sender, EventArgs e)
    {
        // It keeps waiting while the width is still zero; DockToDefaultCorner would only
        // re-subscribe otherwise.
        if (Bounds.Width <= 0)
            return;

        // The handler unhooks itself before docking, so LayoutUpdated, which fires often,
        // repositions the window only once.
        LayoutUpdated -= DockOnceLaidOut;
        DockToDefaultCorner();
    }

    #endregion

    /// <summary>The parts of one preset chip that are repainted on selection.</summary>
    private sealed class ChipVisual
    {
        public required Button Button { get; init; }
        public required Border IconHost { get; init; }
        public required TextBlock Label { get; init; }
        public required Border Underline { get; init; }
    }

    private enum BarMode
    {
        AllInOne = 0,
        Image = 1,
        Scrolling = 2,
        Video = 3,
    }
}
