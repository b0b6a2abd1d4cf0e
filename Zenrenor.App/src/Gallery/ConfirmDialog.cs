using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Design;

namespace Zenrenor.App.Gallery;

/// <summary>
/// The mock modal: a question and a yes/no pair over the gallery. Flat and
/// quiet, the same surface as <see cref="PromptDialog"/>, so asking before a
/// delete looks like part of the app rather than the platform.
/// </summary>
internal sealed class ConfirmDialog : Window
{
    /// <summary>
    /// This starts false, so closing the window any way other than the confirm button resolves to
    /// no.
    /// </summary>
    private bool _answer;

    private ConfirmDialog(string title, string message, string confirmLabel, bool danger)
    {
        Title = title;
        Width = 520;
        // The width is fixed and the height follows the content, so a long message wraps downward
        // instead of widening the window.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = GalleryTheme.Background;

        // Danger only swaps the accent brush for the danger brush. The label and behaviour stay
        // the same.
        var confirm = new Button
        {
            Content = new TextBlock { Text = confirmLabel, FontSize = 13 },
            Background = danger ? GalleryTheme.Danger : GalleryTheme.Accent,
            Foreground = Tokens.TextOnAccentBrush,
            FontWeight = FontWeight.SemiBold,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(16, 9),
        };
        // Cancel is the default button, so Enter answers no, the same answer Escape gives. Only
        // activating confirm says yes.
        var cancel = new Button
        {
            Content = new TextBlock { Text = "Cancel", FontSize = 13 },
            Background = GalleryTheme.SurfaceRaised,
            Foreground = GalleryTheme.Text,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(16, 9),
            IsDefault = true,
        };
        confirm.Click += (_, _) => { _answer = true; Close(); };
        cancel.Click += (_, _) => { _answer = false; Close(); };

        var content = new Border { Padding = new Avalonia.Thickness(22, 24) };
        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = GalleryTheme.Text,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
        });
        panel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = GalleryTheme.TextMuted,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
        });
        // Cancel is added before confirm, so confirm sits at the far right of the row.
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { cancel, confirm },
        });
        content.Child = panel;
        Content = content;

        // Escape backs out with the safe answer; a deletion is confirmed by the
        // click, not a reflexive keystroke.
        KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Escape)
            {
                return;
            }
            _answer = false;
            Close();
        };
    }

    /// <summary>Opens as a modal over the gallery and resolves to the answer.</summary>
    public static async Task<bool> AskAsync(
        Window owner, string title, string message, string confirmLabel, bool danger = false)
    {
        var dialog = new ConfirmDialog(title, message, confirmLabel, danger);
        await dialog.ShowDialog(owner);
        // This is read after ShowDialog completes, once the window has closed and the answer can
        // no longer change.
        return dialog._answer;
    }
}
