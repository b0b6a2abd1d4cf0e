using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Design;
using Zenrenor.App.Views;
using Zenrenor.Core.Export;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// An empty subclass so a string collection can be named as a concrete type.
/// </summary>
internal sealed class ObservableList : System.Collections.ObjectModel.ObservableCollection<string>
{
}

/// <summary>
/// A format presented in the export dialog.
/// </summary>
/// <param name="Label">The human-readable label shown in the format dropdown.</param>
/// <param name="Format">The <see cref="ImageFormat" /> this entry selects.</param>
/// <remarks>
/// The list is built from <see cref="ImageExporter.AvailableFormats" />, so the label
/// and the encoder come from the same place.
/// </remarks>
public sealed record OutputFormat(string Label, ImageFormat Format)
{
    /// <summary>The formats the exporter offers, in the order it reports them.</summary>
    public static readonly OutputFormat[] All = Build();

    /// <summary>
    /// A new exporter is made once, when All is first touched; entries keep the exporter's order,
    /// and an exporter reporting no formats leaves an empty dropdown.
    /// </summary>
    private static OutputFormat[] Build()
    {
        var list = new List<OutputFormat>();
        var exporter = new ImageExporter();
        list.AddRange(exporter.AvailableFormats.Select(f => new OutputFormat(f.DisplayName, f.Format)));
        return list.ToArray();
    }

    /// <summary>
    /// The dropdown shows items through ToString, so this is what the user reads for each format.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Everything the redaction confirmation needs to put to the user. Kept separate
/// from the window so the wording is testable without a display.
/// </summary>
public sealed record RedactionConfirmation
{
    /// <summary>
    /// How many values will be destroyed.
    /// </summary>
    public required int Count { get; init; }

    /// <summary>
    /// Values that were found but could not be located. They are not redacted and
    /// the user should be told, not left to wonder.
    /// </summary>
    public required int CannotBeLocated { get; init; }

    /// <summary>
    /// Whether block-fill or pixelation is in use.
    /// </summary>
    public required Zenrenor.Core.Redaction.RedactionStyle Style { get; init; }

    /// <summary>
    /// Whether the capture has a file on disk behind it. A clipboard bitmap does
    /// not, and for it the explanation about the file on disk would be wrong.
    /// </summary>
    public required bool HasSourceFile { get; init; }

    /// <summary>
    /// Whether the user has asked for the capture file on disk to be overwritten.
    /// Stated rather than left as a surprise: that destroys the original capture.
    /// </summary>
    public required bool WillOverwriteSource { get; init; }

    /// <summary>
    /// The heading — "Redact 1 value?" / "Redact 3 values?".
    /// </summary>
    public string Title => Count == 1 ? "Redact 1 value?" : $"Redact {Count} values?";

    /// <summary>
    /// The full explanation. One paragraph about what is destroyed, then one about
    /// what the file on disk still holds, because those differ.
    /// </summary>
    public string Message
    {
        get
        {
            var lines = new List<string>
            {
                Count == 1
                    ? "The pixels behind this value will be painted over and destroyed."
                    : $"The pixels behind these {Count} values will be painted over and destroyed.",

                "This cannot be undone. Ctrl+Z will not bring them back — the original pixels are not kept anywhere for it to restore.",
            };

            // Block fill adds no warning; only pixelate gets the extra paragraph, placed before
            // the located and file paragraphs.
            if (Style == Zenrenor.Core.Redaction.RedactionStyle.Pixelate)
            {
                lines.Add("You have chosen pixelate, which is the weaker of the two. The original pixels are gone either way, but block averages can be worked back to a short value such as a PIN. A solid block leaves nothing.");
            }

            // Zero means every found value was located, and no paragraph is added; the count is
            // only worded, never listed, so this stays short for any number.
            if (CannotBeLocated > 0)
            {
                lines.Add(
                    $"{CannotBeLocated} other {(CannotBeLocated == 1 ? "value was" : "values were")} " +
                    $"found but could not be located in the image. Nothing will cover " +
                    $"{(CannotBeLocated == 1 ? "it" : "them")}.");
            }

            // Overwrite is only mentioned when a source file exists; a clipboard capture with the
            // overwrite flag set gets neither paragraph, since there is no file to talk about.
            if (HasSourceFile && WillOverwriteSource)
            {
                lines.Add("The capture file on disk will be overwritten with the redacted image, so the original is gone from there too.");
            }
            else if (HasSourceFile)
            {
                // The half that is easy to miss: the capture file keeps the original,
                // and its text is read from that file, so a value hidden only in the
                // export can come back into gallery search.
                lines.Add("The capture file on disk will keep the original. Its text is read again from that file, so this value can come back into gallery search. Tick \"save over the capture file\" if you want it gone everywhere.");
            }

            // Paragraphs are joined by a blank line, so "Redact 3 values?" with pixelate and a
            // source file kept yields four paragraphs: destroyed, no undo, pixelate, file on disk.
            return string.Join("\n\n", lines);
        }
    }
}

/// <summary>
/// A dialog with only two answers — redact, or leave the image as it is.
/// </summary>
/// <remarks>
/// <para>
/// Applying a redaction destroys image data on purpose and permanently. The
/// confirming button is the emphasised one, and its words ("Redact it") say what
/// it does.
/// </para>
/// <para>
/// <see cref="_confirmed" /> is set only by the buttons' own clicks, so any other
/// way of closing the window leaves it unconfirmed.
/// </para>
/// </remarks>
public sealed class RedactionConfirmDialog : Window
{
    private readonly DualPalette _palette;
    private bool _confirmed;

    public RedactionConfirmDialog(RedactionConfirmation confirmation)
    {
        ArgumentNullException.ThrowIfNull(confirmation);

        _palette = DualPalette.Resolve();

        Title = confirmation.Title;
        Width = 540;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = _palette.Panel;

        var cancel = Choice("Cancel", "Leave the image as it is", confirm: false, primary: false);
        var confirm = Choice(
            confirmation.Count == 1 ? "Redact it" : $"Redact {confirmation.Count}",
            "Destroys the pixels. There is no way back",
            confirm: true,
            primary: true);

        var root = new Border { Padding = new Thickness(24) };
        var stack = new StackPanel { Spacing = 16 };

        stack.Children.Add(EditorAccessibility.Decorative(new TextBlock
        {
            Text = confirmation.Title, FontSize = 18, FontWeight = FontWeight.SemiBold,
            Foreground = _palette.Heading,
        }));
        stack.Children.Add(EditorAccessibility.Decorative(new TextBlock
        {
            Text = confirmation.Message, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Body,
        }));

        // "Cancel" is last; the confirm button carries the "primary" class.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Confirm is added first so Cancel ends up rightmost and last, matching the comment above
        // the panel.
        buttons.Children.Add(confirm);
        buttons.Children.Add(cancel);
        stack.Children.Add(buttons);

        root.Child = stack;
        Content = root;

        // The cancel — the safe answer, and what a keystroke should land on.
        Opened += (_, _) => cancel.Focus();
    }

    public bool Confirmed => _confirmed;

    private Button Choice(string label, string help, bool confirm, bool primary)
    {
        var button = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 12 }),
            Padding = new Thickness(14, 8, 14, 8),
        };
        if (primary)
        {
            button.Classes.Add("primary");
        }

        EditorAccessibility.Label(button, label, help);
        button.Click += (_, _) =>
        {
            // Only the two buttons write this flag, so closing with the title bar, Alt+F4 or
            // Escape leaves it false and counts as a refusal.
            _confirmed = confirm;
            Close();
        };
        return button;
    }

    // The answer is read only after the dialog has actually closed.
    public static async Task<bool> AskAsync(Window? owner, RedactionConfirmation confirmation)
    {
        var dialog = new RedactionConfirmDialog(confirmation);

        if (owner is null)
        {
            return false;
        }

        await dialog.ShowDialog(owner);
        return dialog.Confirmed;
    }
}

/// <summary>
/// Shows what was destroyed, and lets it be copied to the clipboard in a form
/// someone outside the room can read.
/// </summary>
/// <remarks>
/// <b>Says "not verified" when it is not verified.</b> The headline turns on the
/// result of the byte scan of the exported file, so a failed scan is never shown
/// as success.
/// </remarks>
public sealed class RedactionReceiptWindow : Window
{
    private readonly DualPalette _palette;
    private readonly Zenrenor.Core.Redaction.RedactionReceipt _receipt;
    private TextBlock? _copyStatus;

    public RedactionReceiptWindow(Zenrenor.Core.Redaction.RedactionReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        _receipt = receipt;
        _palette = DualPalette.Resolve();

        // The headline turns on the verification result: green only when the
        // byte scan actually passed.
        var verified = receipt.ByteScanPassed;
        // The headline reads only ByteScanPassed, so any result other than a pass, including a
        // scan that never ran and left it false, shows the FAILED wording in the danger colour.
        var headline = verified
            ? "Byte-scan verification passed — none of the destroyed values were found in the exported file."
            : "Byte-scan verification FAILED — do not send this file until it has been reviewed. See the list below.";

        Title = "Redaction Receipt";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = _palette.Panel;

        var close = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = "Close", FontSize = 12 }),
            Padding = new Thickness(14, 8, 14, 8),
        };
        EditorAccessibility.Label(close, "Close", "Dismiss the receipt");
        close.Click += (_, _) => Close();

        var copy = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = "Copy", FontSize = 12 }),
            Padding = new Thickness(14, 8, 14, 8),
        };
        EditorAccessibility.Label(copy, "Copy", "Copies the receipt as text, for pasting into an email or a ticket");
        copy.Click += async (_, _) => await CopyToClipboardAsync();

        _copyStatus = EditorAccessibility.Decorative(new TextBlock
        {
            Text = string.Empty, FontSize = 11, Foreground = Tokens.GoodBrush,
        });

        var root = new Border { Padding = new Thickness(24) };
        var stack = new StackPanel { Spacing = 16 };

        stack.Children.Add(EditorAccessibility.Decorative(new TextBlock
        {
            Text = "Redaction Receipt", FontSize = 18, FontWeight = FontWeight.SemiBold,
            Foreground = _palette.Heading,
        }));

        stack.Children.Add(EditorAccessibility.Decorative(new TextBlock
        {
            Text = headline, FontSize = 14, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = verified ? Tokens.GoodBrush : Tokens.DangerBrush,
        }));

        stack.Children.Add(LabelList(receipt));

        stack.Children.Add(EditorAccessibility.Decorative(new TextBlock
        {
            Text = $"Exported file: {receipt.ExportedFileName}\nSHA-256: {receipt.Sha256Hex}",
            FontSize = 11, FontFamily = FontFamily.Parse("Consolas,Cascadia Mono,monospace"),
            TextWrapping = TextWrapping.Wrap, Foreground = Tokens.TextMutedBrush,
        }));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(copy);
        buttons.Children.Add(close);
        // The status text sits after the buttons in the same row and starts empty, so nothing
        // shows until a copy is tried.
        buttons.Children.Add(_copyStatus);
        stack.Children.Add(buttons);

        root.Child = stack;
        Content = root;

        // Close, not Copy, takes first focus, so a stray keystroke dismisses rather than writes to
        // the clipboard.
        Opened += (_, _) => close.Focus();
    }

    private static StackPanel LabelList(Zenrenor.Core.Redaction.RedactionReceipt receipt)
    {
        // The header count comes from the same Labels list as the rows below, so "Identifiers
        // destroyed (0):" with no rows is shown for an empty receipt.
        var header = EditorAccessibility.Decorative(new TextBlock
        {
            Text = receipt.Labels.Count == 1
                ? "Identifier destroyed (1):"
                : $"Identifiers destroyed ({receipt.Labels.Count}):",
            FontSize = 13, FontWeight = FontWeight.SemiBold,
        });

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(header);
        foreach (var label in receipt.Labels)
        {
            panel.Children.Add(EditorAccessibility.Decorative(new TextBlock
            {
                Text = "  •  " + label, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            }));
        }

        return panel;
    }

    private async Task CopyToClipboardAsync()
    {
        // A window not yet attached to a top level, or a platform without a clipboard, yields null
        // here; the user is told in red instead of the click doing nothing.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            if (_copyStatus is not null)
            {
                _copyStatus.Foreground = Tokens.DangerBrush;
                _copyStatus.Text = "Clipboard is not available here.";
            }

            return;
        }

        // The copied text comes from the receipt's own ToPlainText, not from the controls, so it
        // does not depend on what the window happens to show.
        await clipboard.SetTextAsync(_receipt.ToPlainText());

        if (_copyStatus is not null)
        {
            _copyStatus.Foreground = Tokens.GoodBrush;
            // Colour is set on each attempt because an earlier failure may have left it red.
            _copyStatus.Text = "Copied.";
        }
    }

    internal static Action<Zenrenor.Core.Redaction.RedactionReceipt>? ShowForTest { get; set; }

    /// <summary>
    /// Shows the receipt as a dialog of the owner when there is one, otherwise as a
    /// plain window.
    /// </summary>
    public static async Task ShowAsync(Window? owner, Zenrenor.Core.Redaction.RedactionReceipt receipt)
    {
        // The hook is read once into a local so a test clearing it concurrently cannot cause a
        // null call; when set, no window is created at all.
        var hook = ShowForTest;
        if (hook is not null)
        {
            hook(receipt);
            return;
        }

        var window = new RedactionReceiptWindow(receipt);

        // Without an owner the receipt opens as a modeless window and this method returns at once,
        // without waiting for it to close.
        if (owner is null)
        {
            window.Show();
        }
        else
        {
            await window.ShowDialog(owner);
        }
    }
}
