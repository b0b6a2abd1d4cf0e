/*
 * Shows a capture document in a borderless, topmost window, with a row of tool and action buttons
 * above an annotation canvas, and maps keys to tools and actions. Text boxes are edited in a
 * TextBox laid over the canvas on a transparent overlay. Placing a text box on the canvas opens
 * that TextBox, and closing it writes the typed text back into the document or removes the empty
 * box. Every output action first closes any open text box, then flattens the document to an image
 * and passes it to a callback in the services object. `_textEditor` and `_editingText` are always
 * set together and cleared together, and the overlay takes pointer input only while they are set.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Design;
using Zenrenor.App.Editor;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Rendering;
using Tokens = Zenrenor.App.Design.Tokens;

namespace Zenrenor.App.QuickAnnotate;

/// <summary>
/// The annotator that appears over the just-finished capture.
///
/// The user marks the capture up in a few seconds, then copies it again, saves it, or hands it to the full
/// editor. It shares <see cref="CaptureDocument"/> and the Skia flattening with the full editor. Escape simply
/// closes the window without asking about unsaved work.
/// </summary>
public sealed class QuickAnnotateWindow : Window
{
    private readonly CaptureDocument _document;
    private readonly QuickAnnotateServices _services;
    private readonly QuickAnnotateCanvas _canvas;
    private readonly Canvas _overlay;
    private readonly TextBlock _status;
    /// <summary>
    /// Each tool button stores its QuickTool in Tag, so SelectTool can find which button to
    /// highlight.
    /// </summary>
    private readonly List<Button> _toolButtons = new();

    /// <summary>
    /// This editor and the text object it edits are set together in BeginTextEditing and cleared
    /// together in CommitTextEditing. While the editor is non-null, OnKeyDown treats the keyboard
    /// as belonging to the text box.
    /// </summary>
    private TextBox? _textEditor;
    private TextObject? _editingText;

    private readonly IBrush _page = Tokens.PageBrush;
    private readonly IBrush _surface = Tokens.SurfaceBrush;
    private readonly IBrush _surfaceRaised = Tokens.SurfaceRaisedBrush;
    private readonly IBrush _border = Tokens.BorderBrush;
    private readonly IBrush _text = Tokens.TextBrush;
    private readonly IBrush _textMuted = Tokens.TextMutedBrush;
    private readonly IBrush _accent = Tokens.AccentBrush;
    private readonly IBrush _accentSoft = Tokens.AccentSoftBrush;
    private readonly IBrush _onAccent = Tokens.TextOnAccentBrush;
    private readonly IBrush _good = Tokens.GoodBrush;
    private readonly IBrush _danger = Tokens.DangerBrush;

    public QuickAnnotateWindow(CaptureDocument document, QuickAnnotateServices services, double scale)
    {
        _document = document;
        _services = services;
        Tokens.Use(Avalonia.Styling.ThemeVariant.Dark);

        Title = "Quick annotate";
        SystemDecorations = SystemDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        // It has to make use of exactly the space the capture left it. SizeToContent keeps the toolbar honest —
        // a small capture would otherwise strand a column of empty space beside it.
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = _page;

        // StepStyles comes from EditorLauncher only when an application shell exists; otherwise
        // the canvas gets null.
        _canvas = new QuickAnnotateCanvas(document, scale)
        {
            StepStyles = SnapApplication.Shell is null ? null : EditorLauncher.Styles,
        };
        _canvas.TextPlaced += (_, text) => BeginTextEditing(text);
        _canvas.Edited += (_, _) => UpdateStatus();

        // The overlay is the same size as the canvas and sits over it in the same Panel. It starts
        // with hit testing off so pointer drags pass through to the canvas underneath.
        _overlay = new Canvas { Width = _canvas.Width, Height = _canvas.Height, Background = null, IsHitTestVisible = false };
        _status = new TextBlock { FontSize = 11, Foreground = _textMuted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

        var chrome = new StackPanel();
        chrome.Children.Add(BuildToolbar());
        var stage = new Panel { Children = { _canvas, _overlay } };
        chrome.Children.Add(stage);
        Content = chrome;

        // Choosing the Arrow tool here also gives its button the selected look, so the toolbar
        // matches the canvas state from the start.
        SelectTool(QuickTool.Arrow);
        UpdateStatus();
        // Focus is given to the canvas once the window opens, so key presses reach OnKeyDown
        // without a click first.
        Opened += (_, _) => _canvas.Focus();
        KeyDown += OnKeyDown;
    }

    private Control BuildToolbar()
    {
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        foreach (var info in QuickToolInfo.All)
        {
            tools.Children.Add(BuildToolButton(info));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(BuildAction("Undo", "Undo the last mark  (Ctrl+Z)", () => _canvas.UndoLast()));
        // The Text… button is added only when a text-recognition callback was supplied.
        if (_services.RecogniseText is not null)
        {
            actions.Children.Add(BuildAction("Text…", "Select and copy the text in this capture", GrabText));
        }
        actions.Children.Add(BuildAction("Save", "Save the marked-up copy  (Ctrl+S)", Save));
        actions.Children.Add(BuildAction("Editor", "Open this in the full editor", OpenInEditor));
        // Copy is the main action, so it alone gets the accent colours and a heavier font.
        var copy = BuildAction("Copy", "Copy the marked-up image  (Enter)", CopyAndClose);
        copy.Background = _accent;
        copy.Foreground = _onAccent;
        copy.FontWeight = FontWeight.SemiBold;
        actions.Children.Add(copy);
        actions.Children.Add(BuildAction("✕", "Close without copying  (Esc)", Close));

        var bar = new DockPanel { Margin = new Thickness(10, 8) };
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        bar.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { tools, _status } });

        var panel = new Border { Background = _surface, BorderBrush = _border, BorderThickness = new Thickness(0, 0, 0, 1), Child = bar };
        // The window has no title bar, so the bar is what lets someone move it out of the way of the thing
        // they are trying to mark up.
        panel.PointerPressed += (_, e) =>
        {
            // Only a left-button press starts a window drag; other buttons on the bar do nothing.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        };
        return panel;
    }

    private Button BuildToolButton(QuickToolInfo info)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = info.Glyph, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center },
            Width = 34,
            Height = 30,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Tag = info.Tool,
        };
        ToolTip.SetTip(button, info.Description);
        AutomationProperties.SetName(button, info.Label);
        button.Click += (_, _) => SelectTool(info.Tool);
        _toolButtons.Add(button);
        return button;
    }

    private Button BuildAction(string label, string tip, Action run)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = label, FontSize = 12 },
            Padding = new Thickness(11, 7),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            Background = _surfaceRaised,
            Foreground = _text,
        };
        ToolTip.SetTip(button, tip);
        // The accessible name uses the tooltip rather than the label, so the "✕" button is
        // announced by its tooltip text rather than by the symbol.
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => run();
        return button;
    }

    // TOOLS -----------------------------------------------------------------

    private void SelectTool(QuickTool tool)
    {
        // Any open text box is closed first, so switching tools never leaves a half-edited text
        // object behind.
        CommitTextEditing();
        _canvas.Tool = tool;
        foreach (var button in _toolButtons)
        {
            var selected = button.Tag is QuickTool current && current == tool;
            button.Background = selected ? _accentSoft : _surfaceRaised;
            button.Foreground = selected ? _text : _textMuted;
        }
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var count = _document.Annotations.Count;
        // With no marks and a tool labelled Arrow this shows "Arrow — drag on the image". With 1
        // mark it shows "Arrow — 1 mark", and with 3 marks "Arrow — 3 marks".
        _status.Text = count == 0
            ? $"{QuickToolInfo.For(_canvas.Tool).Label} — drag on the image"
            : $"{QuickToolInfo.For(_canvas.Tool).Label} — {count} mark{(count == 1 ? "" : "s")}";
    }

    // TEXT ------------------------------------------------------------------

    private void BeginTextEditing(TextObject text)
    {
        // Only one text editor exists at a time, so any previous box is committed before a new one
        // is opened.
        CommitTextEditing();
        _editingText = text;
        // The text object's rectangle is in document coordinates, and ToControl converts it to
        // canvas coordinates so the TextBox lands on top of it.
        var rect = _canvas.ToControl(text.Rect);
        var editor = new TextBox
        {
            Text = text.Text,
            Width = Math.Max(120, rect.Width),
            Height = Math.Max(36, rect.Height),
            AcceptsReturn = true,
            FontSize = Math.Max(11, text.Style.FontSize * _canvas.Scale),
            Background = new SolidColorBrush(Zenrenor.App.Design.Tokens.Surface, 0.88),
            Foreground = _onAccent,
            BorderBrush = _accent,
            BorderThickness = new Thickness(1),
        };
        _textEditor = editor;
        AutomationProperties.SetName(_textEditor, "Type the text for this box, then press Escape");
        Canvas.SetLeft(_textEditor, rect.X);
        Canvas.SetTop(_textEditor, rect.Y);
        // The overlay takes pointer input only while the editor is on it, so the TextBox can be
        // clicked.
        _overlay.IsHitTestVisible = true;
        _overlay.Children.Add(_textEditor);
        // Focus is posted at Loaded priority so it runs after the TextBox joins the visual tree.
        // The null check covers the box being committed before the post runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _textEditor?.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void CommitTextEditing()
    {
        // With nothing open this returns at once, which is why every action can call it first.
        if (_textEditor is null || _editingText is null)
        {
            return;
        }

        var value = _textEditor.Text ?? string.Empty;
        // The editor is removed and both fields are cleared before the document changes, so any
        // later call stops at the guard above.
        _overlay.Children.Remove(_textEditor);
        _overlay.IsHitTestVisible = false;
        _textEditor = null;
        var text = _editingText;
        _editingText = null;

        // Text that is empty or only whitespace deletes the whole text object rather than keeping
        // a blank box.
        if (string.IsNullOrWhiteSpace(value))
        {
            _document.Remove(text); // an empty text box is not an annotation
        }
        else
        {
            text.Text = value;
            // The new text is stored first and then FitToText is called, followed by Touch on the
            // document.
            text.FitToText();
            _document.Touch();
        }
        // The canvas is told about the document change made outside it, and focus goes back to it
        // so the shortcuts work again.
        _canvas.NoteExternalEdit();
        _canvas.Focus();
    }

    // OUTPUT ----------------------------------------------------------------

    /// <summary>True only when this window handed the pixels onward (the editor was opened).</summary>
    public bool HandedOver { get; private set; }

    private async void CopyAndClose()
    {
        CommitTextEditing();
        // The flattened image stays alive until the method ends, which comes after the awaited
        // copy call.
        using var flattened = ExportRasteriser.Flatten(_document);
        var outcome = await _services.CopyImage(flattened, _document.SourcePath, this);
        if (!outcome.Success)
        {
            // When copying fails the window stays open and shows the reason, or a fallback
            // message.
            Report(outcome.Message ?? "The clipboard refused the image.", success: false);
            return;
        }
        Close();
    }

    private void Save()
    {
        CommitTextEditing();
        if (_services.Save is null)
        {
            Report("Saving is not available here.", success: false);
            return;
        }
        using var flattened = ExportRasteriser.Flatten(_document);
        // The window stays open after a save, whether it succeeded or not; only the status line
        // reports the result.
        var outcome = _services.Save(flattened, _document);
        Report(outcome.Message ?? (outcome.Success ? "Saved." : "It could not be saved."), outcome.Success);
    }

    private void OpenInEditor()
    {
        CommitTextEditing();
        if (_services.OpenInEditor is null)
        {
            Report("The editor is not available in this build.", success: false);
            return;
        }
        // HandedOver is set before Close, so anything reading it while the window closes already
        // sees true. The editor is opened only after this window has closed.
        var document = _document;
        HandedOver = true;
        Close();
        _services.OpenInEditor(document);
    }

    private void GrabText()
    {
        CommitTextEditing();
        // If no recognition callback exists, the text box is still committed but nothing else
        // happens.
        _services.RecogniseText?.Invoke(_document);
    }

    private void Report(string message, bool success)
    {
        _status.Text = message;
        // A success turns the status text green-toned and a failure turns it danger-toned; it
        // keeps that colour until set again.
        _status.Foreground = success ? _good : _danger;
    }

    // INPUT -----------------------------------------------------------------

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // While the text box is up it owns the keyboard; Escape is how it is finished.
        if (_textEditor is not null)
        {
            // Only Escape is acted on while editing, and it commits the text rather than closing
            // the window. Other keys return without handling, so Enter and letter keys never
            // trigger shortcuts while the text box is open.
            if (e.Key == Key.Escape)
            {
                CommitTextEditing();
                e.Handled = true;
            }
            return;
        }

        // A Ctrl combination other than C, S or Z returns without acting, so Ctrl plus a letter
        // never selects a tool.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            switch (e.Key)
            {
                case Key.C:
                    // Ctrl+C does the same as Enter. CopyAndClose is async void, so this call does
                    // not wait for the copy to finish.
                    CopyAndClose();
                    e.Handled = true;
                    return;
                case Key.S:
                    Save();
                    e.Handled = true;
                    return;
                case Key.Z:
                    _canvas.UndoLast();
                    e.Handled = true;
                    return;
            }
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                CopyAndClose();
                e.Handled = true;
                return;
            case Key.Escape:
                Close();
                e.Handled = true;
                return;
        }

        foreach (var info in QuickToolInfo.All)
        {
            // Only keys whose name is one character are compared with a tool's Key; for example
            // Key.A becomes "A" and is compared as 'A'. Digit keys are named like "D1", so they
            // never match.
            if (e.Key.ToString().Length == 1 && e.Key.ToString()[0] == info.Key)
            {
                SelectTool(info.Tool);
                e.Handled = true;
                return;
            }
        }
    }
}
