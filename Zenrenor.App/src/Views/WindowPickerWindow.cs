using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Design;
using Zenrenor.Capture;

namespace Zenrenor.App.Views;

/// <summary>
/// Picks one window to capture.
///
/// Reached by the keyboard throughout: the list takes focus as the window opens, Enter
/// captures the selected window and Escape cancels.
/// </summary>
public sealed class WindowPickerWindow : Window
{
    private readonly ListBox _list;
    /// <summary>
    /// The only way the choice leaves this class. Every exit completes it with TrySetResult, so the
    /// first verdict wins and later ones are ignored.
    /// </summary>
    private readonly TaskCompletionSource<CapturableWindow?> _picked = new();
    private readonly DualPalette _palette;

    /// <param name="windows">The windows to list. If empty the window says so instead of
    /// offering an empty list.</param>
    public WindowPickerWindow(IReadOnlyList<CapturableWindow> windows)
    {
        ArgumentNullException.ThrowIfNull(windows);
        _palette = DualPalette.Resolve();
        RequestedThemeVariant = _palette.Variant;
        Background = _palette.Page;

        Title = "Choose a window to capture";
        Width = 520;
        Height = 420;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // ItemsSource holds descriptions, not windows. A selected index is mapped back into
        // Windows by position, so the two lists must keep the same order and length.
        _list = new ListBox
        {
            ItemsSource = windows.Select(Describe).ToList(),
            SelectedIndex = windows.Count > 0 ? 0 : -1,
            Background = _palette.Panel,
            Foreground = _palette.Body,
        };
        // A screen reader announces the panel by its role (a list) and what is highlighted;
        // the heading above says what it is *for*, and this names the control itself.
        AutomationProperties.SetName(_list, "Windows you can capture");

        Windows = windows;
        _list.DoubleTapped += (_, _) => PickSelected();

        var capture = new Button {
            Content = "Capture this window", Padding = new Thickness(16, 8),
            Background = Tokens.AccentBrush, Foreground = Tokens.TextOnAccentBrush, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
            IsEnabled = windows.Count > 0,
        };
        capture.Click += (_, _) => PickSelected();

        var cancel = new Button { Content = "Cancel", Padding = new Thickness(16, 8) };
        cancel.Click += (_, _) => Cancel();

        Content = new DockPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock
                {
                    // Lead with what this is good for, not with what the plumbing does.
                    Text = "Its whole picture is captured, including any part another window is covering.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = _palette.Muted,
                    Margin = new Thickness(0, 0, 0, 12),
                    [DockPanel.DockProperty] = Dock.Top,
                },
                new TextBlock
                {
                    Text = "Nothing is open that can be captured. Restore a window and try again.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = _palette.Muted,
                    IsVisible = windows.Count == 0,
                    Margin = new Thickness(0, 0, 0, 8),
                    [DockPanel.DockProperty] = Dock.Top,
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0),
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Children = { cancel, capture },
                },
                _list,
            },
        };

        // Focus waits for Opened because a control cannot take keyboard focus before its window is
        // shown.
        Opened += (_, _) => _list.Focus();

        // Enter captures; Escape cancels. Both straight away, from anywhere in the window.
        KeyDown += OnKeyDown;

        // Closing for any other reason — the X button, Alt+F4 — is a cancel, not a wait
        // forever. The caller awaiting this must always get an answer.
        Closed += (_, _) => _picked.TrySetResult(null);
    }

    public IReadOnlyList<CapturableWindow> Windows { get; }

    /// <summary>The chosen window, or null when the user backed out. Completes at most once.</summary>
    public Task<CapturableWindow?> Result => _picked.Task;

    /// <summary>Lists <paramref name="windows"/> and resolves with the one to capture.</summary>
    /// <param name="excludeFromCapture">Applied to the picker before it appears. Optional.</param>
    public static Task<CapturableWindow?> ChooseAsync(
        IWindowEnumerator windows, Action<Window>? excludeFromCapture = null)
    {
        ArgumentNullException.ThrowIfNull(windows);
        // The windows are enumerated once, here. The picker keeps that snapshot, so a window
        // opened afterwards is not offered.
        var picker = new WindowPickerWindow(windows.GetTopLevelWindows());
        // The picker is on screen while the chosen window is captured, so it has to be hidden
        // from that capture BEFORE it appears.
        excludeFromCapture?.Invoke(picker);
        // The caller waits on Result, not on the window, so Show returns straight away.
        picker.Show();
        picker.Activate();
        return picker.Result;
    }

    /// <summary>One line per window: its program, then its title.</summary>
    internal static string Describe(CapturableWindow window)
    {
        // Whitespace-only names fall back too, so a line never starts blank, e.g. "notepad —
        // Untitled".
        var program = string.IsNullOrWhiteSpace(window.ProcessName) ? "Unknown program" : window.ProcessName;
        var title = string.IsNullOrWhiteSpace(window.Title) ? "(no title)" : window.Title;
        return $"{program} — {title}";
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so the list does not also act on the key.
            e.Handled = true;
            Cancel();
        }
        // Arrows move (the list handles that), Enter chooses.
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            PickSelected();
        }
    }

    private void PickSelected()
    {
        // Guards the empty list (index -1) and any index past the end. Nothing happens and the
        // picker stays open.
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= Windows.Count)
        {
            return;
        }
        // The result is set before Close, so the null from the Closed handler arrives second and
        // is ignored.
        _picked.TrySetResult(Windows[_list.SelectedIndex]);
        Close();
    }

    /// <summary>
    /// Closes to <b>choose nothing</b>.
    /// </summary>
    private void Cancel()
    {
        // TrySetResult, not SetResult: Close() fires Closed, which also TrySetResults(null),
        // so a second verdict is simply ignored.
        _picked.TrySetResult(null);
        Close();
    }
}
