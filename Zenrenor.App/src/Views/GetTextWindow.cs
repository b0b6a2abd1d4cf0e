using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;
using Zenrenor.App.Design;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.App.Sharing;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Redaction;

namespace Zenrenor.App.Views;

/// <summary>
/// The result of "Get text in this capture": the words read from the capture's image.
///
/// The window opens at once, reading begins when it opens, and the text fills in when the
/// reading finishes.
///
/// "Copy all text" puts every word on the clipboard in reading order, or only the selected
/// words when there is a selection. "Save as .txt" writes the same text to a file. Both go
/// through the share gate first.
/// </summary>
public sealed class GetTextWindow : Window
{
    private readonly Func<SKBitmap, CancellationToken, Task<RecognisedText>> _recognise;
    private readonly Action<string> _copyText;
    private readonly SKBitmap _image;
    private readonly DualPalette _palette;
    private readonly SelectableTextBlock _surface;
    private readonly TextBlock _status;
    private readonly Button _copyPrimary;
    private readonly Button _saveAsText;
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>
    /// Replaces the sheet that confirms an override, so a headless test can answer it.
    /// </summary>
    internal static Func<bool>? ConfirmOverrideForTest { get; set; }

    /// <summary>
    /// Replaces the path the person picked for "Save as .txt", so a headless test can
    /// exercise a gated save without opening an operating system dialog.
    /// </summary>
    internal static Func<Window, Task<string?>>? PickSavePathForTest { get; set; }

    /// <summary>
    /// The window sizes itself to a share of the space the caller passes, within fixed bounds.
    /// </summary>
    public GetTextWindow(
        SKBitmap image,
        Func<SKBitmap, CancellationToken, Task<RecognisedText>> recognise,
        Action<string> copyText,
        double availableWidth,
        double availableHeight)
    {
        _image = image;
        _recognise = recognise;
        _copyText = copyText;
        _palette = DualPalette.Resolve();

        Title = "Text in this capture";
        SystemDecorations = SystemDecorations.None;
        CanResize = true;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = _palette.Page;
        RequestedThemeVariant = _palette.Variant;
        // With 1000 wide by 800 high available, this gives 550 by 520; a small display gets at
        // least 420 by 360, and a large one at most 720 by 640.
        Width = Math.Clamp(availableWidth * 0.55, 420, 720);
        Height = Math.Clamp(availableHeight * 0.65, 360, 640);

        // Selectable, so the person can copy a part as well as the whole, and so the "Copy all
        // text" button acts on the highlighted words. Copying always goes through the gated
        // clipboard rather than the platform's own.
        _surface = new SelectableTextBlock
        {
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 20,
            Foreground = _palette.Body,
            Padding = new Thickness(16),
        };
        // Marking the copy handled keeps the platform's own copy from running, so text leaves this
        // window only through CopyPrimaryAsync and the share gate.
        _surface.CopyingToClipboard += (_, e) => e.Handled = true; // the platform route would bypass the gate
        // Both ends of the selection are watched because a drag in either direction moves only one
        // of them, and the button label and word count must follow each change.
        _surface.PropertyChanged += (_, e) =>
        {
            if (e.Property == SelectableTextBlock.SelectionStartProperty ||
                e.Property == SelectableTextBlock.SelectionEndProperty)
            {
                UpdateButtons();
            }
        };

        var scroller = new ScrollViewer
        {
            Content = _surface,
            Background = _palette.Field,
        };

        _status = new TextBlock
        {
            Text = "Reading the text…",
            FontSize = 11,
            Foreground = _palette.Muted,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _saveAsText = Action("Save as .txt", "Save this text to a file", () => _ = SaveAsTextAsync());
        _copyPrimary = Action("Copy all text", "Copy every word, in reading order  (Ctrl+C)", () => _ = CopyPrimaryAsync());
        _copyPrimary.Classes.Add("primary");

        var privacy = new TextBlock
        {
            Text = "OCR text - check it reads correctly before you rely on it.",
            FontSize = 11,
            Foreground = _palette.Faint,
            Margin = new Thickness(16, 8, 16, 0),
        };

        var layout = new DockPanel();
        var titleBar = BuildToolbar();
        DockPanel.SetDock(titleBar, Dock.Top);
        DockPanel.SetDock(privacy, Dock.Top);
        layout.Children.Add(titleBar);
        layout.Children.Add(privacy);
        layout.Children.Add(scroller);
        Content = layout;

        // Runs before any text is read, so both actions start disabled while nothing has been read
        // yet.
        UpdateButtons();
        // Reading begins only once the window is shown, so the window appears at once and a
        // failure can be reported in its status line.
        Opened += async (_, _) => await RecogniseAsync();
        // Registered with handledEventsToo, because the selectable text consumes Ctrl+A and Ctrl+C
        // itself and they would otherwise never reach OnKeyDown.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);
        // Cancelling stops a reading still in progress from writing into a closed window.
        // RecogniseAsync then returns quietly on the cancellation.
        Closed += (_, _) => { _cancellation.Cancel(); _cancellation.Dispose(); };
    }

    private Control BuildToolbar()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(_saveAsText);
        actions.Children.Add(_copyPrimary);
        actions.Children.Add(Action("✕", "Close  (Esc)", Close));

        var bar = new DockPanel { Margin = new Thickness(10, 8) };
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        bar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = "Text in this capture",
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = _palette.Heading,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                _status,
            },
        });

        // The window has no title bar, so the person needs somewhere to drag it from and a
        // way to close it.
        var shell = new Border
        {
            Background = _palette.Panel,
            BorderBrush = Tokens.BorderBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = bar,
        };
        shell.PointerPressed += (_, e) =>
        {
            // Only the left button starts a move, so a right click on the bar does not drag the
            // window.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        };
        return shell;
    }

    private Button Action(string label, string tip, Action run)
    {
        var button = new Button { Content = new TextBlock { Text = label, FontSize = 12 }, Padding = new Thickness(11, 6), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(0), Background = _palette.Field, Foreground = _palette.Body };
        ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => run();
        return button;
    }

    private static void SetLabel(Button button, string label)
    {
        if (button.Content is TextBlock text)
        {
            text.Text = label;
        }
    }

    private async Task RecogniseAsync()
    {
        RecognisedText formatted;
        try
        {
            // ConfigureAwait(true) brings the rest of the method back to the UI thread, where the
            // text block and status are updated.
            formatted = await _recognise(_image, _cancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Report($"The text could not be read: {ex.Message}");
            return;
        }

        // _formatted is replaced only after a successful read, so a failed or cancelled reading
        // leaves it Empty and the actions disabled.
        _formatted = TextFormatter.Format(formatted);
        _surface.Text = _formatted.Text;
        Report(_formatted.IsEmpty ? "No text was found in this capture." : $"{_formatted.Words.Count} word{(_formatted.Words.Count == 1 ? "" : "s")} found.");
        UpdateButtons();
    }

    private Zenrenor.Core.Recognition.RecognisedText _formatted = Zenrenor.Core.Recognition.RecognisedText.Empty;

    private void UpdateButtons()
    {
        var (start, length) = NormalisedSelection();
        var selecting = length > 0;
        var label = selecting ? "Copy selection" : "Copy all text";
        SetLabel(_copyPrimary, label);
        AutomationProperties.SetName(_copyPrimary, label);
        ToolTip.SetTip(_copyPrimary, selecting ? "Copy the selected text  (Ctrl+C)" : "Copy every word, in reading order  (Ctrl+C)");
        // A selection alone enables copying, but saving always needs read text, because saving
        // always writes the whole of it.
        _copyPrimary.IsEnabled = selecting || !_formatted.IsEmpty;
        _saveAsText.IsEnabled = !_formatted.IsEmpty;

        if (selecting)
        {
            var end = start + length;
            // Only words lying wholly inside the selection are counted, so a word cut by either
            // end is left out.
            var count = _formatted.Words.Count(w => w.TextOffset >= start && w.TextEnd <= end);
            Report($"{count} word{(count == 1 ? "" : "s")} selected.");
        }
    }

    private async Task CopyPrimaryAsync()
    {
        if (_formatted.IsEmpty)
        {
            return;
        }

        var (start, length) = NormalisedSelection();
        if (length > 0)
        {
            // The selection ends come from the same text the block shows, so start plus length
            // stays within _formatted.Text.
            var selected = _formatted.Text.Substring(start, length);
            // The selection's own words, re-offset to it, because the share gate rules on the
            // words that reach it, not every word in the image.
            await CopyGatedAsync(selected, SliceFor(start, length), "Selection copied.").ConfigureAwait(true);
            return;
        }

        await CopyGatedAsync(_formatted.Text, _formatted, "All the text was copied.").ConfigureAwait(true);
    }

    private async Task CopyGatedAsync(string textToCopy, RecognisedText scanTarget, string cleanReport)
    {
        // The share gate, handed the words that are about to go on the clipboard. It is handed
        // no detector; when it asks for a review, the person decides whether to copy anyway.
        if (!ShareGateServices.IsEnabled())
        {
            _copyText(textToCopy);
            Report(cleanReport);
            return;
        }

        var structured = ShareGate.Evaluate(scanTarget, detector: null, options: null);

        switch (structured.Outcome)
        {
            case ShareGateOutcome.Allow:
                _copyText(textToCopy);
                Report(cleanReport);
                return;

            case ShareGateOutcome.Warn:
                _copyText(textToCopy);
                Report(structured.Message ?? cleanReport);
                return;

            // couldNotLook is true for any outcome other than Block, so an outcome not named
            // here is treated as a failure to look.
            default: // Block or Incomplete — either way, the person is told and must decide
                var couldNotLook = structured.Outcome != ShareGateOutcome.Block;
                var message = ShareOverrideConfirmation.ForTextCopy(
                    "copy this text to the clipboard", structured.Plan.Candidates.Count, !couldNotLook);
                // A test seam, when set, answers in place of the dialog, so no window opens in a
                // headless run.
                var confirmed = ConfirmOverrideForTest is { } seam
                    ? seam()
                    : await ShareOverrideConfirmDialog.AskAsync(this, message).ConfigureAwait(true);
                if (confirmed)
                {
                    _copyText(textToCopy);
                    Report("Copied without reviewing — this text was not checked as clean.");
                }
                else
                {
                    Report("Nothing was copied.");
                }
                return;
        }
    }

    /// <summary>
    /// Save always takes the whole text, whatever is selected.
    /// </summary>
    private Task SaveAsTextAsync() => _formatted.IsEmpty ? Task.CompletedTask : SaveGatedAsync(_formatted.Text, _formatted);

    /// <summary>
    /// Runs "Save as .txt" end to end with a seeded path, so a headless test exercises the same
    /// method the button calls rather than a copy of its body.
    /// </summary>
    internal Task SaveAsTextForTest() => SaveAsTextAsync();

    /// <summary>
    /// Writes the text to a file the person picks, gated on its own words.
    /// </summary>
    private async Task SaveGatedAsync(string text, RecognisedText scanTarget)
    {
        var confirmed = true;
        if (ShareGateServices.IsEnabled())
        {
            var structured = ShareGate.Evaluate(scanTarget, detector: null, options: null);
            // Only Allow and Warn pass without asking; here couldNotLook is set only for
            // Incomplete itself, unlike the copy path.
            if (structured.Outcome is not (ShareGateOutcome.Allow or ShareGateOutcome.Warn))
            {
                var couldNotLook = structured.Outcome == ShareGateOutcome.Incomplete;
                var message = ShareOverrideConfirmation.ForExport(
                    "save this text for ", structured.Plan.Candidates.Count, couldNotLook);
                confirmed = ConfirmOverrideForTest is { } seam ? seam() : await ShareOverrideConfirmDialog.AskAsync(this, message).ConfigureAwait(true);
            }
        }

        if (!confirmed)
        {
            Report("Nothing was saved.");
            return;
        }

        // A path is asked for only after the gate is satisfied, so a refused override never opens
        // the picker.
        var picked = PickSavePathForTest is { } pick ? await pick(this).ConfigureAwait(true) : await PickSavePathAsync().ConfigureAwait(true);
        // A null or blank path means the picker was dismissed, and that is left without a report.
        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        // A bare file name has no directory, so it is refused rather than written against the
        // working directory.
        var directory = Path.GetDirectoryName(picked);
        if (string.IsNullOrWhiteSpace(directory))
        {
            Report("That is not a place the text could be saved.");
            return;
        }

        try
        {
            await File.WriteAllTextAsync(picked, text).ConfigureAwait(true);
            Report($"Saved as {Path.GetFileName(picked)}.");
        }
        catch (Exception ex)
        {
            Report($"Could not save the text: {ex.Message}");
        }
    }

    private async Task<string?> PickSavePathAsync()
    {
        if (PickSavePathForTest is { } pick)
        {
            return await pick(this).ConfigureAwait(true);
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the text from this capture",
            SuggestedFileName = "capture-text.txt",
            DefaultExtension = "txt",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Text file") { Patterns = new[] { "*.txt" } },
            },
        }).ConfigureAwait(true);
        // Null when the chosen location has no local path.
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// The highlighted range, whichever way the person dragged it.
    /// </summary>
    private (int Start, int Length) NormalisedSelection()
    {
        var anchor = _surface.SelectionStart;
        var cursor = _surface.SelectionEnd;
        // SelectionEnd can be less than SelectionStart after a backward drag, so for anchor 12 and
        // cursor 5 the result is (5, 7).
        var start = Math.Min(anchor, cursor);
        return (start, Math.Max(anchor, cursor) - start);
    }

    /// <summary>
    /// The part of what was read under a selection, re-offset to lie from zero, because the
    /// share gate rules on what reaches it.
    /// </summary>
    private RecognisedText SliceFor(int start, int length)
    {
        if (length <= 0)
        {
            return RecognisedText.Empty;
        }

        var end = start + length;
        var text = _formatted.Text.Substring(start, length);
        var words = _formatted.Words
            .Where(w => w.TextOffset >= start && w.TextEnd <= end)
            .Select(w => w with { TextOffset = w.TextOffset - start })
            .ToList();

        return new RecognisedText { Text = text, Words = words, Language = _formatted.Language };
    }

    private void Report(string message)
    {
        _status.Text = message;
        _status.Foreground = _palette.Muted;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        switch (e.Key)
        {
            case Key.A:
                // The gated clipboard is this window's own, so the person selects a range and
                // copies it; selecting all first is what "Copy all text" already does when
                // nothing is selected.
                _surface.SelectionStart = 0;
                // The selection is set to the whole text, so a following Ctrl+C copies it through
                // the gate just as "Copy all text" would.
                _surface.SelectionEnd = _formatted.Text.Length;
                UpdateButtons();
                e.Handled = true;
                break;
            case Key.C:
                // Ctrl+C goes to the same gated copy as the button, and the copy runs without
                // being awaited, so the key handler returns at once.
                _ = CopyPrimaryAsync();
                e.Handled = true;
                break;
        }
    }
}
