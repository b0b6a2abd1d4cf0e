using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenrenor.App.Design;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.App.Views;
using Zenrenor.Core.Recording;

namespace Zenrenor.App.Recording;

/// <summary>
/// Recording's own picker: window, region, or whole screen, ahead of the
/// recording itself. The sources are tiles in one row, painted from the
/// shared DualPalette, with the highlighted tile ringed in the accent colour.
///
/// With a shell it also carries the microphone and system-audio chips in a
/// row under the tiles, so audio is decided before the recording starts.
/// </summary>
public sealed class RecordingSourcePickerWindow : Window
{
    private readonly TaskCompletionSource<RecordingSourceChoice?> _picked = new();
    private readonly DualPalette _palette;
    private readonly List<(RecordingSourceChoice Choice, Border Tile)> _tiles = new();
    private RecordingSourceChoice _highlighted;
    private readonly SnapShell? _shell;
    private readonly StackPanel _chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(16, 0, 16, 12) };
    private IAudioSource? _levelCheck;
    private LevelMeter? _micMeter;
    private DispatcherTimer? _meterTimer;

    public RecordingSourcePickerWindow(RecordingSourceChoice lastUsed, SnapShell? shell = null)
    {
        _shell = shell;
        _palette = DualPalette.Resolve();
        RequestedThemeVariant = _palette.Variant;
        Background = _palette.Page;
        _highlighted = lastUsed;
        Title = "Choose what to record";
        Width = 420;
        // The extra 44 pixels make room for the chip row, which is added only when a shell is
        // given.
        Height = shell == null ? 220 : 264;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SystemDecorations = SystemDecorations.Full;

        var prompt = new TextBlock
        {
            Text = "Record just a window, a region, or the whole screen",
            Foreground = _palette.Body,
            Margin = new Thickness(16, 16, 16, 8),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(16, 0, 16, 16), HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(BuildTile(RecordingSourceChoice.Region, "Region", "Drag to frame the exact area to record."));
        row.Children.Add(BuildTile(RecordingSourceChoice.Window, "Window", "Record one window, not whatever else is on screen."));
        row.Children.Add(BuildTile(RecordingSourceChoice.Screen, "Whole screen", "Record the primary display, like today."));

        var cancel = new Button { Content = "Cancel", Padding = new Thickness(16, 8), HorizontalAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Cancel();

        var stack = new StackPanel();
        stack.Children.Add(prompt);
        stack.Children.Add(row);
        if (shell != null) stack.Children.Add(_chips);
        stack.Children.Add(cancel);
        Content = stack;

        // Paint runs after the tiles are built, since it colours only the frames already listed in
        // _tiles.
        Paint();
        BuildChips();
        Closed += (_, _) =>
        {
            StopLevelCheck();
            // TrySetResult does nothing once Pick or Cancel has settled the task, so this only
            // supplies null when the window was closed some other way, such as the title-bar
            // button.
            _picked.TrySetResult(null);
        };
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: Cancel(); e.Handled = true; break;
                case Key.Enter: Pick(_highlighted); e.Handled = true; break;
                case Key.Left or Key.Up: Move(-1); e.Handled = true; break;
                case Key.Right or Key.Down: Move(1); e.Handled = true; break;
            }
        };
    }

    /// <summary>
    /// Resolves to the chosen source, or null when the user cancels (the
    /// window closing any other way, too — so an awaiting caller always gets
    /// an answer rather than a task that never settles).
    /// </summary>
    public Task<RecordingSourceChoice?> Result => _picked.Task;

    public static Task<RecordingSourceChoice?> ChooseAsync(RecordingSourceChoice lastUsed, Action<Window>? excludeFromCapture = null, SnapShell? shell = null)
    {
        var window = new RecordingSourcePickerWindow(lastUsed, shell);
        // The capture exclusion is applied before Show, so the picker is never on screen without
        // it.
        excludeFromCapture?.Invoke(window);
        window.Show();
        window.Activate();
        window.Focus();
        return window.Result;
    }

    /// <summary>
    /// Microphone + system audio, rebuilt from the current settings and the
    /// access each source actually has.
    /// </summary>
    private void BuildChips()
    {
        if (_shell == null) return;
        _chips.Children.Clear();
        // Each rebuild makes new chip controls, so the old meter reference is cleared here and is
        // set again only if the microphone chip adds a fresh meter.
        _micMeter = null;
        var platform = _shell.Platform;
        var settings = _shell.Settings.Current;
        _chips.Children.Add(Chip("Microphone", "Microphone", settings.CaptureMicrophone, platform.MicrophoneAccess(),
            value => _shell.Settings.Update(s => s with { CaptureMicrophone = value }),
            () => platform.OpenMicrophoneSettings(), withMeter: true));
        _chips.Children.Add(Chip("System audio", "Screen & System Audio Recording", settings.CaptureSystemAudio, platform.SystemAudioAccess(),
            value => _shell.Settings.Update(s => s with { CaptureSystemAudio = value }),
            () => platform.OpenScreenRecordingSettings()));
        // The level check runs only while the microphone chip is on, allowed and
        // showing a meter. The stream is opened once and reused across
        // BuildChips rather than torn down on each toggle.
        if (settings.CaptureMicrophone && platform.MicrophoneAccess() == SoundAccess.Allowed && _micMeter != null)
            StartLevelCheck(platform, settings.MicrophoneDeviceId);
        else
            StopLevelCheck();
        // The meter is shown only when a stream really exists, so an empty bar never stands in for
        // a microphone that could not be opened.
        if (_micMeter != null) _micMeter.IsVisible = _levelCheck != null;
    }

    // A chip that is off reads muted, one that is on is in force, and one that
    // was denied says where to allow it — never a disabled control, which would
    // hide the fact.
    private Control Chip(string label, string privacyPage, bool on, SoundAccess access, Action<bool> write, Func<PlatformActionResult> openSettings, bool withMeter = false)
    {
        var denied = access == SoundAccess.NotAllowed;
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock
        {
            Text = denied ? label + " — not allowed" : label,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = denied ? Design.Tokens.DisabledTextBrush : on ? _palette.Body : _palette.Muted
        });
        if (withMeter && on && !denied)
        {
            _micMeter = new LevelMeter { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(_micMeter);
        }
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(12, 4),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = denied ? Design.Tokens.DisabledBorderBrush : on ? Design.Tokens.AccentBrush : Design.Tokens.BorderStrongBrush,
            CornerRadius = new CornerRadius(12)
        };
        // This one text serves as both tooltip and accessibility help, covering the denied, on and
        // off states.
        var failure = denied ? "Allow in System Settings › Privacy & Security › " + privacyPage + ". Click to open it." : on ? label + " will be recorded. Click to leave it out." : label + " will not be recorded. Click to include it.";
        AutomationProperties.SetName(button, denied ? label + ", not allowed" : label + ", " + (on ? "on" : "off"));
        AutomationProperties.SetHelpText(button, failure);
        ToolTip.SetTip(button, failure);
        button.Click += (_, _) =>
        {
            // A denied chip only opens the privacy page. The setting is left unchanged, since
            // toggling it could not grant access.
            if (denied) { openSettings(); return; }
            write(!on);
            // The chips are rebuilt from the settings rather than patched in place, so colour,
            // label, tooltip and the level check all follow the stored value together.
            BuildChips();
        };
        return button;
    }

    /// <summary>
    /// Opens one level-check stream, kept until it is stopped or its device
    /// is lost, and starts the timer that feeds its level to the meter.
    /// </summary>
    private void StartLevelCheck(IPlatformIntegration platform, string? deviceId)
    {
        if (_levelCheck == null)
        {
            _levelCheck = platform.OpenMicrophoneLevelCheck(deviceId);
            // When no stream can be opened the field stays null, so the next rebuild tries again,
            // and line 141 keeps the meter hidden meanwhile.
            if (_levelCheck == null) return;
            // The handler captures its own stream rather than reading the field, so a loss
            // reported by an earlier, already replaced stream can be told apart from the current
            // one.
            var check = _levelCheck;
            check.DeviceLost += (_, _) =>
            {
                // DeviceLost may be raised off the UI thread, so the field and meter are touched
                // only after posting to the dispatcher.
                Dispatcher.UIThread.Post(() =>
                {
                    // Only stop it if it is still the current stream, so a
                    // later chip use can reopen.
                    if (ReferenceEquals(_levelCheck, check)) StopLevelCheck();
                    if (_micMeter != null) _micMeter.IsVisible = false;
                });
            };
        }
        // The timer is created once and only stopped and started afterwards. It ticks at 100 ms,
        // about ten meter updates a second.
        _meterTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Removing the handler before adding it keeps exactly one subscription, even though
        // StartLevelCheck runs on every chip rebuild while the microphone stays on.
        _meterTimer.Tick -= OnMeterTick;
        _meterTimer.Tick += OnMeterTick;
        _meterTimer.Start();
    }

    /// <summary>
    /// With no stream open the meter is fed 0, not left at its last level.
    /// </summary>
    private void OnMeterTick(object? sender, EventArgs e) => _micMeter?.SetLevel(_levelCheck?.Level ?? 0);

    private void StopLevelCheck()
    {
        _meterTimer?.Stop();
        // The field is cleared after disposing, so the next StartLevelCheck opens a fresh stream
        // instead of reusing a disposed one.
        _levelCheck?.Dispose();
        _levelCheck = null;
    }

    private Border BuildTile(RecordingSourceChoice choice, string label, string help)
    {
        var caption = new TextBlock { Text = label, Foreground = _palette.Body, HorizontalAlignment = HorizontalAlignment.Center, FontWeight = Avalonia.Media.FontWeight.SemiBold };
        var stack = new StackPanel { Spacing = 4, Width = 110 };
        stack.Children.Add(caption);
        var button = new Button
        {
            Content = stack,
            Padding = new Thickness(8, 12),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        AutomationProperties.SetName(button, label);
        AutomationProperties.SetHelpText(button, help);
        // The tooltip carries the help text, so the tile doesn't rest on its
        // caption alone.
        ToolTip.SetTip(button, help);
        button.Click += (_, _) => Pick(choice);
        var frame = new Border { Child = button, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2) };
        _tiles.Add((choice, frame));
        return frame;
    }

    private void Highlight(RecordingSourceChoice choice)
    {
        _highlighted = choice;
        Paint();
    }

    private void Move(int direction)
    {
        var index = _tiles.FindIndex(t => t.Choice == _highlighted);
        // If the highlighted choice matches no tile, movement starts from the first tile.
        if (index < 0) index = 0;
        // Adding the count before the modulo keeps the index non-negative, so it wraps. With three
        // tiles, Left from index 0 gives (0 - 1 + 3) % 3 = 2, the last tile.
        index = (index + direction + _tiles.Count) % _tiles.Count;
        Highlight(_tiles[index].Choice);
    }

    private void Paint()
    {
        foreach (var (choice, frame) in _tiles)
            frame.BorderBrush = choice == _highlighted ? Design.Tokens.AccentBrush : Brushes.Transparent;
    }

    private void Pick(RecordingSourceChoice choice)
    {
        // The result is set before Close so the Closed handler's TrySetResult(null) finds the task
        // already settled and cannot overwrite the pick with a cancel.
        _picked.TrySetResult(choice);
        Close();
    }

    private void Cancel()
    {
        _picked.TrySetResult(null);
        Close();
    }
}
