/*
 * Builds a modal text prompt with up to eight suggestion chips, and resolves to the typed text or
 * to null. The constructor lays out the title, message, input, chips and a button pair. Chip
 * clicks copy their value into the input. Confirm, cancel and Escape each set _answer before
 * calling Close. AskAsync awaits ShowDialog and then reads that field.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenrenor.App.Design;

namespace Zenrenor.App.Gallery;

/// <summary>
/// The mock modal: one text question with suggestion chips, answered or
/// cancelled. Tags go tappable so what exists already never has to be
/// re-typed.
/// </summary>
internal sealed class PromptDialog : Window
{
    private readonly TextBox _input;
    /// <summary>
    /// Null until the confirm button copies the input's text in. Closing through cancel, Escape or
    /// the window frame leaves it null, and AskAsync returns it as it stands.
    /// </summary>
    private string? _answer;

    private PromptDialog(
        string title,
        string message,
        IReadOnlyList<string> suggestions,
        string confirmLabel,
        string? initialValue)
    {
        Title = title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = GalleryTheme.Background;

        _input = new TextBox
        {
            Background = GalleryTheme.SurfaceRaised,
            Foreground = GalleryTheme.Text,
            BorderBrush = GalleryTheme.Border,
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(9, 8),
            FontSize = 13,
        };

        var chips = new WrapPanel { Orientation = Orientation.Horizontal };
        // Only the first eight suggestions become chips, taken in the caller's order. Given twenty
        // tags, the last twelve get no chip.
        foreach (var suggestion in suggestions.Take(8))
        {
            // Each chip's click handler captures its own value, so every chip writes its own text.
            var value = suggestion;
            var chip = new Button
            {
                Content = new TextBlock { Text = value, FontSize = 11 },
                Background = GalleryTheme.SurfaceRaised,
                Foreground = GalleryTheme.TextMuted,
                BorderThickness = new Avalonia.Thickness(0),
                CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(8, 3),
                Margin = new Avalonia.Thickness(0, 0, 5, 5),
            };
            chip.Click += (_, _) =>
            {
                // Replaces whatever is typed instead of appending, so a chip always yields exactly
                // one existing value.
                _input.Text = value;
            };
            chips.Children.Add(chip);
        }

        // IsDefault lets Enter confirm the prompt. ConfirmDialog does the opposite and makes
        // Cancel the default.
        var add = new Button
        {
            Content = new TextBlock { Text = confirmLabel, FontSize = 13 },
            Background = GalleryTheme.Accent,
            Foreground = Tokens.TextOnAccentBrush,
            FontWeight = FontWeight.SemiBold,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(16, 9),
            IsDefault = true,
        };
        var cancel = new Button
        {
            Content = new TextBlock { Text = "Cancel", FontSize = 13 },
            Background = GalleryTheme.SurfaceRaised,
            Foreground = GalleryTheme.Text,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(16, 9),
        };
        add.Click += (_, _) =>
        {
            // The text goes back untrimmed and may be empty or whitespace. Callers decide what an
            // empty answer means.
            _answer = _input.Text;
            Close();
        };
        cancel.Click += (_, _) =>
        {
            _answer = null;
            Close();
        };

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = GalleryTheme.Text,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
        });
        content.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = GalleryTheme.TextMuted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(_input);
        // The chip row is added only when at least one suggestion exists, so an empty list leaves
        // no blank gap in the stack's spacing.
        if (chips.Children.Count > 0)
        {
            content.Children.Add(chips);
        }
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { cancel, add },
        });
        Content = new Border
        {
            Padding = new Avalonia.Thickness(22, 24),
            Child = content,
        };

        // Prefilling happens before Opened fires, so the caret placement below sees this text.
        if (!string.IsNullOrEmpty(initialValue))
        {
            _input.Text = initialValue;
        }
        // Focus and caret wait until the window is actually open. With an initial value of
        // "draft", the caret lands at index 5, the end, ready for further typing.
        Opened += (_, _) =>
        {
            _input.Focus();
            _input.CaretIndex = _input.Text?.Length ?? 0;
        };
        // Escape gives the same null answer as the cancel button.
        KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Escape)
            {
                return;
            }
            _answer = null;
            Close();
        };
    }

    /// <summary>Opens as a modal over the gallery and resolves to the answer.</summary>
    public static async Task<string?> AskAsync(
        Window owner,
        string title,
        string message,
        IReadOnlyList<string> suggestions,
        string confirmLabel = "Add",
        string? initialValue = null)
    {
        // ShowDialog completes only when the window closes, so _answer is read after whichever
        // handler set it.
        var dialog = new PromptDialog(title, message, suggestions, confirmLabel, initialValue);
        await dialog.ShowDialog(owner);
        return dialog._answer;
    }
}
