using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Zenrenor.App.Design;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.App.Sharing;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Redaction;

namespace Zenrenor.App.Views;

/// <summary>
/// Shows the capture and lets the person drag a selection across the words they want, then
/// copy that — the interaction a familiar screenshot tool offers for text. The text is
/// recognised once the window opens.
/// </summary>
/// <remarks>
/// The image is scaled down to fit within most of the available area and is never enlarged.
/// Word boxes are image coordinates, so the overlay is drawn on the same scale as the image.
/// The window sizes itself to that.
/// </remarks>
public sealed class TextSelectionWindow : Window
{
    private readonly Func<SKBitmap, CancellationToken, Task<RecognisedText>> _recognise;
    private readonly Action<string> _copyText;
    private readonly SKBitmap _image;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly TextSelectionSurface _surface;
    private readonly TextBlock _status;
    private readonly Button _copySelected;
    private readonly Button _copyAll;
    private RecognisedText _text = RecognisedText.Empty;

    public TextSelectionWindow(
        SKBitmap image,
        Func<SKBitmap, CancellationToken, Task<RecognisedText>> recognise,
        Action<string> copyText,
        double availableWidth,
        double availableHeight)
    {
        _image = image;
        _recognise = recognise;
        _copyText = copyText;

        Title = "Text in this capture";
        SystemDecorations = SystemDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Tokens.FieldBrush;

        // Scale so the image takes up at most 72% of the available width and height, never above
        // 1. For example, a 2000×1000 capture in 1920×1080 gives min(1382/2000, 778/1000) = 0.691.
        // Math.Max guards against a zero-sized image.
        double fit = Math.Min(1, Math.Min(availableWidth * 0.72 / Math.Max(1, image.Width), availableHeight * 0.72 / Math.Max(1, image.Height)));
        _surface = new TextSelectionSurface(image, fit);
        _surface.SelectionChanged += (_, _) => UpdateButtons();

        _status = new TextBlock { Text = "Reading the text…", FontSize = 11, Foreground = Tokens.TextMutedBrush, VerticalAlignment = VerticalAlignment.Center };

        _copySelected = Action("Copy selection", "Copy the selected words  (Ctrl+C)", CopySelection);
        _copyAll = Action("Copy all text", "Copy every word in the capture, in reading order", CopyAll);
        _copySelected.Background = Tokens.AccentBrush;
        _copySelected.Foreground = Brushes.White;

        var content = new StackPanel();
        content.Children.Add(BuildToolbar());
        content.Children.Add(_surface);
        Content = content;

        UpdateButtons();

        // Recognition runs only once the window is open, so the window appears at once and its
        // status reads "Reading the text…" in the meantime.
        Opened += async (_, _) => await RecogniseAsync();
        KeyDown += OnKeyDown;
        // Cancelling on close stops any recognition still running; RecogniseAsync then sees the
        // cancellation and returns without touching the window.
        Closed += (_, _) =>
        {
            _cancellation.Cancel();
            _cancellation.Dispose();
        };
    }

    /// <summary>
    /// How the override prompt is answered in a test, so the override path can be exercised
    /// without a dialog appearing. It is <c>null</c> outside a test.
    /// </summary>
    internal static Func<bool>? ConfirmOverrideForTest { get; set; }

    private Control BuildToolbar()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(_copyAll);
        actions.Children.Add(_copySelected);
        actions.Children.Add(Action("✕", "Close  (Esc)", Close));

        var hint = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        hint.Children.Add(new TextBlock { Text = "Drag across the words you want", FontSize = 12, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        hint.Children.Add(_status);

        var bar = new DockPanel { Margin = new Thickness(10, 8) };
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        bar.Children.Add(hint);

        var host = new Border { Background = Tokens.SurfaceBrush, BorderBrush = Tokens.BorderBrush, BorderThickness = new Thickness(0, 0, 0, 1), Child = bar };
        // The borderless window is moved by dragging its toolbar with the left button.
        host.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        };
        return host;
    }

    private Button Action(string label, string tip, Action run)
    {
        var button = new Button { Content = new TextBlock { Text = label, FontSize = 12 }, Padding = new Thickness(11, 6), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(0), Background = Tokens.ControlFillBrush, Foreground = Tokens.TextBrush };
        ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => run();
        return button;
    }

    private async Task RecogniseAsync()
    {
        try
        {
            // ConfigureAwait(true) keeps the code after this on the UI thread, which the surface
            // and status updates need.
            _text = await _recognise(_image, _cancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes only from the window closing, so nothing is reported.
            return;
        }
        catch (Exception exception)
        {
            // Any other failure leaves the text empty, so both copy buttons stay disabled.
            Report("The text could not be read: " + exception.Message);
            return;
        }

        _surface.SetText(_text);
        Report(_text.IsEmpty ? "No text was found in this capture." : $"{_text.Words.Count} word{(_text.Words.Count == 1 ? "" : "s")} found.");
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        _copySelected.IsEnabled = !_surface.Selection.IsEmpty;
        _copyAll.IsEnabled = !_text.IsEmpty;

        // The word count replaces the status only while something is selected; with no selection,
        // the last message stays.
        if (!_surface.Selection.IsEmpty)
        {
            int count = _surface.Selection.Words.Count;
            Report($"{count} word{(count == 1 ? "" : "s")} selected.");
        }
    }

    /// <summary>
    /// async void because it is wired to a button click and a key handler; CopyGatedAsync reports
    /// its own outcomes.
    /// </summary>
    private async void CopySelection()
    {
        if (_surface.Selection.IsEmpty)
        {
            return;
        }

        // Only the selection is scanned, not the whole capture, with offsets rebased so they match
        // the copied string.
        await CopyGatedAsync(_surface.Selection.Text, ToRecognisedText(_surface.Selection), "Selection copied.").ConfigureAwait(true);
    }

    private async void CopyAll()
    {
        if (_text.IsEmpty)
        {
            return;
        }

        // What is copied is the reading-order text, while the scan runs on the full recognised
        // text.
        await CopyGatedAsync(TextSelection.ReadingOrder(_text), _text, "All the text was copied.").ConfigureAwait(true);
    }

    /// <summary>
    /// Copies only when the share gate permits it. When the gate is off, the text is copied
    /// straight away. A permit, or a manual review, copies the text; any other outcome asks the
    /// person to confirm the override first and copies only if they agree.
    /// </summary>
    private async Task CopyGatedAsync(string textToCopy, RecognisedText scanTarget, string cleanReport)
    {
        // With the gate off, the text is copied without any scan.
        if (!ShareGateServices.IsEnabled())
        {
            _copyText(textToCopy);
            Report(cleanReport);
            return;
        }

        ShareGateDecision decision = ShareGate.Evaluate(scanTarget, null, null);

        switch (decision.Outcome)
        {
            case ShareGateOutcome.Allow:
                _copyText(textToCopy);
                Report(cleanReport);
                return;

            // Manual review does not block the copy; the gate's message, if any, is shown in place
            // of the usual report.
            case ShareGateOutcome.Warn:
                _copyText(textToCopy);
                Report(decision.Message ?? cleanReport);
                return;

            // Any outcome other than Allow or Warn lands here, including outcomes added
            // later. Only Block counts as a real finding; every other outcome is treated as the
            // scan being unavailable.
            default:
                // When the gate blocked because the local scan is unavailable, the dialog says
                // so, so the person can still give an informed confirmation.
                bool scanUnavailable = decision.Outcome != ShareGateOutcome.Block;
                ShareOverrideConfirmation confirmation = ShareOverrideConfirmation.ForTextCopy(
                    "copy this text to the clipboard",
                    decision.Plan.Candidates.Count,
                    !scanUnavailable);
                // The test hook, when set, takes the place of the dialog.
                Func<bool>? test = ConfirmOverrideForTest;
                bool confirmed = test is not null ? test() : await ShareOverrideConfirmDialog.AskAsync(this, confirmation).ConfigureAwait(true);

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

    /// <summary>Turns a selection into recognised text whose word offsets start at the selection, so the scanner sees the same text the clipboard will.</summary>
    private static RecognisedText ToRecognisedText(TextSpan span)
    {
        if (span.IsEmpty)
        {
            return RecognisedText.Empty;
        }

        // Offsets are shifted by span.Start, so a word at offset 57 in a span starting at 50 ends
        // up at offset 7 in the selected text.
        var words = span.Words.Select(w => w with { TextOffset = w.TextOffset - span.Start }).ToList();
        return new RecognisedText { Text = span.Text, Words = words };
    }

    private void Report(string message)
    {
        _status.Text = message;
        _status.Foreground = Tokens.TextMutedBrush;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        // Only Ctrl+A and Ctrl+C are handled; any other key passes through unhandled.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        switch (e.Key)
        {
            case Key.A:
                _surface.SelectAll();
                UpdateButtons();
                e.Handled = true;
                break;

            case Key.C:
                CopySelection();
                e.Handled = true;
                break;
        }
    }
}

/// <summary>
/// The capture at the given scale, with a faint blue box over every recognised word and a
/// stronger one over the selected words. Pointer positions are converted back into image
/// coordinates before they reach <see cref="TextSelection"/>.
/// </summary>
internal sealed class TextSelectionSurface : Control
{
    private readonly Bitmap _display;
    private readonly double _scale;
    private RecognisedText _text = RecognisedText.Empty;
    private TextSpan _selection = TextSpan.Empty;
    private SKPointI? _dragFrom;

    public TextSelectionSurface(SKBitmap image, double scale)
    {
        // A non-positive scale would give a zero size and a division by zero in ToImage, so it
        // falls back to 1.
        _scale = scale <= 0 ? 1 : scale;
        _display = QuickAnnotate.QuickAnnotateCanvas.ToAvalonia(image);
        Width = image.Width * _scale;
        Height = image.Height * _scale;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Ibeam);
    }

    public TextSpan Selection => _selection;

    public event EventHandler? SelectionChanged;

    public void SetText(RecognisedText text)
    {
        _text = text;
        InvalidateVisual();
    }

    public void SelectAll()
    {
        if (_text.IsEmpty)
        {
            return;
        }

        _selection = TextSelection.All(_text);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        // The image is stretched to the control's bounds, which match the image size times the
        // scale set in the constructor.
        context.DrawImage(_display, new Rect(0, 0, Bounds.Width, Bounds.Height));

        // Words are filled at alpha 51 (about 20%) and the selection at alpha 102 (about 40%), in
        // the same blue, so selected words stand out from the rest.
        var wordBrush = new SolidColorBrush(Color.FromArgb(51, 74, 158, 229));
        foreach (RecognisedWord word in _text.Words)
        {
            context.FillRectangle(wordBrush, ToControl(word.Bounds));
        }

        var selectionBrush = new SolidColorBrush(Color.FromArgb(102, 74, 158, 229));
        foreach (SKRectI box in _selection.Boxes)
        {
            context.FillRectangle(selectionBrush, ToControl(box));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        Focus();
        _dragFrom = ToImage(e.GetPosition(this));
        // Capturing the pointer keeps move and release events arriving even when the drag leaves
        // the control.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // Moves only update the selection while the left button drag is in progress and text has
        // been recognised.
        if (_dragFrom is not { } from || _text.IsEmpty)
        {
            return;
        }

        _selection = TextSelection.Between(_text, from, ToImage(e.GetPosition(this)));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_dragFrom is not { } from)
        {
            return;
        }

        SKPointI to = ToImage(e.GetPosition(this));

        // A movement under 3 image pixels on both axes counts as a click. At scale 0.5 that is
        // about 1.5 screen pixels.
        if (Math.Abs(to.X - from.X) < 3 && Math.Abs(to.Y - from.Y) < 3 && !_text.IsEmpty)
        {
            // A click rather than a drag selects the word under it.
            RecognisedWord? word = TextSelection.WordAt(_text, to);
            // Selecting between a word's centre and itself picks exactly that word; a click on
            // empty space clears the selection.
            _selection = word is null ? TextSpan.Empty : TextSelection.Between(_text, Centre(word), Centre(word));
        }

        _dragFrom = null;
        e.Pointer.Capture(null);
        // SelectionChanged is raised on every release, even when nothing changed, so the buttons
        // and status always refresh.
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    private static SKPointI Centre(RecognisedWord word) => new(word.Bounds.MidX, word.Bounds.MidY);

    /// <summary>Maps a point in control space to image coordinates, which is what the span arithmetic and OCR both work in.</summary>
    private SKPointI ToImage(Point point) => new(
        (int)Math.Round(point.X / _scale),
        (int)Math.Round(point.Y / _scale));

    private Rect ToControl(SKRectI rect) => new(
        rect.Left * _scale,
        rect.Top * _scale,
        rect.Width * _scale,
        rect.Height * _scale);
}
