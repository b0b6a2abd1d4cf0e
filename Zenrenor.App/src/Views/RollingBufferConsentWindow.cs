using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Design;
using Zenrenor.Core.Buffering;

namespace Zenrenor.App.Views;

/// <summary>
/// The consent screen: what the rolling buffer keeps, and how to turn it off.
/// </summary>
/// <remarks>
/// Every word of the disclosure comes out of <see cref="RollingFrameBuffer.Disclosure"/>,
/// so the screen and the tests cannot drift apart.
///
/// Defaults to the answer that keeps the buffer off: the window opens with the
/// accepting checkbox unticked and its button disabled, and closing the
/// window is a no.
/// </remarks>
public sealed class RollingBufferConsentWindow : Window
{
    private readonly Action<bool>? _answered;
    private readonly DualPalette _palette;
    /// <summary>
    /// Answer can be reached from both a button and the Closed event, so this guard makes the
    /// callback fire at most once.
    /// </summary>
    private bool _answeredAlready;

    public RollingBufferConsentWindow(RollingFrameBuffer buffer, Action<bool>? answered = null)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        _answered = answered;
        // Captured once at construction, so the screen shows the disclosure as it stood when the
        // window opened.
        DisclosureShown = buffer.Disclosure;

        Title = "ScreenSnip — the rolling buffer";
        Width = 640;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _palette = DualPalette.Resolve();
        RequestedThemeVariant = _palette.Variant;
        Background = _palette.Page;

        var accept = new CheckBox { Content = "I understand what this keeps.", Foreground = _palette.Body };
        // Gives screen readers a fuller label than the short visible text.
        AutomationProperties.SetName(accept, "I understand what the rolling buffer keeps");

        var turnOn = new Button
        {
            Content = "Turn it on",
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Tokens.BorderStrongBrush,
            Background = Tokens.AccentBrush,
            Foreground = Tokens.TextOnAccentBrush,
            IsEnabled = false,
        };
        var unlockHint = new TextBlock
        {
            Text = "Tick the box to turn it on.",
            FontSize = 11,
            Foreground = _palette.Faint,
            VerticalAlignment = VerticalAlignment.Center,
        };

        accept.IsCheckedChanged += (_, _) =>
        {
            // IsChecked is nullable; only an explicit true unlocks the button, so an indeterminate
            // state stays locked.
            var ticked = accept.IsChecked == true;
            turnOn.IsEnabled = ticked;

            // While the button is disabled it carries a 1px strong border; the
            // border goes the moment the box is ticked.
            turnOn.BorderThickness = new Thickness(ticked ? 0 : 1);

            // The hint disappears once the box is ticked, since it only explains why the button is
            // disabled.
            unlockHint.IsVisible = !ticked;
        };

        turnOn.Click += (_, _) => Answer(accepted: true);

        var leaveOff = new Button
        {
            Content = "Leave it off",
            Padding = new Thickness(14, 7),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(0),
            Background = _palette.Field,
            Foreground = _palette.Body,
        };
        leaveOff.Click += (_, _) => Answer(accepted: false);

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 16 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Keep the last {buffer.Options.Window.TotalSeconds:F0} seconds of your screen?",
            FontSize = 19,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Heading,
        });
        panel.Children.Add(DisclosureBlock(DisclosureShown, _palette));
        panel.Children.Add(new TextBlock
        {
            Text = "You can switch this off at any time in Settings. "
                + "Press Ctrl+Shift+B to save what is being held.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Faint,
        });
        panel.Children.Add(accept);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { unlockHint, leaveOff, turnOn },
        });

        Content = panel;
        // Closing by any route counts as a no; after a button answer this runs again but the guard
        // swallows it.
        Closed += (_, _) => Answer(accepted: false);
    }

    /// <summary>The words on screen — also how the tests read them.</summary>
    public string DisclosureShown { get; }

    /// <summary>
    /// The disclosure box: a 3px <see cref="Tokens.AccentBrush"/> left rule on a
    /// panel-coloured box holding the selectable disclosure text.
    /// </summary>
    private static Control DisclosureBlock(string disclosure, DualPalette palette)
        => new Border
        {
            Background = palette.Panel,
            BorderBrush = Tokens.AccentBrush,
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(2, 8, 8, 2),
            Padding = new Thickness(16, 14),
            Child = new SelectableTextBlock
            {
                Text = disclosure,
                FontSize = 13,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap,
                Foreground = palette.Body,
            },
        };

    private void Answer(bool accepted)
    {
        if (_answeredAlready)
        {
            return;
        }

        // Set before invoking the callback so a re-entrant close from inside it cannot report a
        // second answer.
        _answeredAlready = true;
        _answered?.Invoke(accepted);
        // Close raises Closed, which calls Answer again; the flag is already set, so the callback
        // is not invoked a second time with false.
        Close();
    }
}
