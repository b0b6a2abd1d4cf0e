/*
 * Builds a fixed-width Avalonia window that shows a save warning's title and message and offers
 * three choices: cancel, save the project anyway, or export a flattened image. Choice creates each
 * button; a click stores that button's decision in the shared _decision field and closes the
 * window. AskAsync builds the dialog, shows it modally over an owner and, once it closes, returns
 * the stored decision.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenrenor.App.Views;
using Zenrenor.Core.Documents;

namespace Zenrenor.App.Editor;

/// <summary>
/// A native dialog that asks before a project carrying hidden pixels gets
/// saved as the capture's primary artifact.
/// </summary>
public sealed class SaveWarningDialog : Window
{
    private readonly DualPalette _palette;
    /// <summary>
    /// Starts as Cancel, so closing the window without clicking a button reports Cancel.
    /// </summary>
    private SaveDecision _decision = SaveDecision.Cancel;

    /// <summary>The dialog makes no sense without the warning it explains.</summary>
    public SaveWarningDialog(SaveWarning warning)
    {
        // Throws before any window property is set, since the title and message both come from the
        // warning.
        ArgumentNullException.ThrowIfNull(warning);
        _palette = DualPalette.Resolve();

        Title = warning.Title;
        Width = 520;
        // The width is fixed at 520 and the height follows the content, so a long message wraps
        // onto more lines instead of widening the window.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = _palette.Panel;

        Button exportInstead = Choice("Export a flattened image instead",
            "The hidden pixels are genuinely gone from an exported image",
            SaveDecision.ExportFlattenedInstead, primary: true);
        Button keepEditing = Choice("Save the project anyway",
            "Keeps everything editable, including what you hid",
            SaveDecision.SaveAnyway, primary: false);
        Button cancel = Choice("Cancel", "Do not save anything",
            SaveDecision.Cancel, primary: false);

        // The buttons are right-aligned in the order cancel, save anyway, export, which puts the
        // recommended export at the far right.
        Content = new Border
        {
            Padding = new Thickness(24),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    EditorAccessibility.Decorative(new TextBlock
                    {
                        Text = warning.Title, FontSize = 18, FontWeight = FontWeight.SemiBold,
                        Foreground = _palette.Heading,
                    }),
                    EditorAccessibility.Decorative(new TextBlock
                    {
                        Text = warning.Message, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                        Foreground = _palette.Body,
                    }),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { cancel, keepEditing, exportInstead },
                    },
                },
            },
        };

        // Exporting instead is the recommended action, so it gets focus first.
        Opened += (_, _) => exportInstead.Focus();
    }

    /// <summary>What the person chose.</summary>
    public SaveDecision Decision => _decision;

    private Button Choice(string label, string help, SaveDecision decision, bool primary)
    {
        var button = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 12 }),
            Padding = new Thickness(14, 8),
        };
        if (primary)
        {
            // Only the export button gets the "primary" style class.
            button.Classes.Add("primary");
        }

        EditorAccessibility.Label(button, label, help);
        button.Click += (_, _) =>
        {
            // The decision is stored before Close, so it is already set when the awaited
            // ShowDialog in AskAsync completes.
            _decision = decision;
            Close();
        };
        return button;
    }

    /// <summary>
    /// Shows the dialog over <paramref name="owner"/> and reports the
    /// decision, defaulting to cancelling when there's no window to own it.
    /// </summary>
    public static async Task<SaveDecision> AskAsync(Window? owner, SaveWarning warning)
    {
        var dialog = new SaveWarningDialog(warning);
        if (owner is null)
        {
            // With no owner, the window is shown non-modally and Cancel is returned at once,
            // without waiting for a click.
            dialog.Show();
            return SaveDecision.Cancel;
        }

        await dialog.ShowDialog(owner);
        return dialog.Decision;
    }
}
