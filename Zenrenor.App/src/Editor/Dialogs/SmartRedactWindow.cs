using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using Zenrenor.App.Sharing;
using Zenrenor.App.Views;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Redaction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// Preview and review step in front of destructive redaction.
///
/// The list needs to be narrow, or the image the person is checking is squeezed to
/// nothing. It is a ScrollViewer too, so nothing here assumes the height.
///
/// The preview shows the destructive result at 100%, not a before/after, because the
/// only thing worth confirming before it is thrown away is the result.
/// </summary>
public sealed class SmartRedactWindow : Window
{
    private readonly DualPalette _palette;
    private readonly IBrush _chrome;
    private readonly IBrush _workspace;
    private readonly IBrush _border;
    private readonly IBrush _borderStrong;
    private readonly IBrush _good;
    private readonly Color _accentColor;
    private readonly Color _borderStrongColor;

    private readonly CaptureDocument _document;
    private readonly RedactionPlan _plan;
    private readonly ISmartRedactAftercare? _aftercare;
    private readonly string? _shareActionVerb;

    private readonly ScrollViewer _previewScroll;
    private readonly TextBlock _status;
    private readonly Button _apply;
    private readonly StackPanel _controls;
    private readonly CheckBox _overwriteSource;
    private readonly StackPanel _list = new() { Spacing = 6 };
    private readonly RedactPreview _preview = new();

    public SmartRedactWindow(
        CaptureDocument document,
        RedactionPlan plan,
        ISmartRedactAftercare? aftercare = null,
        string? shareActionVerb = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(plan);
        _document = document;
        _plan = plan;
        _aftercare = aftercare;
        _shareActionVerb = shareActionVerb;

        // Resolved once, for the same reason EditorWindow resolves its brushes in the
        // constructor rather than at each use: Avalonia 12 keeps a system brush detached
        // from the resource tree, so reading it again later can silently hand back black.
        _palette = DualPalette.Resolve();
        _chrome = Design.Tokens.SurfaceBrush;
        _workspace = Design.Tokens.WorkspaceBrush;
        _border = Design.Tokens.BorderBrush;
        _borderStrong = Design.Tokens.BorderStrongBrush;
        _good = Design.Tokens.GoodBrush;
        _accentColor = Design.Tokens.Alert;
        _borderStrongColor = Design.Tokens.BorderStrong;

        ConfirmDestruction = AskWithDialog;
        ConfirmOverride = AskOverrideWithDialog;

        Title = "Smart Redact";
        Width = 1080;
        Height = 720;
        MinWidth = 800;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = _palette.Page;

        _status = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = _palette.Muted,
        };

        // The label is set again in ReportSelection each time the count of ticked values changes.
        _apply = Action(ApplyLabel(), primary: true, async () => await ApplyAsync());

        _overwriteSource = new CheckBox
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = "Save over the capture file", FontSize = 12 }),
            IsChecked = document.SourcePath is not null,
            IsEnabled = document.SourcePath is not null,
        };
        EditorAccessibility.Label(_overwriteSource,
            "Save over the capture file",
            document.SourcePath is null
                ? "This capture has no file yet, so there is nothing to save over"
                : "Writes the redacted image over the original capture, so the value is gone from disk as well as from the editor");

        _controls = BuildSelectionControls();

        _previewScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Background = _workspace,
            Content = _preview,
        };
        EditorAccessibility.Label(_previewScroll,
            "Redaction preview at 100%",
            "The image at actual size with the redactions drawn on it. Scroll to check each one.");

        _preview.EdgeColor = _borderStrongColor;
        _preview.HighlightColor = _accentColor;

        Content = BuildLayout();

        BuildList();
        RefreshPreview();
        ReportSelection();
    }

    public Func<RedactionConfirmation, Task<bool>> ConfirmDestruction { get; set; }

    public Func<ShareOverrideConfirmation, Task<bool>> ConfirmOverride { get; set; }

    public RedactionResult? Result { get; private set; }

    public bool Overridden { get; private set; }

    public IReadOnlyList<string> ReviewLines =>
        _list.Children.Select(child => AutomationProperties.GetName(child) ?? string.Empty).ToList();

    /// <summary>
    /// Guards against dividing by zero for an empty document. The scale is 1 when the preview is at
    /// actual size.
    /// </summary>
    public double PreviewScale => _document.Width == 0 ? 1 : _preview.Width / _document.Width;

    public Task ApplyForTest() => ApplyAsync();

    public Task OverrideForTest() => OverrideAsync();

    /// <summary>
    /// Opens the window after the checks that can be made without showing it. Returns
    /// (null, message) when there is nothing useful to open — not scanned yet, nothing
    /// found, or not a saved capture.
    /// </summary>
    public static (SmartRedactWindow? Window, string Message) TryOpen(
        CaptureDocument document,
        ISmartRedactText source = null,
        ISmartRedactAftercare aftercare = null,
        IPiiDetector detector = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ISmartRedactText textSource = source ?? SmartRedactServices.Text;
        if (textSource is null)
            return (null, "Smart Redact needs the capture library, which is not available in this window");

        string path = document.SourcePath;
        if (path is null)
            return (null, "Smart Redact works on a saved capture. Export this one first, then reopen it");

        RecognisedText text = textSource.TextFor(path);
        // No text on file is kept separate from finding nothing, because an image that has not
        // been scanned has not been cleared.
        if (text is null || text.IsEmpty)
            return (null,
                "There is no text on file for this capture, so there is nothing to scan yet — it may still be in the recognition queue, or the image may have changed since it was read. That is not the same as finding nothing sensitive");

        RedactionPlan plan = RedactionPlan.Build(text, detector);
        // An empty plan only ends the flow when the scan finished. A partial scan with no hits
        // still opens the window, so its warning can be shown instead of a false all-clear.
        if (plan.Candidates.Count == 0 && plan.ScanComplete)
            return (null, "Nothing sensitive was found in this capture");

        ISmartRedactAftercare library = aftercare ?? SmartRedactServices.Aftercare;
        // Opened from here, a window never has a share verb. The override and snooze buttons only
        // appear when the constructor is called directly with one.
        return (new SmartRedactWindow(document, plan, library), string.Empty);
    }

    private Control BuildLayout()
    {
        var root = new DockPanel();
        Control header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        Control footer = BuildFooter();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var sidebar = new Border
        {
            Classes = { "panel" },
            Width = 400,
            BorderBrush = _border,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new DockPanel
            {
                Children =
                {
                    Docked(_controls, Dock.Bottom),
                    new ScrollViewer
                    {
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        Content = _list,
                    },
                },
            },
        };
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(sidebar);

        root.Children.Add(_previewScroll);
        return root;
    }

    private Control BuildHeader()
    {
        return new Border
        {
            Background = _chrome,
            BorderBrush = _border,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    Heading("Smart Redact", 18),
                    EditorAccessibility.Decorative(new TextBlock
                    {
                        Text = "Shown at 100%. Scroll the image and check every block before you redact.",
                        FontSize = 12,
                        Foreground = _palette.Muted,
                    }),
                },
            },
        };
    }

    private Control BuildFooter()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        actions.Children.Add(Action("Cancel", primary: false, Close));

        if (_shareActionVerb is not null)
        {
            // Snooze buttons only while the gate's own rule permits them.
            if (ShareGateSnooze.Allowed())
            {
                foreach (int minutes in ShareGateSnooze.OfferedMinutes)
                {
                    // A separate copy for each button, so every handler keeps the minutes of its
                    // own button. For example, 90 minutes shows as "Pause 1h", because the hours
                    // are divided as whole numbers.
                    int forMinutes = minutes;
                    actions.Children.Add(Action(
                        forMinutes >= 60 ? $"Pause {forMinutes / 60}h" : $"Pause {forMinutes}m",
                        primary: false,
                        async () =>
                        {
                            // The snooze is recorded before the confirmation is asked for. It
                            // stays in effect even if the person then declines the override.
                            ShareGateSnooze.For(forMinutes);
                            await OverrideAsync();
                        }));
                }
            }

            actions.Children.Add(Action(
                "Continue without redacting",
                primary: false,
                async () => await OverrideAsync()));
        }

        actions.Children.Add(_apply);

        var footer = new Border
        {
            Background = _chrome,
            BorderBrush = _border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12),
        };

        var strip = new DockPanel();
        strip.Children.Add(Docked(actions, Dock.Right));
        strip.Children.Add(_status);
        footer.Child = strip;
        return footer;
    }

    private StackPanel BuildSelectionControls()
    {
        RadioButton solid = StyleChoice("Solid block",
            RedactionStyle.SolidBlock,
            "An opaque block. Nothing is left to recover.");
        RadioButton pixelated = StyleChoice("Pixelate — weaker",
            RedactionStyle.Pixelate,
            "Looks softer in a document, but block averages can be brute-forced back for a short value such as a PIN. Solid block is the safe choice.");

        // Both buttons are set from the plan's options, so the first choice shown matches the
        // style the plan will use.
        solid.IsChecked = _plan.Options.Style == RedactionStyle.SolidBlock;
        pixelated.IsChecked = _plan.Options.Style == RedactionStyle.Pixelate;

        return new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new Separator { Background = _border },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Small("Tick the confident ones", () =>
                        {
                            _plan.EnableAll();
                            Refresh("Ticked everything the scan is reasonably sure about");
                        }, "Ticks the likely and high-confidence values. Leaves the guesses alone."),
                        Small("Add the guesses", () =>
                        {
                            _plan.EnableIncludingLowConfidence();
                            Refresh("Ticked the low-confidence guesses as well — check each one");
                        }, "Also ticks low-confidence candidates, which include ordinary numbers."),
                        Small("Clear", () =>
                        {
                            _plan.DisableAll();
                            Refresh("Nothing ticked");
                        }, "Unticks everything."),
                    },
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children = { solid, pixelated, _overwriteSource },
                },
            },
        };
    }

    private RadioButton StyleChoice(string label, RedactionStyle style, string help)
    {
        var choice = new RadioButton
        {
            GroupName = "redaction-style",
            Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 12 }),
        };
        EditorAccessibility.Label(choice, label, help);

        choice.IsCheckedChanged += (_, _) =>
        {
            // The group raises this event for the button being unchecked as well. Only the button
            // that was checked acts, and the setup in BuildSelectionControls does not redraw the
            // preview when the style has not changed.
            if (choice.IsChecked != true || _plan.Options.Style == style)
                return;
            _plan.UseStyle(style);
            RefreshPreview();
        };
        return choice;
    }

    private void BuildList()
    {
        _list.Children.Clear();

        string caveat = _plan.Warning;
        if (caveat is not null)
            _list.Children.Add(Banner(caveat, _accentColor));

        string unlocatable = UnlocatableWarning(_plan.WithoutBoxes);
        if (unlocatable is not null)
            _list.Children.Add(Banner(unlocatable, _accentColor));

        // This runs only when the window was opened with an empty plan from a scan that did not
        // finish. The caveat above says why.
        if (_plan.Candidates.Count == 0)
        {
            _list.Children.Add(Banner("Nothing was found in the text that was scanned.", _borderStrongColor));
            return;
        }

        foreach (RedactionCandidate candidate in _plan.Candidates)
            _list.Children.Add(BuildRow(candidate));
    }

    /// <summary>
    /// The warning for candidates that matched a value but could not be located back as a
    /// span, so nothing will cover them. Returns null when every match was located.
    /// </summary>
    /// <remarks>
    /// Null on purpose, rather than a message with a count of zero: in a window that has
    /// just found a number to black out, such a message reads as the feature failing.
    /// </remarks>
    internal static string UnlocatableWarning(System.Collections.Generic.IReadOnlyList<RedactionCandidate> withoutBoxes)
    {
        System.ArgumentNullException.ThrowIfNull(withoutBoxes);
        if (withoutBoxes.Count == 0)
            return null;

        // Name what was missed instead of restating the rule. With three different kinds
        // in here one shared paragraph says that nothing was covered without saying what,
        // and leaves somebody checking an image to guess which values remain.
        var kinds = withoutBoxes
            .GroupBy(candidate => candidate.Label)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, System.StringComparer.Ordinal)
            .Select(group => $"{group.Count()} {group.Key}")
            .ToList();

        int count = withoutBoxes.Count;
        string subject = $"{count} {(count == 1 ? "value was" : "values were")} found but could not be " +
                         $"located in the image: {string.Join(", ", kinds)}.";
        return subject +
               " Redacting will not cover them — check the image yourself before you share it.";
    }

    private Control BuildRow(RedactionCandidate candidate)
    {
        // A candidate with no boxes cannot be redacted, so its row is shown greyed and cannot be
        // ticked.
        bool locatable = candidate.Boxes.Count > 0;

        var detail = new StackPanel
        {
            Spacing = 1,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = candidate.Label, FontSize = 13, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = candidate.Preview,
                            FontSize = 13,
                            FontFamily = FontFamily.Default,
                            Foreground = locatable ? _palette.Muted : Design.Tokens.DisabledTextBrush,
                        },
                    },
                },
                new TextBlock
                {
                    Text = RowSubtitle(candidate),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = locatable ? _palette.Muted : _palette.Bad,
                },
            },
        };

        // The row's name is read out by screen readers. The text block inside it must not
        // be read again, or the list announces every value twice.
        StackPanel content = EditorAccessibility.Decorative(detail);

        var row = new CheckBox
        {
            Content = content,
            IsChecked = candidate.IsEnabled,
            IsEnabled = locatable,
            Padding = new Thickness(8, 6),
        };
        EditorAccessibility.Label(row, RowLabel(candidate));

        row.IsCheckedChanged += (_, _) =>
        {
            // A row without a box is disabled. The && also keeps IsEnabled false for it if the
            // check state is ever set from code, so the plan never counts a value that cannot be
            // covered.
            candidate.IsEnabled = row.IsChecked == true && locatable;
            RefreshPreview();
            ReportSelection();
        };

        // Tabbing through the list walks the image to each candidate, so somebody who
        // cannot use the pointer still sees what they would be destroying.
        row.GotFocus += (_, _) => ScrollTo(candidate);
        row.PointerPressed += (_, _) => ScrollTo(candidate);

        return row;
    }

    private static string RowSubtitle(RedactionCandidate candidate)
    {
        if (candidate.Boxes.Count == 0)
            return "Cannot be located in the image — nothing will cover it";

        string confidence = ConfidenceText(candidate.Confidence);
        string reason = candidate.Reason;
        return string.IsNullOrEmpty(reason)
            ? confidence
            : confidence + " — " + reason;
    }

    private static string RowLabel(RedactionCandidate candidate) =>
        $"{candidate.Label}, {candidate.Preview}, {RowSubtitle(candidate)}";

    private static string ConfidenceText(PiiConfidence confidence)
    {
        return confidence switch
        {
            PiiConfidence.High => "High confidence",
            PiiConfidence.Likely => "Likely",
            _ => "Low confidence — a guess worth checking",
        };
    }

    /// <summary>The image that would result, at 100%.</summary>
    private void RefreshPreview()
    {
        // The preview is always a fresh copy of BaseImage, so trying out ticks and styles never
        // touches the document. Destroy is skipped when nothing is ticked, and the copy is shown
        // unchanged.
        var boxes = _plan.Candidates
            .Where(candidate => candidate.IsEnabled)
            .SelectMany(candidate => candidate.Boxes)
            .ToList();

        using SKBitmap shown = _document.BaseImage.Copy();
        if (boxes.Count > 0)
            RedactionRenderer.Destroy(shown, boxes, _plan.Options);

        _preview.Show(shown);
    }

    private void ScrollTo(RedactionCandidate candidate)
    {
        if (candidate.Boxes.Count == 0)
        {
            _preview.Highlight(null);
            return;
        }

        SKRectI box = candidate.Boxes[0];
        _preview.Highlight(box);

        // Leave a little context around the box rather than pinning it to the corner.
        int x = Math.Max(0, box.Left - 80);
        int y = Math.Max(0, box.Top - 80);
        _previewScroll.Offset = new Vector(x, y);
    }

    private async Task OverrideAsync()
    {
        // Once a redaction or an override has happened, both are blocked, so a second click or the
        // other button cannot act on an image that has already been decided. An override is only
        // possible when a share verb was passed in.
        if (Result is not null || Overridden || _shareActionVerb is not { } verb)
            return;

        var confirmation = ShareOverrideConfirmation.ForSingleImage(verb, _plan.Candidates.Count);
        if (!await ConfirmOverride(confirmation))
        {
            Report("Nothing was shared.");
            return;
        }

        // The flag is set before Close, so whoever opened the window can tell an unredacted share
        // apart from a cancel, where both Result and Overridden stay unset.
        Overridden = true;
        _controls.IsVisible = false;
        _apply.IsEnabled = false;
        _list.Children.Clear();
        _list.Children.Add(Banner(
            $"Continuing to {verb} without redacting. Nothing in this image was covered.",
            _accentColor));
        Report($"Continuing to {verb} without redacting.", warning: true);
        Close();
    }

    private async Task<bool> AskOverrideWithDialog(ShareOverrideConfirmation confirmation) =>
        await ShareOverrideConfirmDialog.AskAsync(this, confirmation);

    private async Task ApplyAsync()
    {
        if (Result is not null || Overridden)
            return;

        if (_plan.EnabledCount == 0)
        {
            Report("Tick at least one value first.", warning: true);
            return;
        }

        var confirmation = new RedactionConfirmation
        {
            Count = _plan.EnabledCount,
            CannotBeLocated = _plan.WithoutBoxes.Count,
            Style = _plan.Options.Style,
            HasSourceFile = _document.SourcePath is not null,
            WillOverwriteSource = SaveOverCaptureFile,
        };

        if (!await ConfirmDestruction(confirmation))
        {
            Report("Nothing was redacted.");
            return;
        }

        // Taken before the image is changed, and only for candidates that had a box. A ticked
        // value with no box was never covered, so it must not be recorded as destroyed or passed
        // to the library.
        var destroyed = _plan.Candidates
            .Where(candidate => candidate.IsEnabled && candidate.Boxes.Count > 0)
            .Select(candidate => candidate.Match)
            .ToList();

        // From here on the pixels in the shared document image are gone. Every later step reports
        // on what else changed and never undoes this one.
        RedactionResult result = _plan.ApplyToDocumentImage(_document.BaseImage);

        // BaseImage is shared through the document, so the change is invalidated as well,
        // not just painted.
        _document.Touch();
        Result = result;

        // Record which values were destroyed, since the aftercare below may rewrite the
        // source file and the text read from it afterwards will no longer hold them.
        _document.RecordDestroyedForReceipt(
            destroyed.Select(match => new DestroyedValue { Label = match.Label, Text = match.Text }));

        // The && keeps WriteOverSource from running at all unless the box is ticked and the
        // capture still has a path.
        bool rewritten = SaveOverCaptureFile && WriteOverSource();

        // This runs even when the rewrite failed or was never asked for. The library is told
        // whether the source was rewritten, so it can judge whether the old text will come back on
        // the next read.
        string libraryWarning = RunAftercare(destroyed, rewritten);

        // The preview is redrawn from the now-redacted BaseImage. Ticked boxes are painted over
        // pixels that are already destroyed, so what shows matches the document.
        RefreshPreview();
        ShowOutcome(result, rewritten, libraryWarning);

        // When this window stands in front of a share it closes straight away, so the share goes
        // on with the redacted image. On its own, it stays open to show the outcome banners.
        if (_shareActionVerb is not null)
            Close();
    }

    /// <summary>
    /// False unless the box is ticked, and only when the capture still has a file
    /// to rewrite.
    /// </summary>
    public bool SaveOverCaptureFile
    {
        // Checked again against SourcePath on every read and every set, so a tick can never ask
        // for a write when there is no path.
        get => _overwriteSource.IsChecked == true && _document.SourcePath is not null;
        set => _overwriteSource.IsChecked = value && _document.SourcePath is not null;
    }

    /// <summary>
    /// Writes the redacted image over the capture file. Done through a sibling file first
    /// so that a failure part-way through — disk full, the file locked by something like a
    /// preview pane — cannot leave a truncated picture behind.
    /// </summary>
    private bool WriteOverSource()
    {
        string path = _document.SourcePath;
        if (path is null)
            return false;

        string staging = path + ".redacting";
        try
        {
            // The bitmap is encoded only after ApplyToDocumentImage has changed it, so the staging
            // file holds the redacted pixels. It is written and closed completely before the move,
            // so the capture path never points at a half-written PNG.
            using (var image = SKImage.FromBitmap(_document.BaseImage))
            using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
            using (var stream = System.IO.File.Create(staging))
                data.SaveTo(stream);

            // Move over the top rather than File.Replace, which also preserves a .bak and
            // gets rejected on some volumes for no reason the person could act on.
            System.IO.File.Move(staging, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // The staging file may be partly written or whole. Either way it must not be left
            // beside the capture under a name the person was never told about.
            TryDelete(staging);
            Report(
                $"The pixels were destroyed in the editor, but the capture file could not be " +
                $"written: {ex.Message}. The original is still in {System.IO.Path.GetFileName(path)}.",
                warning: true);
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Best effort. A leftover .redacting file holds the pre-redaction pixels, but
            // it is in the same folder the person already owns and named after the file
            // they were just told was overwritten.
        }
    }

    private string RunAftercare(IReadOnlyList<PiiMatch> destroyed, bool rewritten)
    {
        if (_aftercare is null || _document.SourcePath is not { } source)
            return null;

        try
        {
            return _aftercare.AfterRedaction(new RedactedCapture
            {
                CapturePath = source,
                Destroyed = destroyed,
                SourceRewritten = rewritten,
            });
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A failure here is stated rather than hidden, and the pixels are already
            // gone, so it says that instead of appearing to be a warning about removing
            // them. It is redacting FURTHER LEAKS that failed, not the redaction.
            Report(
                "The pixels were destroyed, but the library could not be updated: " +
                ex.Message + ". The value may still be findable in gallery search.",
                warning: true);

            // The detail goes to the status line. The returned text replaces the on-disk banner in
            // ShowOutcome.
            return "The library could not be updated, so the value may still be findable in gallery search.";
        }
    }

    private void ShowOutcome(RedactionResult result, bool rewritten, string libraryWarning)
    {
        _list.Children.Clear();
        _controls.IsVisible = false;
        _apply.IsEnabled = false;
        _apply.Content = EditorAccessibility.Decorative(new TextBlock { Text = "Redacted", FontSize = 12 });

        int covered = result.RegionsDestroyed;
        _list.Children.Add(Banner(
            $"{result.CandidatesApplied} {(result.CandidatesApplied == 1 ? "value" : "values")} redacted " +
            $"across {covered} {(covered == 1 ? "area" : "areas")}. The original pixels are gone.",
            Design.Tokens.Good));

        if (result.SkippedWithoutBoxes > 0)
        {
            _list.Children.Add(Banner(
                $"{result.SkippedWithoutBoxes} ticked {(result.SkippedWithoutBoxes == 1 ? "value was" : "values were")} not covered, " +
                "because they could not be located in the image.",
                _accentColor));
        }

        string unlocatable = UnlocatableWarning(_plan.WithoutBoxes);
        if (unlocatable is not null)
            _list.Children.Add(Banner(unlocatable, _accentColor));

        // Everything above is about the pixels, and that is all that was ever asked for.
        // The library note is about what else is now true, and it is shown either way so
        // that a person who never ticked the box can see their original was left alone.
        _list.Children.Add(libraryWarning is null
            ? Banner(OnDiskOutcome(rewritten), rewritten || _document.SourcePath is null ? _borderStrongColor : _accentColor)
            : Banner(libraryWarning, _accentColor));

        Report("Redaction applied. This cannot be undone.");
    }

    private string OnDiskOutcome(bool rewritten)
    {
        string path = _document.SourcePath;
        if (path is null)
            return "Export the image to write the redacted pixels to a file.";

        if (!rewritten)
            return System.IO.Path.GetFileName(path) +
                   " still holds the original pixels, and its text will be read from that file again. " +
                   "Export the image, or redact again with \"save over the capture file\" ticked, " +
                   "to remove it from disk as well.";

        return System.IO.Path.GetFileName(path) + " has been overwritten with the redacted image.";
    }

    private async Task<bool> AskWithDialog(RedactionConfirmation confirmation) =>
        await RedactionConfirmDialog.AskAsync(this, confirmation);

    private void Refresh(string message)
    {
        BuildList();
        RefreshPreview();
        ReportSelection(message);
    }

    private void ReportSelection(string prefix = null)
    {
        _apply.Content = EditorAccessibility.Decorative(new TextBlock { Text = ApplyLabel(), FontSize = 12 });
        EditorAccessibility.Label(_apply, ApplyLabel(),
            "Destroys the pixels behind every ticked value. Cannot be undone.");

        int enabled = _plan.EnabledCount;
        string selection = enabled == 0
            ? "Nothing ticked yet."
            : $"{enabled} of {_plan.Candidates.Count} ticked.";
        Report(prefix is null ? selection : prefix + ". " + selection);
    }

    private string ApplyLabel()
    {
        int enabled = _plan.EnabledCount;
        return enabled == 0 ? "Redact" : $"Redact {enabled}…";
    }

    private void Report(string message, bool warning = false)
    {
        _status.Text = message;
        _status.Foreground = warning ? _palette.Bad : _palette.Muted;
    }

    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    private Control Banner(string text, Color accent) =>
        new ReviewBanner(text, accent, _palette.Body);

    private TextBlock Heading(string text, double size)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = FontWeight.SemiBold,
            Foreground = _palette.Heading,
        };
    }

    private Button Action(string label, bool primary, Action run)
    {
        var button = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 12 }),
            Padding = new Thickness(14, 8),
        };
        if (primary)
            button.Classes.Add("primary");
        EditorAccessibility.Label(button, label);

        button.Click += (_, _) => run();
        return button;
    }

    private Button Action(string label, bool primary, Func<Task> run)
    {
        // The inner handler does nothing. The async handler is added to the same button, so the
        // label and styling stay in one place.
        var button = Action(label, primary, () => { });
        button.Click += async (_, _) => await run();
        return button;
    }

    private Button Small(string label, Action run, string help)
    {
        var button = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 11 }),
            Padding = new Thickness(9, 5),
        };
        EditorAccessibility.Label(button, label, help);

        button.Click += (_, _) => run();
        return button;
    }
}
