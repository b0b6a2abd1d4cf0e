using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Design;
using Zenrenor.App.Views;

namespace Zenrenor.App.Editor;

/// <summary>
/// Asks what to do with unsaved markup before the editor closes.
/// </summary>
/// <remarks>
/// Says <i>what</i> would be lost rather than just whether anything is unsaved — "three
/// annotations" tells someone something "unsaved changes" deliberately does not.
/// Three buttons rather than OK/Cancel, because "save as a project" writes the
/// <i>project</i> file and that is not what "Save" on the toolbar means.
/// </remarks>
public sealed class CloseWarningDialog : Window
{
    /// <summary>
    /// Resolved once per dialog, so a theme change while the dialog is open does not recolour it.
    /// </summary>
    private readonly DualPalette _palette = DualPalette.Resolve();

    /// <summary>
    /// Stays at its default until a button is clicked, so closing by the window frame returns
    /// whatever that default value is.
    /// </summary>
    private CloseDecision _decision;

    /// <param name="annotationCount">How many annotations would be lost on discard.</param>
    public CloseWarningDialog(int annotationCount)
    {
        Title = "Keep your markup?";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = _palette.Panel;

        // Exactly one gets words; every other count, including zero, uses the numeral, e.g. "3
        // annotations".
        string subject = annotationCount == 1
            ? "one annotation"
            : $"{annotationCount} annotations";

        // Each button's help text becomes its tooltip and screen-reader help through Label, so the
        // consequence is announced, not just the label.
        Button cancel = Choice("Keep editing", "Go back to the editor and change nothing", CloseDecision.Cancel, primary: true);
        Button save = Choice("Save project", "Writes a project file you can reopen and keep editing", CloseDecision.SaveProject);
        Button discard = Choice("Close without saving", $"Closes the editor and loses {subject}", CloseDecision.Discard);

        Content = new Border
        {
            Padding = new Avalonia.Thickness(24),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    EditorAccessibility.Decorative(new TextBlock
                    {
                        Text = "Keep your markup?",
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = _palette.Heading,
                    }),
                    EditorAccessibility.Decorative(new TextBlock
                    {
                        Text = $"You have drawn {subject} that has not been saved as a project. "
                             + "Closing now loses it.\n\nThe screenshot itself is already safe on disk "
                             + "— this is only about keeping the markup editable.",
                        FontSize = 13,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground = _palette.Body,
                    }),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Children = { discard, save, cancel },
                    },
                },
            },
        };

        // Focus starts on "keep editing" — the least destructive choice.
        Opened += (_, _) => cancel.Focus();
    }

    /// <summary>What the person chose.</summary>
    public CloseDecision Decision => _decision;

    /// <summary>Builds one choice; each closes the dialog with its decision.</summary>
    private Button Choice(string label, string help, CloseDecision decision, bool primary = false)
    {
        Button button = new()
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 12 }),
            Padding = new Avalonia.Thickness(14, 8),
        };
        if (primary)
        {
            button.Classes.Add("primary");
        }

        // The visible caption is marked decorative, so this name is the only thing a screen reader
        // reads for the button.
        _ = button.Label(label, help);
        button.Click += (_, _) =>
        {
            // The decision is recorded before Close, because ShowDialog completes when the window
            // closes and AskAsync reads it straight after.
            _decision = decision;
            Close();
        };

        return button;
    }

    /// <summary>
    /// Shows the dialog modally over <paramref name="owner"/> and returns the choice.
    /// </summary>
    /// <remarks>
    /// Modal rather than non-modal: the question has to be answered before the window it is
    /// asking about disappears. <paramref name="owner"/> may be null, in which case the dialog
    /// cannot be modal; it is shown on its own and the answer is <see cref="CloseDecision.Cancel"/>.
    /// </remarks>
    public static async Task<CloseDecision> AskAsync(Window? owner, int annotationCount)
    {
        var dialog = new CloseWarningDialog(annotationCount);
        if (owner is null)
        {
            // Without an owner the dialog is shown but not awaited; its later choice is never
            // returned, and the caller gets Cancel so nothing is lost.
            dialog.Show();
            return CloseDecision.Cancel;
        }

        await dialog.ShowDialog(owner);
        return dialog.Decision;
    }
}
