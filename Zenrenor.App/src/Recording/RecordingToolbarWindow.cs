using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace Zenrenor.App.Recording;

public sealed class RecordingToolbarWindow : Window
{
    private readonly TextBlock _elapsed;
    private readonly TextBlock _size;
    private readonly TextBlock _pauseResumeLabel;
    private readonly Ellipse _dot;
    // The level meters live in a labelled row; each meter is added only when its source is recorded.
    private readonly StackPanel _metersRow;
    private readonly TextBlock _deviceLostLabel;
    private LevelMeter? _systemMeter;
    private LevelMeter? _micMeter;

    // Discard deletes the recording: it takes a second, deliberate press, so a fat finger never throws away a take.
    private readonly TextBlock _discardLabel;
    private bool _discardArmed;
    private long _discardArmedAt;
    private readonly TimeProvider _time;

    // The minimum height of the toolbar's buttons, so each stays a comfortable touch target.
    internal const double MinimumTouchTargetHeight = 32.0;

    public event EventHandler? PauseResumeRequested;
    public event EventHandler? StopRequested;
    public event EventHandler? DiscardRequested;

    /// <param name="hasSystemAudio">Whether to show the system-audio level meter; the app sets this from the format's <c>RecordsSystemAudio</c>.</param>
    /// <param name="hasMicrophone">Whether to show the microphone level meter; the app sets this from the format's <c>RecordsMicrophone</c>.</param>
    /// <param name="time">Wall-clock/elapsed source; tests pass a fake so the discard double-click guard is exercised deterministically (default: <see cref="TimeProvider.System"/>).</param>
    public RecordingToolbarWindow(bool hasSystemAudio = false, bool hasMicrophone = false, TimeProvider? time = null)
    {
        // The ongoing recording's size: hidden until a size is reported.
        _size = new TextBlock { FontSize = 11, Foreground = Zenrenor.App.Design.Tokens.TextMutedBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), IsVisible = false };
        _time = time ?? TimeProvider.System;
        Title = "Recording controls";
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        CanResize = false;
        ShowInTaskbar = false;
        // The strip never takes focus when shown, so keystrokes keep going to whatever window is
        // being recorded.
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // Transparent background: the card styling provides the background/border/padding.
        Background = null;
        // Request a transparent window surface, so the card's rounded Border paints with transparent corners instead
        // of opaque square ones; where the platform offers no transparent surface, the window stays square.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent, WindowTransparencyLevel.None };

        _dot = new Ellipse { Width = 10, Height = 10, Fill = Zenrenor.App.Design.Tokens.AlertBrush, VerticalAlignment = VerticalAlignment.Center };

        _elapsed = new TextBlock { Text = "00:00", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };

        _pauseResumeLabel = new TextBlock { Text = "Pause" };
        var pauseButton = new Button { Content = _pauseResumeLabel, Padding = new Thickness(14, 8), MinHeight = MinimumTouchTargetHeight };
        pauseButton.Click += (_, _) => PauseResumeRequested?.Invoke(this, EventArgs.Empty);
        Describe(pauseButton, name: "Pause the recording", help: "Pauses, and keeps everything so far.");

        var stopButton = new Button { Content = "Stop", Padding = new Thickness(14, 8), Margin = new Thickness(6, 0, 0, 0), MinHeight = MinimumTouchTargetHeight };
        stopButton.Click += (_, _) => StopRequested?.Invoke(this, EventArgs.Empty);
        Describe(stopButton, name: "Stop and keep the recording", help: "Finishes the recording and saves it.");

        _discardLabel = new TextBlock { Text = "Discard" };
        var discardButton = new Button { Content = _discardLabel, Padding = new Thickness(14, 8), Margin = new Thickness(6, 0, 0, 0), Foreground = new SolidColorBrush(Zenrenor.App.Design.Tokens.AccentText), MinHeight = MinimumTouchTargetHeight };
        discardButton.Click += (_, _) => Discard();
        Describe(discardButton, name: "Throw the recording away", help: "Stops and deletes it. Press twice to confirm.");

        _metersRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        // A source that is not recorded gets no meter at all, and its field stays null.
        if (hasSystemAudio)
        {
            _systemMeter = new LevelMeter();
            // System audio is added before microphone, so when both are recorded "Sys" always sits
            // to the left.
            _metersRow.Children.Add(LabelledMeter("Sys", _systemMeter));
        }
        if (hasMicrophone)
        {
            _micMeter = new LevelMeter();
            _metersRow.Children.Add(LabelledMeter("Mic", _micMeter));
        }
        _deviceLostLabel = new TextBlock { Foreground = Zenrenor.App.Design.Tokens.WarnBrush, FontSize = 11, Margin = new Thickness(6, 0, 0, 0), IsVisible = false, MaxWidth = 220, TextWrapping = TextWrapping.Wrap };

        var card = new Border { Background = Zenrenor.App.Design.Tokens.SurfaceOverlayBrush, BorderBrush = Zenrenor.App.Design.Tokens.BorderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8) };
        var content = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(_dot);
        content.Children.Add(_elapsed);
        content.Children.Add(pauseButton);
        content.Children.Add(stopButton);
        content.Children.Add(discardButton);
        content.Children.Add(_size);
        content.Children.Add(_metersRow);
        content.Children.Add(_deviceLostLabel);
        card.Child = content;
        Content = card;
        // Spacing on WrapPanel would underflow when items wrap (ArithmeticException on (lineSpacing - spacing)); apply a small per-item margin instead.
        foreach (Control child in content.Children)
            child.Margin = new Thickness(4, 2);
    }

    /// <summary>
    /// This lets callers and tests see whether the next deliberate press will discard.
    /// </summary>
    public bool DiscardArmed => _discardArmed;

    /// <summary>Pairs an accessible name with a plain-language nudge: what the control does, and what that costs.</summary>
    private static void Describe(Control control, string name, string help)
    {
        Avalonia.Automation.AutomationProperties.SetName(control, name);
        Avalonia.Automation.AutomationProperties.SetHelpText(control, help);
        ToolTip.SetTip(control, help);

        // Tips open above the toolbar, slightly offset, after a short delay.
        ToolTip.SetPlacement(control, PlacementMode.Top);
        ToolTip.SetVerticalOffset(control, -6);
        ToolTip.SetShowDelay(control, 400);
    }

    private static Control LabelledMeter(string label, LevelMeter meter)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = Zenrenor.App.Design.Tokens.TextMutedBrush, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(meter);
        return row;
    }

    /// <summary>
    /// An hour or more switches to hours:minutes:seconds, with total hours uncapped. For example, 1
    /// h 5 min 3 s shows "1:05:03" and 26 h shows "26:00:00". Below an hour it shows "59:59" at
    /// most.
    /// </summary>
    public void SetElapsed(TimeSpan elapsed)
        => _elapsed.Text = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{elapsed.Minutes:00}:{elapsed.Seconds:00}";

    /// <summary>Shows the recording's so-far size, so a user watching the timer also sees how big the file is growing; a negative or absent value keeps the label hidden.</summary>
    public void SetSize(long? bytes)
    {
        // A null or negative value hides the label and leaves its last text and accessible name as
        // they were.
        if (bytes is null or < 0) { _size.IsVisible = false; return; }
        _size.IsVisible = true;
        // At 1 GiB (1073741824 bytes) and above, one decimal in GB is shown, so 1610612736 bytes
        // shows "1.5 GB". Below that, whole MB are shown, so 52428800 bytes shows "50 MB".
        _size.Text = bytes.Value >= 1024L * 1024 * 1024
            ? $"{bytes.Value / (1024.0 * 1024 * 1024):0.0} GB"
            : $"{bytes.Value / (1024.0 * 1024):0} MB";

        // Keeps the accessible name in step with the shown size.
        Describe(_size, "Recording size " + _size.Text, "How much disk this recording has used so far.");
    }

    public void SetPaused(bool paused)
    {
        _pauseResumeLabel.Text = paused ? "Resume" : "Pause";

        // The dot is the at-a-glance recording indicator: red while recording, amber while paused.
        _dot.Fill = new SolidColorBrush(paused ? Zenrenor.App.Design.Tokens.Warn : Zenrenor.App.Design.Tokens.Alert);
        // Pausing or resuming disarms a primed Discard, so a press left over from before the state
        // change cannot delete the take.
        CancelDiscard();
    }

    /// <summary>First press on Discard, then the button asks <c>Sure?</c>; a second press, once <see cref="DoubleClickGuard"/> has passed since the last one (a quicker press counts as a double-click), raises <see cref="DiscardRequested"/>.</summary>
    private void Discard()
    {
        // The first press only arms and relabels the button. A press that arrives within
        // DoubleClickGuard of the last one re-arms the timestamp instead of discarding, so a rapid
        // burst of clicks keeps pushing the window out. Only a press at least 500 ms after the
        // previous one raises DiscardRequested.
        if (!_discardArmed)
        {
            _discardArmed = true;
            // Raw TimeProvider ticks. The value is meaningful only when passed back to
            // _time.GetElapsedTime, never compared as wall-clock time.
            _discardArmedAt = _time.GetTimestamp();
            _discardLabel.Text = "Sure?";
        }
        else if (_time.GetElapsedTime(_discardArmedAt) < DoubleClickGuard)
        {
            // A double-click, not the deliberate second press.
            _discardArmedAt = _time.GetTimestamp();
        }
        else
        {
            // Disarm before raising the event, so a handler that reads DiscardArmed or presses
            // again sees the reset state.
            _discardArmed = false;
            _discardLabel.Text = "Discard";
            DiscardRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// 500 ms between presses. At 300 ms a press counts as part of a double-click and restarts the
    /// wait; at 600 ms it confirms.
    /// </summary>
    internal static readonly TimeSpan DoubleClickGuard = TimeSpan.FromMilliseconds(500);

    /// <summary>Any recording-state change in the app disarms Discard, so it is not still primed when the user comes back to it.</summary>
    public void CancelDiscard()
    {
        if (!_discardArmed)
            return;

        _discardArmed = false;
        _discardLabel.Text = "Discard";
    }

    public void SetLevels(float systemAudioLevel, float microphoneLevel)
    {
        // Each source has its own meter.
        _systemMeter?.SetLevel(systemAudioLevel);
        _micMeter?.SetLevel(microphoneLevel);
    }

    public void ShowDeviceLost(string reason)
    {
        // The label stays visible from this point on. A later call only replaces the text, and
        // MaxWidth 220 wraps long reasons.
        _deviceLostLabel.Text = reason;
        _deviceLostLabel.IsVisible = true;
    }
}

/// <summary>A small horizontal level bar (see <see cref="SetLevel"/>).</summary>
internal sealed class LevelMeter : Control
{
    /// <summary>
    /// Rendering draws with these constants rather than the control's laid-out Bounds, so the bar
    /// stays 36 by 8 regardless of layout.
    /// </summary>
    private const int BarWidth = 36;
    private const int BarHeight = 8;
    private float _level;

    public LevelMeter() { Width = BarWidth; Height = BarHeight; }

    public void SetLevel(float level)
    {
        // Levels are held in 0..1. A value of 1.4 draws as a full red bar, and -0.2 draws as an
        // empty track.
        _level = Math.Clamp(level, 0f, 1f);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Zenrenor.App.Design.Tokens.ControlFillBrush, new Rect(0, 0, BarWidth, BarHeight), cornerRadius: 3);
        // At zero only the grey track is painted.
        if (_level <= 0)
            return;

        // The fill is proportional to the fixed 36 px width. For example, 0.5 fills 18 px, and
        // 0.85 fills about 30.6 px.
        float filled = BarWidth * _level;
        // Colour bands are 0.85 and above for alert, 0.5 up to 0.85 for warn, and below 0.5 for
        // good.
        var color = _level switch { >= 0.85f => Zenrenor.App.Design.Tokens.Alert, >= 0.5f => Zenrenor.App.Design.Tokens.Warn, _ => Zenrenor.App.Design.Tokens.Good };

        context.FillRectangle(new SolidColorBrush(color), new Rect(0, 0, filled, BarHeight), cornerRadius: 3);
    }
}
