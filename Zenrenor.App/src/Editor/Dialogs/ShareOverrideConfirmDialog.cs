using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Sharing;
using Zenrenor.App.Views;
using Zenrenor.Core.Diagnostics;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// The one confirmation surface behind the §42.3 override — the same dialog whether it is standing in
/// front of an image, a bulk export, or text about to reach the clipboard. The exact wording comes from
/// <see cref="ShareOverrideConfirmation"/> so it can be settled without building this dialog.
///
/// <para>"Go back" is the default (the focused button): backing out is by far the most likely answer once
/// someone has read what this says, and the primary action of an override is the unusual one. The cancel
/// button carries "primary" styling to reinforce that this is the safe reading.</para>
///
/// <para>A transcript line is written to the diagnostic log only when the person presses
/// "Continue anyway"; backing out is not an override and is not logged.</para>
/// </summary>
public sealed class ShareOverrideConfirmDialog : Window
{
    private readonly DualPalette _palette;
    private bool _confirmed;

    public ShareOverrideConfirmDialog(ShareOverrideConfirmation confirmation)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        _palette = DualPalette.Resolve();

        Title = confirmation.Title;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = _palette.Panel;

        var cancel = Choice("Go back", "Return to the review screen", confirm: false, primary: true);
        var confirm = Choice("Continue anyway", "Sends it unredacted", confirm: true, primary: false);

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
                        Text = confirmation.Title,
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = _palette.Heading
                    }),
                    EditorAccessibility.Decorative(new TextBlock
                    {
                        Text = confirmation.Message,
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = _palette.Body
                    }),
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { confirm, cancel } }
                }
            }
        };

        // Focus goes to "Go back", so pressing Enter straight away backs out instead of sending.
        Opened += delegate { cancel.Focus(); };
    }

    /// <summary>True when the person chose "Continue anyway" rather than backing out. Only this runs the
    /// action the prompt stood in front of, and only this writes the audit line.</summary>
    public bool Confirmed => _confirmed;

    private Button Choice(string label, string help, bool confirm, bool primary)
    {
        var button = new Button { Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 12 }), Padding = new Thickness(14, 8) };
        if (primary)
        {
            button.Classes.Add("primary");
        }

        EditorAccessibility.Label(button, label, help);
        button.Click += delegate
        {
            // Whichever button closes the window sets the flag; closing by any other means leaves
            // it false, which counts as backing out.
            _confirmed = confirm;
            Close();
        };
        return button;
    }

    /// <summary>
    /// Shows the confirmation and, when the person goes ahead, leaves a transcript line — so the
    /// exception can be told apart from a clean export when the log is later read. The audit line is the
    /// confirmation's own: it names the count and the kind, never the flagged text.
    /// </summary>
    public static async Task<bool> AskAsync(Window? owner, ShareOverrideConfirmation confirmation)
    {
        // When the override is not allowed, it is not offered, and nothing is written.
        if (!ShareGateServices.OverrideAllowed())
        {
            // The override is never offered here, so the caller gets the same false as a person
            // who backed out.
            return false;
        }

        // The dialog is built before the owner check, so a null confirmation still throws even
        // when no owner is given.
        var dialog = new ShareOverrideConfirmDialog(confirmation);
        if (owner is null)
        {
            // Without an owner there is nothing to show over, so nothing is confirmed — the same answer
            // as backing out.
            return false;
        }

        await dialog.ShowDialog(owner);
        // The line is written after the dialog closes and only when confirmed; it carries only
        // AuditSummary, so no flagged text reaches the log.
        if (dialog.Confirmed)
        {
            // The person chose "Continue anyway" — an export exactly as-is is never silent.
            Zenrenor.Core.Diagnostics.CrashLog.Write("Sensitive-content override: sent unredacted. " + confirmation.AuditSummary);
        }

        return dialog.Confirmed;
    }
}
