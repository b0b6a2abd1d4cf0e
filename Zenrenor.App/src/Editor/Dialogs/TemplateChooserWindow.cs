using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Zenrenor.Core.Documents.Guide;
using Zenrenor.Core.Export;
using Zenrenor.Core.Templates;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// Lays a saved capture out as a designed illustration.
/// </summary>
/// <remarks>
/// The point is that this is not an editor. A person dragging a capture onto a
/// layout should not have to think about pixels, so the window chooses the
/// composition, resizes it as the placeholders are filled, and gives back a
/// single image.
/// </remarks>
public sealed class TemplateChooserWindow : Avalonia.Controls.Window
{
    private readonly ImageExporter _exporter;
    private readonly Action<string>? _reveal;
    private readonly Func<string, (string? Title, string? WindowTitle, string? Process)>? _captureLookup;

    private readonly TemplatePreview _preview;
    private readonly TextBox _title;
    private readonly NumericUpDown _columns;
    private readonly StackPanel _slotEditor;
    private readonly TextBlock _status;
    private readonly Views.DualPalette _palette;
    private ComboBox? _kinds;

    private CaptureTemplate _template;

    /// <summary>
    /// Initialises a new instance of the <see cref="TemplateChooserWindow"/> class.
    /// </summary>
    /// <param name="exporter">The exporter. Shared with the rest of the application.</param>
    /// <param name="reveal">Reveals a saved image in its folder, or opens it.</param>
    /// <param name="captureLookup">
    /// Resolves a capture's image path to whatever the capture recorded when it
    /// was taken: the foreground window title and the process. When supplied,
    /// a slot that is filled with no heading and no caption draws them from
    /// that record. When omitted, the slot stays empty and waits to be typed.
    /// </param>
    public TemplateChooserWindow(
        ImageExporter exporter,
        Action<string>? reveal = null,
        Func<string, (string? Title, string? WindowTitle, string? Process)>? captureLookup = null)
    {
        _exporter = exporter;
        _reveal = reveal;
        _captureLookup = captureLookup;
        // The starting kind matches the combo box's initial SelectedIndex of 0, so the picker and
        // the model agree before anyone touches either.
        _template = CaptureTemplate.Create(TemplateKind.StepGuide, 0);

        Title = "Make a guide from captures";
        Width = 1000;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _palette = Views.DualPalette.Resolve();
        // Locked to the palette's variant so the theme's own brushes do not
        // mix with the palette's colours.
        RequestedThemeVariant = _palette.Variant;
        Background = _palette.Page;

        _title = new TextBox { Watermark = "Give the guide a title (optional)", MinWidth = 260 };
        _title.LostFocus += (_, _) =>
        {
            // The title is applied only when its box loses focus, not on every keystroke, so
            // typing does not reflow the layout for each letter.
            _template.Title = _title.Text ?? string.Empty;
            Rebuild();
        };

        _columns = new NumericUpDown
        {
            Value = _template.Columns,
            Minimum = 1,
            Maximum = 6,
            Increment = 1,
            FormatString = "0",
            Width = 96,
            IsVisible = false,
        };
        _columns.ValueChanged += (_, _) =>
        {
            // Value is nullable while the box is cleared. A null value is ignored, so the template
            // keeps its last column count.
            if (_columns.Value is { } value)
            {
                // The box is limited to whole values from 1 to 6, so the cast to int does not
                // truncate a fraction.
                _template.Columns = (int)value;
                Rebuild();
            }
        };

        _slotEditor = new StackPanel { Spacing = 6 };
        _status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = _palette.Muted };

        _preview = new TemplatePreview();
        _preview.SlotDropped += (_, drop) => FillSlot(drop.SlotIndex, drop.Path);
        _preview.SlotClicked += (_, index) => ShowSlotEditor(index);
        _preview.ImportRejected += (_, message) => Report(message, success: false);

        Content = BuildLayout();
        Rebuild();
    }

    private Control BuildLayout()
    {
        var outer = new DockPanel();

        var header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        outer.Children.Add(header);

        var footer = BuildFooter();
        DockPanel.SetDock(footer, Dock.Bottom);
        outer.Children.Add(footer);

        var sidePanel = new Border
        {
            Width = 280,
            Background = _palette.Panel,
            Padding = new Thickness(16),
            Child = new ScrollViewer { Content = _slotEditor },
        };
        DockPanel.SetDock(sidePanel, Dock.Right);
        outer.Children.Add(sidePanel);

        // The preview sits in the middle and takes whatever room is left. A
        // fixed-size preview would either be cut off on a small screen or
        // float in a sea of space on a large one.
        outer.Children.Add(new ScrollViewer
        {
            Padding = new Thickness(16),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _preview,
        });

        return outer;
    }

    private Control BuildHeader()
    {
        var kinds = new ComboBox
        {
            ItemsSource = new[]
            {
                "Step guide",
                "Grid",
                "Before and after",
                "Timeline",
            },
            SelectedIndex = 0,
            MinWidth = 180,
        };
        AutomationProperties.SetName(kinds, "Layout");
        _kinds = kinds;
        kinds.SelectionChanged += (_, _) =>
        {
            // SelectedIndex can be -1 while the selection is being cleared, and casting that to
            // TemplateKind would give a kind that does not exist.
            if (kinds.SelectedIndex < 0)
            {
                return;
            }

            // The combo box items must stay in the same order as TemplateKind, because the
            // selected index is cast straight to the enum. Reordering the strings without
            // reordering the enum would build the wrong layout.
            var kind = (TemplateKind)kinds.SelectedIndex;
            var previous = _template;
            // A new template replaces the old one instead of changing its kind in place, so slot
            // counts and columns start from that kind's defaults. Only the title and the filled
            // slots are carried across.
            _template = CaptureTemplate.Create(kind, 0);
            _template.Title = previous.Title;

            // Fill carries over the same way the model carries it, so a
            // half-finished layout is not lost by trying another one.
            for (var i = 0; i < Math.Min(previous.Slots.Count, _template.Slots.Count); i++)
            {
                // Empty slots are skipped, so a gap in the old layout stays a gap at the same
                // index in the new one. Headings and captions go across with their images.
                if (previous.Slots[i].ImagePath is { } path)
                {
                    _template.FillSlot(i, path, previous.Slots[i].Heading, previous.Slots[i].Caption);
                }
            }

            // The column count only affects a grid, so the control is hidden for every other kind.
            _columns.IsVisible = kind == TemplateKind.Grid;
            Rebuild();
        };

        var addPlaceholder = Button("Add a placeholder", () =>
        {
            try
            {
                _template.AddSlot();
                Rebuild();
            }
            catch (InvalidOperationException ex)
            {
                Report(ex.Message, success: false);
            }
        });

        var openGuide = Button("Open a saved guide…", async () => await OpenProjectAsync());

        var header = new StackPanel { Spacing = 10 };
        header.Children.Add(new TextBlock
        {
            Text = "Make a guide from captures",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = _palette.Heading,
        });
        header.Children.Add(new TextBlock
        {
            Text = "Drag captures from Explorer onto the placeholders. The layout reflows around them.",
            FontSize = 12,
            Foreground = _palette.Faint,
        });
        header.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                kinds,
                _title,
                new TextBlock
                {
                    Text = "Columns",
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    Foreground = _palette.Muted,
                    IsVisible = false,
                },
                _columns,
                addPlaceholder,
                openGuide,
            },
        });

        return new Border { Background = _palette.Panel, Padding = new Thickness(16, 12), Child = header };
    }

    private Control BuildFooter()
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(Button("Add captures…", async () => await AddCapturesAsync()));
        buttons.Children.Add(Button("Save project…", async () => await SaveProjectAsync()));

        // The export path is the point of the window, so it carries the
        // accent of the page and does not read as a sibling of the small tools.
        buttons.Children.Add(Accent(Button("Export as document…", async () => await ExportGuideAsync())));
        buttons.Children.Add(Button("Save as image…", async () => await SaveAsync()));

        buttons.Children.Add(Button("Close", Close));

        var row = new DockPanel();
        row.Children.Add(Docked(buttons, Dock.Right));
        row.Children.Add(_status);

        return new Border { Background = _palette.Panel, Padding = new Thickness(16, 12), Child = row };
    }

    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    private static Button Accent(Button button)
    {
        button.Background = Design.Tokens.AccentBrush;
        button.Foreground = Brushes.White;
        return button;
    }

    private Button Button(string label, Action run)
    {
        var button = new Button
        {
            Content = label,
            Padding = new Thickness(12, 7),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(0),
            Background = _palette.Field,
            Foreground = _palette.Body,
        };

        button.Click += (_, _) => run();
        return button;
    }

    private Button Button(string label, Func<Task> run)
    {
        var button = new Button
        {
            Content = label,
            Padding = new Thickness(12, 7),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(0),
            Background = _palette.Field,
            Foreground = _palette.Body,
        };

        // The click handler awaits the task, so the button can be pressed again while an earlier
        // dialog is still open.
        button.Click += async (_, _) => await run();
        return button;
    }

    /// <summary>
    /// Relays the layout and re-renders the preview.
    /// </summary>
    private void Rebuild()
    {
        _template.Reflow();
        _preview.Show(_template);
        // Every rebuild closes the slot editor and shows the help text again. Committing a heading
        // by leaving its box therefore also closes that slot's panel.
        ShowSlotEditor(null);

        var filled = _template.Slots.Count(s => s.IsFilled);
        // Rebuild always overwrites the status line with the fill count. Any message that has to
        // survive must be reported after Rebuild, which is why FillFromPaths and OpenProjectAsync
        // report last.
        Report(
            $"{filled} of {_template.Slots.Count} placeholder{(_template.Slots.Count == 1 ? "" : "s")} filled.",
            success: true);
    }

    /// <summary>
    /// Fills the placeholder at <paramref name="index"/> with the capture at
    /// <paramref name="path"/>.
    /// </summary>
    private void FillSlot(int index, string path)
    {
        if (!_template.FillSlot(index, path, null, null))
        {
            Report("That placeholder is no longer there.", success: false);
            return;
        }

        // The caption is written before Rebuild so the preview and the status line already show
        // the generated text. Writing it afterwards would leave it unseen until the next rebuild.
        PreFillCaptionIfEmpty(index, path);
        Rebuild();
    }

    /// <summary>
    /// Writes a readable caption into the slot when it is still empty, using
    /// what the capture recorded about the person's foreground window. The
    /// person can rewrite either the heading or the caption before exporting;
    /// a slot that already has text is left alone.
    /// </summary>
    private void PreFillCaptionIfEmpty(int index, string path)
    {
        if (_captureLookup is null)
        {
            return;
        }

        // The lookup runs after FillSlot, but the slot list can still have changed, so the index
        // is checked again before it is used.
        if (index < 0 || index >= _template.Slots.Count)
        {
            return;
        }

        var slot = _template.Slots[index];
        if (!string.IsNullOrWhiteSpace(slot.Heading) || !string.IsNullOrWhiteSpace(slot.Caption))
        {
            // A step the user or a previous fill already wrote is not
            // overwritten by a better guess.
            return;
        }

        var (title, windowTitle, process) = _captureLookup(path);
        // When the capture recorded nothing at all, the slot keeps its empty heading and caption
        // instead of getting generated text built from nulls.
        if (title is null && windowTitle is null && process is null)
        {
            return;
        }

        // The step number is one-based. The first placeholder, at index 0, is written as step 1.
        var (heading, caption) = GuideCaptionGenerator.Generate(title, windowTitle, process, index + 1);
        slot.Heading = heading;
        slot.Caption = caption;
    }

    /// <summary>
    /// Fills a slot through the same path the preview drop uses, for tests
    /// that have no pointer to drag with.
    /// </summary>
    /// <param name="index">Which placeholder.</param>
    /// <param name="path">The image file to place in it.</param>
    /// <param name="heading">An optional heading.</param>
    /// <param name="caption">An optional caption.</param>
    /// <returns>True when the placeholder existed and took the image.</returns>
    public bool FillSlotForTest(int index, string path, string? heading = null, string? caption = null)
    {
        if (!_template.FillSlot(index, path, heading, caption))
        {
            return false;
        }

        Rebuild();
        return true;
    }

    /// <summary>
    /// Drives the drop-validation handler without an OS drag, so the
    /// wrong-kind guard can be tested without a pointer.
    /// </summary>
    public void SimulateDropForTest(int slotIndex, string? candidatePath)
    {
        _preview.SimulateDropForTest(slotIndex, candidatePath);
    }

    /// <summary>
    /// Gets the status line text for tests.
    /// </summary>
    public string StatusTextForTest => _status.Text ?? string.Empty;

    /// <summary>
    /// Gets the image path of the placeholder at the given index, or null
    /// if that placeholder is still empty. Test-only.
    /// </summary>
    public string? ImagePathForSlotForTest(int index)
    {
        return index >= 0 && index < _template.Slots.Count ? _template.Slots[index].ImagePath : null;
    }

    /// <summary>
    /// Shows the edit panel for one placeholder, or the help text when
    /// <paramref name="index"/> is null.
    /// </summary>
    private void ShowSlotEditor(int? index)
    {
        _slotEditor.Children.Clear();
        _slotEditor.Children.Add(new TextBlock
        {
            Text = index is null
                ? "Placeholders"
                : $"Placeholder {index.Value + 1}",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = _palette.Heading,
        });

        if (index is null)
        {
            _slotEditor.Children.Add(new TextBlock
            {
                Text = "Click a placeholder in the preview to give it a heading and a caption.",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = _palette.Faint,
            });
            return;
        }

        // The slot object itself is captured by the handlers below. A LostFocus that fires after
        // the layout was rebuilt still writes into this same slot, not into whichever slot now has
        // this index.
        var slot = _template.Slots[index.Value];

        var heading = new TextBox
        {
            Text = slot.Heading ?? string.Empty,
            Watermark = "Heading",
        };
        heading.LostFocus += (_, _) =>
        {
            slot.Heading = heading.Text;
            Rebuild();
        };
        AutomationProperties.SetName(heading, "Heading for this placeholder");

        var caption = new TextBox
        {
            Text = slot.Caption ?? string.Empty,
            Watermark = "Caption",
            AcceptsReturn = true,
            Height = 90,
        };
        caption.LostFocus += (_, _) =>
        {
            slot.Caption = caption.Text;
            Rebuild();
        };
        AutomationProperties.SetName(caption, "Caption for this placeholder");

        _slotEditor.Children.Add(heading);
        _slotEditor.Children.Add(caption);
        _slotEditor.Children.Add(new TextBlock
        {
            Text = slot.IsFilled
                ? System.IO.Path.GetFileName(slot.ImagePath)
                : "Empty — drag a capture onto it",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = _palette.Faint,
        });

        if (slot.IsFilled)
        {
            // "Replace" is just dragging another capture on, but an explicit
            // empty is worth having: a wrong pick from Explorer is easy to
            // make and there is otherwise no way to back it out.
            _slotEditor.Children.Add(Button("Empty this placeholder", () =>
            {
                slot.Empty();
                Rebuild();
            }));
        }

        // A before-and-after always keeps its two slots. In other layouts the last remaining slot
        // cannot be removed, so the template never drops to zero placeholders from here.
        if (_template.Kind != TemplateKind.BeforeAfter && _template.Slots.Count > 1)
        {
            _slotEditor.Children.Add(Button("Remove this placeholder", () =>
            {
                _template.RemoveSlot(index.Value);
                Rebuild();
            }));
        }
    }

    /// <summary>
    /// Lets the person pick captures from disk instead of dragging them.
    /// </summary>
    private async Task AddCapturesAsync()
    {
        var provider = StorageProvider;
        var results = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose captures to place",
            AllowMultiple = true,
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
        });

        if (results.Count == 0)
        {
            return;
        }

        // TryGetLocalPath gives null for files that have no local path, and those are left out.
        // The count passed on is the count after filtering, so files without a local path never
        // appear in the "x of y added" message.
        var paths = results
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .ToList();

        FillFromPaths(paths, paths.Count);
    }

    /// <summary>
    /// Places the given captures into the layout, in order.
    /// </summary>
    /// <param name="paths">The capture files to place.</param>
    public void SeedCaptures(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0)
        {
            return;
        }

        FillFromPaths(paths, paths.Count);
    }

    /// <summary>
    /// Fills the layout with a list of capture paths, filling the next empty
    /// placeholder each time and adding more where the layout allows.
    /// </summary>
    /// <param name="paths">The capture files to place, in order.</param>
    /// <param name="requested">What was asked for, for the completion message.</param>
    private void FillFromPaths(IReadOnlyList<string> paths, int requested)
    {
        var added = 0;
        foreach (var path in paths)
        {
            // The search always starts from the first slot, so gaps left by emptied placeholders
            // are filled before any new slot is added. The paths therefore do not always land in
            // order at the end.
            var next = _template.Slots.FirstOrDefault(s => !s.IsFilled);
            if (next is null)
            {
                // A before-and-after layout never grows.
                if (_template.Kind == TemplateKind.BeforeAfter)
                {
                    break;
                }

                next = _template.AddSlot();
            }

            _template.FillSlot(next.Index, path, null, null);
            PreFillCaptionIfEmpty(next.Index, path);
            added++;
        }

        Rebuild();

        // A before-and-after is the only way the loop stops early, which is why the message names
        // it. For example, five paths into an empty before-and-after gives "2 of 5 added". The
        // line is still marked as success because some captures were placed.
        if (added < requested)
        {
            Report(
                $"{added} of {requested} added. A before-and-after holds exactly two captures.",
                success: added > 0);
        }
    }

    /// <summary>
    /// Renders the guide and writes it as one image.
    /// </summary>
    private async Task SaveAsync()
    {
        // Rendering needs at least one filled placeholder, so the person gets a message here
        // before any file picker opens.
        if (_template.Slots.All(s => !s.IsFilled))
        {
            Report("Add at least one capture before saving.", success: false);
            return;
        }

        var provider = StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the guide",
            SuggestedFileName = string.IsNullOrWhiteSpace(_template.Title) ? "guide.png" : _template.Title + ".png",
            DefaultExtension = "png",
        });

        var path = file?.TryGetLocalPath();
        // A cancelled picker gives a null file, and a file with no local path gives null as well.
        // Both end here quietly.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            using var rendered = TemplateRenderer.Render(_template);

            // The rendered guide goes through the sharing gate before it is
            // written; the gate may redact it or stop the save.
            var gate = await Sharing.SharePiiGate.CheckAsync(
                this,
                rendered,
                null,
                "save this guide",
                default,
                Sharing.ShareDestinationKind.Retained);
            if (!gate.Proceed)
            {
                Report(gate.Message ?? "The guide was not saved.", success: false);
                return;
            }

            // The gate's bitmap is disposed here only when the gate made a redacted copy. When it
            // did not, this is null and only the rendered image is disposed, by its own using.
            using var redacted = gate.Redacted ? gate.Bitmap : null;
            // Without a bitmap from the gate, the unredacted render is what gets saved.
            var toSave = gate.Bitmap ?? rendered;

            // The format follows the extension the person typed.
            var format = ImageFormatInfo.FromExtension(System.IO.Path.GetExtension(path)).GetValueOrDefault();
            var result = _exporter.ExportToFile(toSave, path, new ExportOptions { Format = format });
            if (!result.Success)
            {
                Report(result.Message ?? "The guide could not be saved.", success: false);
                return;
            }

            // The reported size is the size of the image actually written, which is the redacted
            // one when the gate changed it.
            var message = $"Saved as {System.IO.Path.GetFileName(path)} ({toSave.Width}x{toSave.Height}).";
            Report(
                string.IsNullOrEmpty(gate.Message) ? message : message + " " + gate.Message,
                success: true);
            _reveal?.Invoke(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Report("The guide could not be saved: " + ex.Message, success: false);
        }
    }

    /// <summary>
    /// Renders the guide and writes it out as a document people can edit:
    /// Markdown beside its images, a web page, a PDF, or a Word file. The
    /// format comes from the extension the person chose, which is the same
    /// gesture the save dialog already offers.
    /// </summary>
    private async Task ExportGuideAsync()
    {
        if (_template.Slots.All(s => !s.IsFilled))
        {
            Report("Add at least one capture before exporting.", success: false);
            return;
        }

        var suggested = string.IsNullOrWhiteSpace(_template.Title) ? "guide" : _template.Title;

        var provider = StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export the guide as a document",
            SuggestedFileName = suggested,
            DefaultExtension = "md",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Markdown (with images alongside)") { Patterns = new[] { "*.md" } },
                new FilePickerFileType("Web page (one file)") { Patterns = new[] { "*.html" } },
                new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } },
                new FilePickerFileType("Word document") { Patterns = new[] { "*.docx" } },
            },
        });

        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The extension is lowercased so "Guide.MD" or ".PDF" picks the same writer as the
        // lowercase forms.
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        GuideExportResult result = extension switch
        {
            ".md" or ".markdown" => GuideMarkdownWriter.Write(_template, path, "images"),
            ".html" or ".htm" => GuideHtmlWriter.Write(_template, path),
            ".pdf" => GuidePdfWriter.Write(_template, path),
            ".docx" => GuideDocxWriter.Write(_template, path),
            _ => GuideExportResult.Fail(
                GuideExportFailure.UnsupportedFormat,
                "'" + extension + "' is not a format this exports. Choose .md, .html, .pdf or .docx."),
        };

        if (!result.Success)
        {
            Report(result.Message ?? "The guide could not be exported.", success: false);
            return;
        }

        Report($"Exported {result.StepCount} step{(result.StepCount == 1 ? "" : "s")} to {System.IO.Path.GetFileName(path)}.", success: true);
        _reveal?.Invoke(path);
    }

    /// <summary>
    /// Saves the layout so it can be opened again and carried on later.
    /// </summary>
    private async Task SaveProjectAsync()
    {
        if (_template.Slots.All(s => !s.IsFilled))
        {
            Report("Add at least one capture before saving the project.", success: false);
            return;
        }

        // The default name has a double extension. DefaultExtension "json" only applies when the
        // person removes the extension entirely.
        var suggested = (string.IsNullOrWhiteSpace(_template.Title) ? "guide" : _template.Title)
            + ".snapguide.json";

        var provider = StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the guide project",
            SuggestedFileName = suggested,
            DefaultExtension = "json",
        });

        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            GuideTemplateJson.Save(_template, path);
            Report("Saved the guide project as " + System.IO.Path.GetFileName(path) + ".", success: true);
            _reveal?.Invoke(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Report("The guide project could not be saved: " + ex.Message, success: false);
        }
    }

    /// <summary>
    /// Loads a previously saved guide project.
    /// </summary>
    private async Task OpenProjectAsync()
    {
        var provider = StorageProvider;
        var results = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a saved guide",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Guide project") { Patterns = new[] { "*.json" } },
            },
        });

        if (results.Count == 0)
        {
            return;
        }

        var path = results[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            var json = await System.IO.File.ReadAllTextAsync(path);
            // The current template is replaced only after the file has been read and parsed. If
            // either step throws, the layout on screen stays as it was.
            var loaded = GuideTemplateJson.Deserialize(json);
            if (_kinds is not null)
            {
                _kinds.SelectedIndex = (int)loaded.Kind;
            }

            _template = loaded;
            _title.Text = _template.Title;
            _columns.Value = _template.Columns;
            _columns.IsVisible = _template.Kind == TemplateKind.Grid;
            Rebuild();
            // This is reported after Rebuild so the "Opened" message is not overwritten by the
            // fill count.
            Report("Opened " + System.IO.Path.GetFileName(path) + ".", success: true);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException or System.Text.Json.JsonException)
        {
            Report("That is not a guide project file: " + ex.Message, success: false);
        }
    }

    private void Report(string message, bool success = true)
    {
        _status.Text = message;
        // Failures take the palette's warning colour. Success returns the line to the muted text
        // colour, so an earlier error colour does not linger.
        _status.Foreground = success ? _palette.Muted : _palette.Bad;
    }
}
