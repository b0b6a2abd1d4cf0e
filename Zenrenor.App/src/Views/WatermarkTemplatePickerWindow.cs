/*
 * A modal window lists saved watermark templates by name and hands back the one the user confirms.
 * AskAsync builds the window, shows it over the owner and reads Result once it has closed. Both
 * buttons close the window, but only the confirming one copies the list's selected item into
 * _result. Cancelling, closing the window another way, or confirming with nothing selected all
 * leave the answer null.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Editor;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.Core.Captures;

namespace Zenrenor.App.Views;

/// <summary>
/// Picks which saved watermark is stamped onto the selected captures. It lists the names only,
/// so this stays a quick, contained choice.
/// </summary>
public sealed class WatermarkTemplatePickerWindow : Window
{
    private readonly DualPalette _palette;
    private readonly ListBox _list;
    /// <summary>
    /// Stays null unless the confirm button is clicked while a template is selected; Result exposes
    /// it after the window closes.
    /// </summary>
    private WatermarkTemplate? _result;

    public WatermarkTemplatePickerWindow(IReadOnlyList<WatermarkTemplate> templates)
    {
        ArgumentNullException.ThrowIfNull(templates);

        _palette = DualPalette.Resolve();
        Title = "Choose a watermark";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = _palette.Panel;

        // The binding path shows each template's Name property as its row text, so nothing else
        // about a template is visible here.
        _list = new ListBox { ItemsSource = templates, MaxHeight = 320, DisplayMemberBinding = new Avalonia.Data.Binding("Name") };
        // Preselects the first template so an immediate confirm picks it; if nothing ends up
        // selected, confirming still returns null.
        _list.SelectedIndex = 0;
        AutomationProperties.SetName(_list, "Saved watermarks");

        var cancel = Choice("Cancel", "Close without watermarking anything", confirmed: false, primary: false);
        var confirm = Choice("Watermark", "Stamps the chosen watermark on every selected capture", confirmed: true, primary: true);

        Content = new Border
        {
            Padding = new Thickness(24),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    EditorAccessibility.Decorative(new TextBlock { Text = "Which watermark?", FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = _palette.Heading }),
                    EditorAccessibility.Decorative(new TextBlock
                    {
                        Text = "This is stamped on every capture in the selection.",
                        FontSize = 12, Foreground = _palette.Muted, TextWrapping = TextWrapping.Wrap,
                    }),
                    _list,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { cancel, confirm },
                    },
                },
            },
        };
        // Focus moves to the list on opening so the arrow keys change the choice at once.
        Opened += (_, _) => _list.Focus();
    }

    /// <summary>The chosen watermark, or null when it was cancelled.</summary>
    public WatermarkTemplate? Result => _result;

    private Button Choice(string label, string help, bool confirmed, bool primary)
    {
        var button = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 12 }),
            Padding = new Thickness(14, 8),
        };
        if (primary) button.Classes.Add("primary");
        EditorAccessibility.Label(button, label, help);
        button.Click += (_, _) =>
        {
            // The type pattern both checks that a template is selected and casts it, so a confirm
            // with no selection leaves _result null.
            if (confirmed && _list.SelectedItem is WatermarkTemplate choice) _result = choice;
            Close();
        };
        return button;
    }

    public static async Task<WatermarkTemplate?> AskAsync(Window owner, IReadOnlyList<WatermarkTemplate> templates)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var dialog = new WatermarkTemplatePickerWindow(templates);
        // ShowDialog completes only after Close runs, so Result is final by the time it is read.
        await dialog.ShowDialog(owner);
        return dialog.Result;
    }
}
